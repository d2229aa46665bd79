namespace ELROLIN.Common.Web.Models.Dtos.LowCodeQuery
{
    /// <summary>
    /// 执行低代码查询分页入参
    /// </summary>
    public class ExecQueryPagingAsyncInputDto
    {
        /// <summary>
        /// 查询名称
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// 页码
        /// </summary>
        public int PageNo { get; set; }

        /// <summary>
        /// 分页大小
        /// </summary>
        public int PageSize { get; set; }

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

        /// <summary>
        /// 是否开启序号
        /// </summary>
        public bool IsOpenSeq { get; set; }
    }
}
