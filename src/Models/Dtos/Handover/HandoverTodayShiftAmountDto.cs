namespace ELROLIN.Common.Web.Models.Dtos.Handover
{
    /// <summary>
    /// 今班正常交班班次应收应缴明细
    /// 只按门店交班设置中启用的今班正常交班班次生成，后续金额对比也只看这些班次。
    /// </summary>
    public class HandoverTodayShiftAmountDto
    {
        /// <summary>
        /// 班次 key
        /// </summary>
        public int ShiftKey { get; set; }

        /// <summary>
        /// 班次名称
        /// </summary>
        public string? ShiftName { get; set; }

        /// <summary>
        /// 关联交班记录ID
        /// </summary>
        public long ReportId { get; set; }

        /// <summary>
        /// 是否为虚拟班次（虚拟班次）
        /// 上一班次已生成金额的营业班次在当前后续班次生成一份可领取金额的虚拟班次，
        /// 同时将其用来减少昨班实收现金，形成结转金额。
        /// </summary>
        public bool IsPlaceholder { get; set; }

        /// <summary>
        /// 现金存款
        /// </summary>
        public decimal DepositAmount { get; set; }

        /// <summary>
        /// 多款
        /// </summary>
        public decimal ManyAmount { get; set; }

        /// <summary>
        /// 短款，短款也以正数保存
        /// </summary>
        public decimal LessAmount { get; set; }

        /// <summary>
        /// 差异金额（多款 + 短款）
        /// </summary>
        public decimal CheckedDifferenceAmount => ManyAmount + LessAmount;

    }
}
