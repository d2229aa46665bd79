using Microsoft.AspNetCore.Mvc.Filters;
using System;
using ELROLIN.Core.Dependency;

namespace ELROLIN.Common.Web.Services.Interface
{
    /// <summary>
    /// 权限码解析器：把"拦截到的 Action"映射成权限码字符串。
    /// </summary>
    public interface IPermissionCodeResolver : IDependency
    {
        /// <summary>
        /// 把 Action 解析成权限码，解析不出来返回 null
        /// </summary>
        string Resolve(ActionExecutingContext context);
    }
}
