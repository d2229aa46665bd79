namespace ELROLIN.Common.Web.Models.Dtos.LowCodeQuery
{
    /// <summary>
    /// 多数据集低代码查询入参
    /// </summary>
    public class ExecMultidataQueryAsyncInputDto
    {
        /// <summary>
        /// 查询名称
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// 查询参数列表
        /// </summary>
        public List<ExecQueryParamDto> Params { get; set; } = new();
    }
}
