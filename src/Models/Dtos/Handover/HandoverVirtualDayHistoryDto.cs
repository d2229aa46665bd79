namespace ELROLIN.Common.Web.Models.Dtos.Handover
{
    /// <summary>
    /// 虚拟班次历史交班记录
    /// </summary>
    public class HandoverVirtualDayHistoryDto
    {
        /// <summary>
        /// 日期
        /// </summary>
        public DateTime DayDate { get; set; }

        /// <summary>
        /// 门店内收现金
        /// </summary>
        public decimal AfterWorkCashAmount { get; set; }

        /// <summary>
        /// 现金存款
        /// </summary>
        public decimal DepositAmount { get; set; }

        /// <summary>
        /// 营业外现金领取（不参与结转）
        /// </summary>
        public decimal NonCarryCashOutAmount { get; set; }
    }
}
