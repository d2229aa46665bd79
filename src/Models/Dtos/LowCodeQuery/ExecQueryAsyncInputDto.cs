namespace ELROLIN.Common.Web.Models.Dtos.LowCodeQuery
{
    /// <summary>
    /// 执行低代码查询的解析后参数
    /// </summary>
    public class ExecQueryAsyncInputDto
    {
        /// <summary>
        /// 查询名称
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// 是否查询单条记录
        /// </summary>
        public bool IsSingleResult { get; set; }

        /// <summary>
        /// 排序
        /// </summary>
        public string? OrderBy { get; set; }

        /// <summary>
        /// 查询参数
        /// </summary>
        public List<ExecQueryParamDto>? Params { get; set; }

        /// <summary>
        /// 排序算法 asc|desc
        /// </summary>
        public string? MatchSort { get; set; }
    }
}
