/*
 * Holds the fixed values the store handover code shares: the virtual shift key and display name,
 * the admin user id and login, the store write-lock key prefix, the two carry source-table
 * markers, the carry-over deposit field code and a small set of integers. It also groups field
 * codes into read-only sets by how the virtual shift and store dimensions treat them. The string
 * sets are built as HashSet with OrdinalIgnoreCase, so a code matches whatever its letter case.
 * The integer set uses the default comparer. BuildStoreWriteLockKey is the only method; it
 * composes a lock key from the prefix, an organization Guid and a store id.
 */
using System;
using System.Collections.Generic;

namespace ELROLIN.Common.Web.Models
{
    /// <summary>
    /// 交接班模块共用常量
    /// 客户端（ChkUserManager.ChkUserHandover）与服务端（ELROLIN.Common.Web）共用同一份约定，
    /// 避免虚拟班次、承接注款等 magic 数字重复定义。
    /// </summary>
    public static class HandoverShiftConst
    {
        /// <summary>
        /// 虚拟班次 Key
        /// 客户端与服务端都必须使用同一常量。
        /// </summary>
        public const int VirtualShiftKey = -999;

        /// <summary>
        /// 虚拟班次显示名称
        /// </summary>
        public const string VirtualShiftName = "虚拟班次";

        /// <summary>
        /// admin 系统用户 Id
        /// </summary>
        public const long AdminSysUserId = 1L;

        /// <summary>
        /// admin 登录账号（oper_no）
        /// </summary>
        public const string AdminOperNo = "admin";

        /// <summary>
        /// 门店交接班写入锁前缀，之后拼接 `{orgId}_{storeId}`。
        /// </summary>
        public const string StoreWriteLockKeyPrefix = "storehandover:write_lock_";

        /// <summary>
        /// 承接来源表标记：前一日未分完结转入当日
        /// </summary>
        public const string SourceTableCarryOver = "handover_carry_over";

        /// <summary>
        /// 承接来源表标记：当日盘回冲上日结转
        /// </summary>
        public const string SourceTableCarryBack = "handover_carry_back";

        /// <summary>
        /// 承接注款专用的字段 code
        /// </summary>
        public const string CarryOverDepositFieldCode = "admin_sale_funds_yesterday_cash_check_amount";

        /// <summary>
        /// 承接来源取值集合
        /// </summary>
        public static readonly IReadOnlySet<int> CarrySourceGenerateValues = new HashSet<int> { 1, 2, 4 };

        /// <summary>
        /// 虚拟班次允许真实流出现金的字段 code 集合。
        /// 这些字段必须保存在虚拟班次行上，并参与“注款盘回需要覆盖真实现金流出”的计算。
        /// </summary>
        public static readonly IReadOnlySet<string> VirtualCashOutFieldCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "brank_amount",
            "submit_cash_amount",
            "transfer_out_amount",
            "pos_mach_zero_cash_amount"
        };

        /// <summary>
        /// 虚拟班次允许门店录入的字段 code 集合。
        /// </summary>
        public static readonly IReadOnlySet<string> EditableFieldCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "other_received_change_amount",
            "other_off_duty_many_amount",
            "brank_amount",
            "submit_cash_amount",
            "pos_mach_exper_card_amount",
            "pos_mach_wx_amount",
            "pos_mach_swipe_card_amount",
            "pos_mach_zero_cash_amount",
            "surplus_un_rec_less_amount",
            "surplus_company_less_amount"
        };

        /// <summary>
        /// 门店维度字段：除前日剩余与固定结转外，严格跟随当前日期，不能跨日期偷带营业员填报值。
        /// </summary>
        public static readonly IReadOnlySet<string> StoreDimensionFieldCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "admin_sale_funds_mall_amount",
            "admin_sale_funds_coffee_mall_amount",
            "mall_wx_amount",
            "mall_ewallet_amount",
            "surplus_un_rec_whole_sale_amount",
            "surplus_un_rec_lose_amount",
            "other_cur_day_sto_order_follow_advance_amount",
            "admin_sale_funds_receipt_wx_amount",
            "admin_sale_funds_receipt_alipay_amount",
            "admin_sale_funds_receipt_china_union_pay_amount",
            "admin_sale_funds_receipt_manual_bookkeeping_pay_amount",
            "admin_sale_funds_receipt_sto_order_follow_advance_amount",
            "admin_sale_funds_receipt_use_sto_order_follow_advance_amount"
        };

        /// <summary>
        /// 门店共用维度字段：合并时优先取已提交值，避免防抖草稿覆盖已保存值。
        /// </summary>
        public static readonly IReadOnlySet<string> BothDimensionFieldCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "admin_sale_funds_yesterday_cash_check_amount",
            "admin_sale_funds_cur_day_whole_sale_amount",
            "un_sale_un_cur_day_by_other_rec_whole_sale_amount",
            "other_cur_day_lose_amount"
        };

        /// <summary>
        /// 负库存入金防重字段。
        /// </summary>
        public static readonly IReadOnlySet<string> NegativeStockFieldCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "admin_sale_funds_negative_stock_amount",
            "admin_sale_funds_negative_stock_amount_overcharge"
        };

        /// <summary>
        /// 构建门店交接班写入锁的完整 key。
        /// </summary>
        public static string BuildStoreWriteLockKey(Guid orgId, long storeId)
        {
            // The Guid is written with its default ToString, the hyphenated lowercase "D" form,
            // and the store id in plain decimal, so store 42 gives
            // storehandover:write_lock_<guid>_42. Any code that builds this key by hand must use
            // exactly the same formatting, or it produces a different key for the same store.
            return $"{StoreWriteLockKeyPrefix}{orgId}_{storeId}";
        }
    }
}
