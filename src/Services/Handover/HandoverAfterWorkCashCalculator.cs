/*
 * Computes a store handover card's after-work cash amount with one decimal formula over
 * StoreHandoverDecimalFields. It takes an opening deposit, adds the sales and other received
 * amounts, and subtracts bank, submitted cash and every non-cash payment channel, then rounds to
 * one decimal place. The one-argument overload takes its deposit from a field and delegates to the
 * two-argument overload, which holds the whole formula, so a caller can supply its own deposit
 * value.
 */
using ELROLIN.Common.Web.Models.Dtos.Handover;

namespace ELROLIN.Common.Web.Services.Handover;

/// <summary>交班卡金额计算口径</summary>
public static class HandoverAfterWorkCashCalculator
{
    /// <summary>
    /// Uses admin_sale_funds_yesterday_cash_check_amount as the deposit; to start from a different
    /// opening balance, call the two-argument overload directly.
    /// </summary>
    public static decimal CalculateAfterWorkCashAmount(StoreHandoverDecimalFields fields) =>
        CalculateAfterWorkCashAmount(fields, fields.admin_sale_funds_yesterday_cash_check_amount);

    /// <summary>
    /// Sums the deposit and the received-amount fields, then subtracts the bracketed outflow and
    /// non-cash group in one step. The four nullable pos_mach fields count as 0 when null.
    /// surplus_company_less_amount is subtracted only when positive, so -5 contributes 0 while 5
    /// contributes 5. Rounding keeps one decimal with midpoints away from zero: 12.35 becomes 12.4
    /// and -12.35 becomes -12.4. Adding or removing a field here changes the result of both
    /// overloads.
    /// </summary>
    public static decimal CalculateAfterWorkCashAmount(StoreHandoverDecimalFields fields, decimal depositAmount) =>
        decimal.Round(
            depositAmount
            + fields.admin_sale_funds_pos_amount
            + fields.admin_sale_funds_coffee_pos_amount
            + fields.admin_sale_funds_erp_amount
            + fields.admin_sale_funds_mall_amount
            + fields.admin_sale_funds_coffee_mall_amount
            + fields.admin_sale_funds_refund_amount
            + fields.admin_sale_funds_negative_stock_amount
            + fields.admin_sale_funds_negative_stock_amount_overcharge
            + fields.admin_sale_funds_cur_day_whole_sale_amount
            + fields.un_sale_un_cur_day_by_other_rec_whole_sale_amount
            + fields.un_sale_by_other_rec_advance_amount
            + fields.un_sale_by_other_rec_employee_benefits_amount
            + fields.un_sale_by_other_rec_lose_amount
            + fields.other_cur_day_lose_amount
            + fields.other_card_recharge_amount
            + fields.other_received_change_amount
            + fields.other_off_duty_many_amount
            + fields.other_cur_day_sto_order_follow_advance_amount
            + fields.transfer_in_amount
            - (fields.brank_amount
               + fields.submit_cash_amount
               + (fields.pos_mach_exper_card_amount ?? 0)
               + (fields.pos_mach_wx_amount ?? 0)
               + (fields.pos_mach_swipe_card_amount ?? 0)
               + (fields.pos_mach_zero_cash_amount ?? 0)
               + fields.pos_wechat_code_amount
               + fields.pos_alipay_amount
               + fields.pos_china_union_pay_amount
               + fields.pos_card_pay_amount
               + fields.pos_ewallet_amount
               + fields.pos_coupon_amount
               + fields.pos_other_advance_amount
               + fields.pos_mei_tuan_amount
               + fields.pos_dou_yin_amount
               + fields.pos_mei_tuan_sale_amount
               + fields.erp_wechat_code_amount
               + fields.erp_alipay_amount
               + fields.erp_ewallet_amount
               + fields.erp_china_union_pay_amount
               + fields.mall_wx_amount
               + fields.mall_ewallet_amount
               + fields.other_rec_wx_amount
               + fields.other_rec_alipay_amount
               + fields.other_rec_ewallet_amount
               + fields.other_rec_china_union_pay_amount
               + fields.surplus_un_rec_whole_sale_amount
               + fields.surplus_un_rec_lose_amount
               + fields.admin_sale_funds_receipt_wx_amount
               + fields.admin_sale_funds_receipt_alipay_amount
               + fields.admin_sale_funds_receipt_china_union_pay_amount
               + fields.admin_sale_funds_receipt_manual_bookkeeping_pay_amount
               + (fields.surplus_company_less_amount > 0 ? fields.surplus_company_less_amount : 0)
               + fields.admin_sale_funds_receipt_sto_order_follow_advance_amount
               + fields.admin_sale_funds_receipt_use_sto_order_follow_advance_amount
               + fields.transfer_out_amount),
            1,
            MidpointRounding.AwayFromZero);
}
