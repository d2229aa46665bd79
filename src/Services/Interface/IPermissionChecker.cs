using System.Threading.Tasks;
using ELROLIN.Core.Dependency;

namespace ELROLIN.Common.Web.Services.Interface
{
    /// <summary>
    /// 权限校验器
    /// </summary>
    public interface IPermissionChecker : IDependency
    {
        /// <summary>
        /// 判断当前用户是否拥有某个权限编码
        /// </summary>
        Task<bool> HasPermissionAsync(string permissionCode);
    }
}
