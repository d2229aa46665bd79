namespace ELROLIN.Common.Web.Models.Dtos.Handover
{
    /// <summary>
    /// 昨班实收现金，用于结转
    /// </summary>
    public class HandoverYesterdayShiftAmountDto
    {
        /// <summary>
        /// 门店标识。
        /// </summary>
        public long StoreId { get; set; }

        /// <summary>
        /// 班次标识
        /// </summary>
        public int ShiftKey { get; set; }

        /// <summary>
        /// 门店交班设置中的班次名称快照。
        /// </summary>
        public string ShiftName { get; set; }

        /// <summary>
        /// 原始交班记录标识。
        /// </summary>
        public long SourceReportId { get; set; }

        /// <summary>
        /// 昨班班次实收现金
        /// </summary>
        public decimal AfterWorkCashAmount { get; set; }
    }
}
