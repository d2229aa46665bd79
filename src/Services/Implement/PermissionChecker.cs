/*
 * Answers whether the current user holds a permission code. It runs a fixed low-code query with
 * the code as an auth_no equality parameter and reads the flag field of its single result row.
 */
using ELROLIN.Common.Web.Models.Dtos.LowCodeQuery;
using ELROLIN.Common.Web.Services.Interface;
using ELROLIN.Core.Dependency;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELROLIN.Common.Web.Services.Implement;

/// <summary>
/// 权限校验实现
/// 调用低代码配置
/// </summary>
public class PermissionChecker : IPermissionChecker, IDependency
{
    public const string PermissionQueryName = "获取当前用户是否拥有对应操作权限";
    private const string AuthNoParamName = "auth_no";
    private const string FlagField = "flag";
    private const string HasPermissionFlag = "1";

    private readonly ILowCodeQueryManager _lowCodeQueryManager;

    public PermissionChecker(ILowCodeQueryManager lowCodeQueryManager)
    {
        _lowCodeQueryManager = lowCodeQueryManager;
    }

    public async Task<bool> HasPermissionAsync(string permissionCode)
    {
        var result = await _lowCodeQueryManager.ExecQueryAsync(new ExecQueryAsyncInputDto
        {
            Name = PermissionQueryName,
            IsSingleResult = true,
            Params = new List<ExecQueryParamDto>
            {
                new()
                {
                    Name = AuthNoParamName,
                    Oper = "=",
                    Value = permissionCode
                }
            }
        });

        // A failed query counts as no permission rather than raising an error.
        if (!result.Success)
        {
            return false;
        }

        // The row may arrive as a dictionary or as a JObject; any other shape, or a missing or
        // null flag, gives null.
        var flag = result.Data switch
        {
            Dictionary<string, object?> dictionary => dictionary.TryGetValue(FlagField, out var value) ? value?.ToString() : null,
            JObject jObject => jObject[FlagField]?.ToString(),
            _ => null
        };

        // The flag is compared as a string, so 1 or "1" grants the permission while "true", 2 or
        // null do not.
        return flag == HasPermissionFlag;
    }
}
