using ELROLIN.Common.Web.Services.Handover;

namespace ELROLIN.Common.Web.Models.Dtos.Handover
{
    /// <summary>
    /// 门店交班表十进制字段值集合。
    /// </summary>
    public class StoreHandoverDecimalFields
    {
        /// <summary>
        /// 昨日现金清点金额
        /// </summary>
        public decimal admin_sale_funds_yesterday_cash_check_amount { get; set; }

        /// <summary>
        /// POS 本部款
        /// </summary>
        public decimal admin_sale_funds_pos_amount { get; set; }

        /// <summary>
        /// POS 咖啡款
        /// </summary>
        public decimal admin_sale_funds_coffee_pos_amount { get; set; }

        /// <summary>
        /// ERP 本部款
        /// </summary>
        public decimal admin_sale_funds_erp_amount { get; set; }

        /// <summary>
        /// 商城本部款
        /// </summary>
        public decimal admin_sale_funds_mall_amount { get; set; }

        /// <summary>
        /// 商城咖啡款
        /// </summary>
        public decimal admin_sale_funds_coffee_mall_amount { get; set; }

        /// <summary>
        /// 退款金额
        /// </summary>
        public decimal admin_sale_funds_refund_amount { get; set; }

        /// <summary>
        /// 负库存金额
        /// </summary>
        public decimal admin_sale_funds_negative_stock_amount { get; set; }

        /// <summary>
        /// 负库存超寄金额
        /// </summary>
        public decimal admin_sale_funds_negative_stock_amount_overcharge { get; set; }

        /// <summary>
        /// 当日批发金额
        /// </summary>
        public decimal admin_sale_funds_cur_day_whole_sale_amount { get; set; }

        /// <summary>
        /// 微信收款金额
        /// </summary>
        public decimal admin_sale_funds_receipt_wx_amount { get; set; }

        /// <summary>
        /// 支付宝收款金额
        /// </summary>
        public decimal admin_sale_funds_receipt_alipay_amount { get; set; }

        /// <summary>
        /// 银联收款金额
        /// </summary>
        public decimal admin_sale_funds_receipt_china_union_pay_amount { get; set; }

        /// <summary>
        /// 手动记账收款金额
        /// </summary>
        public decimal admin_sale_funds_receipt_manual_bookkeeping_pay_amount { get; set; }

        /// <summary>
        /// 非销售型前日其它收批发单金额
        /// </summary>
        public decimal un_sale_un_cur_day_by_other_rec_whole_sale_amount { get; set; }

        /// <summary>
        /// 非销售型前日其它收员工垫付
        /// </summary>
        public decimal un_sale_by_other_rec_advance_amount { get; set; }

        /// <summary>
        /// 非销售型前日其它收员工福利
        /// </summary>
        public decimal un_sale_by_other_rec_employee_benefits_amount { get; set; }

        /// <summary>
        /// 非销售型前日其它收损耗金额
        /// </summary>
        public decimal un_sale_by_other_rec_lose_amount { get; set; }

        /// <summary>
        /// 当日其它损耗金额
        /// </summary>
        public decimal other_cur_day_lose_amount { get; set; }

        /// <summary>
        /// 储值卡充值金额
        /// </summary>
        public decimal other_card_recharge_amount { get; set; }

        /// <summary>
        /// 其它收找零
        /// </summary>
        public decimal other_received_change_amount { get; set; }

        /// <summary>
        /// 下班其它多款金额
        /// </summary>
        public decimal other_off_duty_many_amount { get; set; }

        /// <summary>
        /// 银行金额
        /// </summary>
        public decimal brank_amount { get; set; }

        /// <summary>
        /// 交现金金额
        /// </summary>
        public decimal submit_cash_amount { get; set; }

        /// <summary>
        /// POS机其它收体验卡金额
        /// </summary>
        public decimal? pos_mach_exper_card_amount { get; set; }

        /// <summary>
        /// POS机微信金额
        /// </summary>
        public decimal? pos_mach_wx_amount { get; set; }

        /// <summary>
        /// POS机刷卡金额
        /// </summary>
        public decimal? pos_mach_swipe_card_amount { get; set; }

        /// <summary>
        /// POS机零找金额
        /// </summary>
        public decimal? pos_mach_zero_cash_amount { get; set; }

        /// <summary>
        /// POS机微信码金额
        /// </summary>
        public decimal pos_wechat_code_amount { get; set; }

        /// <summary>
        /// POS机支付宝金额
        /// </summary>
        public decimal pos_alipay_amount { get; set; }

