/*
 * Looks up the org_domain of the current customer's u_org row, resolving the repository from a
 * lifetime scope that is disposed when the method returns.
 */
using ELROLIN.AspNetCore.Mvc.Extensions;
using ELROLIN.Core.Dependency;
using ELROLIN.EntityFrameworkCore.Repositories;
using Microsoft.AspNetCore.Mvc;
using Autofac;

namespace ELROLIN.Common.Web.Extensions
{
    /// <summary>
    /// 控制器扩展方法
    /// </summary>
    public static class ControllerExtensions
    {
        /// <summary>
        /// 获取当前账号所属机构域名
        /// </summary>
        /// <param name="controller"></param>
        /// <returns></returns>
        public static string GetCurrentOrgDomainName(this ControllerBase controller)
        {
            using ILifetimeScope scope = IocManager.Container.BeginLifetimeScope();
            var customerId = NHttpContext.Current.CurrentCustomerId();
            // ExecuteSqlScalar binds the lower-cased customer id as @id and returns the first
            // column of the result as a string.
            return scope.Resolve<IOpRepository>().ExecuteSqlScalar<string>("SELECT org_domain FROM u_org WHERE id=@id", new { id = customerId.ToLower() });
        }
    }
}
