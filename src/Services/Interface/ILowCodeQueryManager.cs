using ELROLIN.Common.Web.Models.Dtos.LowCodeQuery;
using ELROLIN.Core.Dependency;
using ELROLIN.Core.Domain;
using System.Data;
using System.Threading.Tasks;

namespace ELROLIN.Common.Web.Services.Interface
{
    /// <summary>
    /// 低代码查询管理接口
    /// </summary>
    public interface ILowCodeQueryManager : IDependency
    {
        #region 核心查询方法
        /// <summary>
        /// 执行多表数据查询
        /// </summary>
        /// <param name="inputDto">输入参数</param>
        Task<CallResult<DataSet>> ExecMultidataQueryAsync(ExecMultidataQueryAsyncInputDto inputDto);

        /// <summary>
        /// 执行查询
        /// </summary>
        /// <param name="inputDto">输入参数</param>
        Task<CallResult> ExecQueryAsync(ExecQueryAsyncInputDto inputDto);

        /// <summary>
        /// 执行分组查询
        /// </summary>
        /// <param name="inputDto">输入参数</param>
        Task<CallResult> ExecGroupQueryAsync(ExecQueryAsyncInputDto inputDto);

        /// <summary>
        /// 执行带分页的查询
        /// </summary>
        /// <param name="inputDto">输入参数</param>
        Task<PagingCallResult> ExecQueryPagingAsync(ExecQueryPagingAsyncInputDto inputDto);
        #endregion

        #region 通过 query_name 的高级查询方法
        /// <summary>
        /// 通过 query_name 执行列表查询
        /// </summary>
        /// <param name="query_name">查询名称（配置名称）</param>
        /// <param name="queryString">查询条件（JSON格式的参数）</param>
        Task<CallResult> GetOptionsByQueryAsync(string query_name, string queryString);

        /// <summary>
        /// 获取查询配置
        /// 根据 query_name 获取对应的查询配置信息
        /// </summary>
        /// <param name="query_name">查询名称（配置名称）</param>
        /// <param name="forceRefresh">是否强制刷新配置</param>
        /// <returns>查询配置信息</returns>
        Task<LowCodeQueryConfigDto> GetQueryConfigAsync(string query_name, bool forceRefresh = false);
        #endregion
    }
}
