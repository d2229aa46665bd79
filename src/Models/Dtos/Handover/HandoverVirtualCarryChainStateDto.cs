namespace ELROLIN.Common.Web.Models.Dtos.Handover
{
    /// <summary>
    /// 虚拟班次结转链式计算中间状态（后续可扩展）。
    /// </summary>
    public class HandoverVirtualCarryChainStateDto
    {
        /// <summary>
        /// 前一日虚拟班次门店内收现金结转金额累计
        /// </summary>
        public decimal PreviousVirtualAfterWorkCashAmount { get; set; }

        /// <summary>
        /// 前一日未领取结转和
        /// </summary>
        public decimal PreviousUnclaimedCarryOverAmount { get; set; }
    }
}
