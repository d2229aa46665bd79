namespace ELROLIN.Common.Web.Models.Dtos.Handover
{
    /// <summary>
    /// 日期维度虚拟班次计算结果
    /// </summary>
    public class HandoverVirtualDayResultDto
    {
        /// <summary>
        /// 虚拟班次存款金额
        /// </summary>
        public decimal VirtualDepositAmount { get; set; }

        /// <summary>
        /// 虚拟门店内收现金
        /// </summary>
        public decimal VirtualAfterWorkCashAmount { get; set; }

        /// <summary>
        /// 未领取结转金额
        /// </summary>
        public decimal UnclaimedCarryOverAmount { get; set; }

        /// <summary>
        /// 领取前待领取结转总额
        /// </summary>
        public decimal UnclaimedCarryOverBeforeCashOutAmount { get; set; }

        /// <summary>
        /// 本日结转领取金额
        /// </summary>
        public decimal CarriedInAmount { get; set; }

        /// <summary>
        /// 结转退回金额
        /// </summary>
        public decimal CarriedBackAmount { get; set; }

        /// <summary>
        /// 结转明细
        /// </summary>
        public List<HandoverCarryDetailDto> CarryDetailList { get; set; } = new();
    }
}