        /// <summary>
        /// POS机卡支付金额
        /// </summary>
        public decimal pos_card_pay_amount { get; set; }

        /// <summary>
        /// POS机银联金额
        /// </summary>
        public decimal pos_china_union_pay_amount { get; set; }

        /// <summary>
        /// POS机电子钱包金额
        /// </summary>
        public decimal pos_ewallet_amount { get; set; }

        /// <summary>
        /// POS机券金额
        /// </summary>
        public decimal pos_coupon_amount { get; set; }

        /// <summary>
        /// POS机垫付金额
        /// </summary>
        public decimal pos_other_advance_amount { get; set; }

        /// <summary>
        /// POS机美团金额
        /// </summary>
        public decimal pos_mei_tuan_amount { get; set; }

        /// <summary>
        /// POS机抖音金额
        /// </summary>
        public decimal pos_dou_yin_amount { get; set; }

        /// <summary>
        /// POS机美团销售金额
        /// </summary>
        public decimal pos_mei_tuan_sale_amount { get; set; }

        /// <summary>
        /// 商城机其它小程序金额
        /// </summary>
        public decimal mall_wx_amount { get; set; }

        /// <summary>
        /// 商城机其它电子钱包金额
        /// </summary>
        public decimal mall_ewallet_amount { get; set; }

        /// <summary>
        /// 其它收微信金额
        /// </summary>
        public decimal other_rec_wx_amount { get; set; }

        /// <summary>
        /// 其它收支付宝金额
        /// </summary>
        public decimal other_rec_alipay_amount { get; set; }

        /// <summary>
        /// 其它收电子钱包金额
        /// </summary>
        public decimal other_rec_ewallet_amount { get; set; }

        /// <summary>
        /// 其它收银联金额
        /// </summary>
        public decimal other_rec_china_union_pay_amount { get; set; }

        /// <summary>
        /// 剩余前日未收批发单
        /// </summary>
        public decimal surplus_un_rec_whole_sale_amount { get; set; }

        /// <summary>
        /// 剩余前日损耗
        /// </summary>
        public decimal surplus_un_rec_lose_amount { get; set; }

        /// <summary>
        /// 剩余前日长短款余额
        /// </summary>
        public decimal surplus_un_rec_less_amount { get; set; }

        /// <summary>
        /// 公司长短款余额
        /// </summary>
        public decimal surplus_company_less_amount { get; set; }

        /// <summary>
        /// ERP微信码收款
        /// </summary>
        public decimal erp_wechat_code_amount { get; set; }

        /// <summary>
        /// ERP支付宝收款
        /// </summary>
        public decimal erp_alipay_amount { get; set; }

        /// <summary>
        /// ERP电子钱包收款
        /// </summary>
        public decimal erp_ewallet_amount { get; set; }

        /// <summary>
        /// ERP银联收款
        /// </summary>
        public decimal erp_china_union_pay_amount { get; set; }

        /// <summary>
        /// 当班其它口预收订单金额
        /// </summary>
        public decimal other_cur_day_sto_order_follow_advance_amount { get; set; }

        /// <summary>
        /// 管理员销售口预收订单金额
        /// </summary>
        public decimal admin_sale_funds_receipt_sto_order_follow_advance_amount { get; set; }

        /// <summary>
        /// 当日管理员销售口使用预收订单金额
        /// </summary>
        public decimal admin_sale_funds_receipt_use_sto_order_follow_advance_amount { get; set; }

        /// <summary>
        /// 转出金额
        /// </summary>
        public decimal transfer_out_amount { get; set; }

        /// <summary>
        /// 转入金额
        /// </summary>
        public decimal transfer_in_amount { get; set; }

        /// <summary>
        /// 门店内收现金
        /// </summary>
        public decimal after_work_cash_amount { get; set; }

        /// <summary>
        /// 获取门店内收现金
        /// </summary>
        public decimal GetAfterWorkCashAmount()
        {
            // The after-work cash figure is always recomputed from the other fields by
            // HandoverAfterWorkCashCalculator rather than read from after_work_cash_amount, so the
            // stored property and this result can differ until the caller writes the result back.
            // Virtual-day input passes these fields with the cleared deposit set to 0, so the
            // calculation must not assume a deposit value is present. The nullable pos_mach_*
            // amounts are part of the object passed in, and how a null among them is treated is
            // decided by the calculator, not here.
            return HandoverAfterWorkCashCalculator.CalculateAfterWorkCashAmount(this);
        }
    }
}
