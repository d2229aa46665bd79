namespace ELROLIN.Common.Web.Models.Dtos.Handover
{
    /// <summary>
    /// 保存占位班次领取后的结转处理结果。
    /// </summary>
    public class HandoverPlaceholderCarryResultDto
    {
        /// <summary>
        /// 保存后生成的昨班实收现金（目标占位班次）
        /// </summary>
        public decimal CarryAmount { get; set; }

        /// <summary>
        /// 被转移结转来源数量
        /// </summary>
        public int SourceCount => CarrySourceList.Count;

        /// <summary>
        /// 领取前未被本次保存使用的结转来源列表
        /// </summary>
        public List<HandoverYesterdayShiftAmountDto> CarrySourceList { get; set; } = new();
    }
}
