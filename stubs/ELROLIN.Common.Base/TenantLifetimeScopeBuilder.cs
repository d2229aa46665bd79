// Stand-in for ELROLIN.Common.Base.TenantLifetimeScopeBuilder (sibling library, served by no
// registry): runs an action in a lifetime scope of the root container for one tenant.
using Autofac;
using ELROLIN.Common.Base.Models;
using ELROLIN.Core.Dependency;

namespace ELROLIN.Common.Base
{
    public static class TenantLifetimeScopeBuilder
    {
        /// <summary>
        /// 开启租户作用域（当前用户注册在作用域内），然后执行 action(作用域, 租户ID)
        /// </summary>
        public static void Build(Guid tenantId, Action<ILifetimeScope, Guid> action, Action<ContainerBuilder> configurationAction, CurrentUserInfo currentUser)
        {
            using var scope = IocManager.Container.BeginLifetimeScope(tenantId, builder =>
            {
                if (currentUser != null)
                {
                    builder.RegisterInstance(currentUser);
                }
                configurationAction?.Invoke(builder);
            });
            action(scope, tenantId);
        }
    }
}
