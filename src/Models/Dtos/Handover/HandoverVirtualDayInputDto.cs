namespace ELROLIN.Common.Web.Models.Dtos.Handover
{
    /// <summary>
    /// 虚拟班次计算入参
    /// </summary>
    public class HandoverVirtualDayInputDto
    {
        /// <summary>
        /// 日期（当前计算日）
        /// </summary>
        public DateTime DayDate { get; set; }

        /// <summary>
        /// 前一日日期
        /// </summary>
        public DateTime PreviousDayDate { get; set; }

        /// <summary>
        /// 前一日虚拟班次门店内收现金结转金额累计
        /// </summary>
        public decimal PreviousVirtualAfterWorkCashAmount { get; set; }

        /// <summary>
        /// 前一日未领取结转和
        /// </summary>
        public decimal PreviousUnclaimedCarryOverAmount { get; set; }

        /// <summary>
        /// 虚拟班次行字段，已清理存款金额必须按 0 传入。
        /// </summary>
        public StoreHandoverDecimalFields VirtualRowFieldsWithoutDeposit { get; set; }

        /// <summary>
        /// 当班可结转班次来源列表
        /// </summary>
        public List<HandoverYesterdayShiftAmountDto> YesterdayShiftAmountList { get; set; } = new();

        /// <summary>
        /// 今班正常交班班次应收应缴明细，按门店交班设置中启用的今班正常交班班次生成，后续金额对比也只看这些班次。
        /// </summary>
        public List<HandoverTodayShiftAmountDto> TodayShiftAmountList { get; set; } = new();
    }
}
