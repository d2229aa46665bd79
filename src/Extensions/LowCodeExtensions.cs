/*
 * Adds Autofac registrations for low-code queries. ILowCodeQueryManager resolves to a caching
 * decorator around LowCodeQueryManager, one instance per lifetime scope. The parameter rule feeds
 * the decorator the concrete manager, not the ILowCodeQueryManager service, which here is the
 * decorator itself.
 */
using Autofac;
using Autofac.Core;
using ELROLIN.Common.Base.Models;
using ELROLIN.Common.Web.Services.Implement;
using ELROLIN.Common.Web.Services.Interface;
using Microsoft.Extensions.Hosting;

namespace ELROLIN.Common.Web.Extensions
{
    /// <summary>
    /// 低代码查询相关的 Autofac 注册扩展
    /// - 注册请求级 HTTP 上下文用户上下文
    /// - 注册 ILowCodeQueryManager 装饰器，并开启属性自动注入
    /// </summary>
    public static class LowCodeExtensions
    {
        /// <summary>
        /// 启用低代码查询所需的依赖注入注册
        /// </summary>
        /// <param name="builder">IHostBuilder</param>
        /// <param name="enableHttpContext">是否注册 HttpContextCurrentUserContext</param>
        /// <returns></returns>
        public static IHostBuilder UseLowCodeQuery(this IHostBuilder builder, bool enableHttpContext)
        {
            // ConfigureContainer only queues this callback; it runs when the host builds an
            // Autofac ContainerBuilder, so the call must come before Build.
            builder.ConfigureContainer<ContainerBuilder>((_, container) =>
            {
                // When false, this method registers no ICurrentUserContext.
                if (enableHttpContext)
                {
                    container.RegisterType<HttpContextCurrentUserContext>()
                             .As<ICurrentUserContext>()
                             .InstancePerLifetimeScope();
                }

                // 装饰器构造参数中的 ILowCodeQueryManager 解析为 LowCodeQueryManager，并启用属性自动注入
                container.RegisterType<LowCodeQueryManagerCacheDecorator>()
                         .As<ILowCodeQueryManager>()
                         .WithParameter(new ResolvedParameter(
                            (pi, g) => pi.ParameterType == typeof(ILowCodeQueryManager),
                            (pi, g) => g.Resolve<LowCodeQueryManager>()))
                         .InstancePerLifetimeScope()
                         .PropertiesAutowired();
            });

            return builder;
        }
    }
}
