// Stand-in for ELROLIN.Core.Dependency (company framework, served by no registry):
// the IDependency marker and IocManager over the host's Autofac root scope.
using Autofac;

namespace ELROLIN.Core.Dependency
{
    /// <summary>
    /// 依赖注入标记接口：实现它的类由宿主按自身及其接口注册
    /// </summary>
    public interface IDependency
    {
    }

    /// <summary>
    /// 全局容器访问
    /// </summary>
    public static class IocManager
    {
        /// <summary>
        /// 根作用域，由宿主在构建完成后设置
        /// </summary>
        public static ILifetimeScope Container { get; set; }

        /// <summary>
        /// 从根作用域解析服务，未注册或容器未设置时返回 null
        /// </summary>
        public static T Resolve<T>() where T : class
        {
            return Container?.ResolveOptional<T>();
        }
    }
}
