namespace ELROLIN.Common.Web.Models.Dtos.Handover
{
    /// <summary>
    /// 交班结转明细
    /// </summary>
    public class HandoverCarryDetailDto
    {
        /// <summary>
        /// 结转金额
        /// </summary>
        public decimal source_amount { get; set; }

        /// <summary>
        /// 来源交班记录ID
        /// </summary>
        public long source_id { get; set; }

        /// <summary>
        /// 原交班字段编码
        /// </summary>
        public string field_code { get; set; } = string.Empty;

        /// <summary>
        /// 原交班来源表
        /// </summary>
        public string source_table { get; set; } = string.Empty;

        /// <summary>
        /// 来源单号
        /// </summary>
        public string source_no { get; set; } = string.Empty;

        /// <summary>
        /// 扩展字段 JSON
        /// </summary>
        public string extend_field { get; set; } = string.Empty;
    }
}
