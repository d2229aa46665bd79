/*
 * Operation types an authorization request can be raised for, numbered 1 to 8. Each member's
 * Description attribute holds its display text, so renaming a member leaves that text unchanged.
 */
using System.ComponentModel;

namespace ELROLIN.Common.Web.Models
{
    public enum EnumAuthBizType
    {
        [Description("销售退货")]
        SaleOrderGoodsReturn = 1,

        [Description("销售手工打折")]
        SaleOrderManualDiscount = 2,

        [Description("销售换货")]
        SaleOrderGoodsExchange = 3,

        [Description("销售挂单取消")]
        SaleOrderPendingCancel = 4,

        [Description("未结算销售单取消")]
        NotSettledSaleOrderCancel = 5,

        [Description("下班点核")]
        POSOffDutyCheckCash = 6,

        [Description("分配现金")]
        AllocationCash = 7,

        [Description("录入储值卡号")]
        InputSVCardNo = 8
    }
}
