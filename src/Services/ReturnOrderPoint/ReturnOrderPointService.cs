using System;
using System.Collections.Generic;
using System.Linq;
using ELROLIN.EntityFrameworkCore.Repositories;

namespace ELROLIN.Common.Web.Services.ReturnOrderPoint
{
    /// <summary>
    /// 售后退货返还下单积分公共逻辑
    /// 与具体 ORM 解耦，通过 IRepository + IReturnOrderPointStore 操作
    /// </summary>
    public static class ReturnOrderPointService
    {
        //积分流水交易类型 - 收入
        private const int PointFlowTradeTypeIncome = 1;

        //积分流水交易类型 - 支出
        private const int PointFlowTradeTypeExpense = -1;

        //积分流水归属：下单积分流水（关联销售单）
        private const int SaleSideFlow = 0;

        //积分流水归属：退货积分流水（关联售后单）
        private const int ReturnSideFlow = 1;

        /// <summary>
        /// 查询销售单金额与积分流水汇总（供退货返还下单积分计算使用）
        ///
        /// 销售侧 = 关联销售单的积分流水
        /// 退货侧 = 与该订单相关退货单的流水（关联售后单）
        /// - flow_sum_income：销售侧收入
        /// - flow_sum_expense：退货侧支出
        /// - return_sum_expense：销售侧支出
        /// - return_sum_income：退货侧收入
        /// </summary>
        public static (bool found, decimal rece_amount, decimal refund_amount, int flow_sum_income, int flow_sum_expense, int return_sum_expense, int return_sum_income) QueryOrderReturnOffset(IRepository repository, string saleOrderNo, Func<string, (bool found, decimal rece_amount, decimal refund_amount)> loadOrderHead = null, Func<string, List<(int flow_side, int trade_type, int num)>> loadFlowSideSums = null)
        {
            ArgumentNullException.ThrowIfNull(repository, nameof(repository));

            //读取销售订单金额，用于计算退货返还的积分比例
            (bool found, decimal rece_amount, decimal refund_amount) orderHead;
            if (loadOrderHead != null)
            {
                orderHead = loadOrderHead(saleOrderNo);
            }
            else
            {
                var sql = "SELECT rece_amount, refund_amount FROM tb_sto_order WHERE serial_no=@order_no";

                var ret = repository.SqlQueryAnonymousType(sql, new
                {
                    rece_amount = Decimal.Zero,
                    refund_amount = Decimal.Zero
                }, new
                {
                    order_no = saleOrderNo
                }).FirstOrDefault();

                orderHead = ret == null ? (false, Decimal.Zero, Decimal.Zero) : (true, ret.rece_amount, ret.refund_amount);
            }

            // A missing order head returns all zeros with found=false, and the flow query is never
            // run.
            if (!orderHead.found)
            {
                return (false, 0m, 0m, 0, 0, 0, 0);
            }

            //两侧各自按 trade_type 累加出来后，在内存里聚合，避免 DB 端 SUM(CASE) 别名/分组问题
            List<(int flow_side, int trade_type, int num)> sideSums;
            if (loadFlowSideSums != null)
            {
                sideSums = loadFlowSideSums(saleOrderNo);
            }
            else
            {
                // Rows tied directly to the sale order count as the sale side; every other row
                // matched through the returns join counts as the return side, so one order yields
                // up to four (side, trade_type) groups.
                const string flowSql = @"SELECT CASE WHEN a.order_no=@order_no THEN @sale_side ELSE @return_side END AS flow_side,
a.trade_type, SUM(a.num) AS num
FROM tb_user_point_flow a LEFT JOIN tb_sto_order_returns b ON a.order_no = b.serial_no
WHERE a.order_no=@order_no OR b.order_no=@order_no
GROUP BY CASE WHEN a.order_no=@order_no THEN @sale_side ELSE @return_side END, a.trade_type";

                sideSums = repository.SqlQueryAnonymousType(flowSql, new
                {
                    flow_side = 0,
                    trade_type = 0,
                    num = 0
                }, new
                {
                    order_no = saleOrderNo,
                    sale_side = SaleSideFlow,
                    return_side = ReturnSideFlow
                }).Select(x => (x.flow_side, x.trade_type, x.num)).ToList();
            }

            // The four sums fill the result in the order of the summary block: sale-side income,
            // return-side expense, sale-side expense, return-side income.
            var saleSideIncome = sideSums.Where(x => x.flow_side == SaleSideFlow && x.trade_type == PointFlowTradeTypeIncome).Sum(x => x.num);
            var returnSideExpense = sideSums.Where(x => x.flow_side == ReturnSideFlow && x.trade_type == PointFlowTradeTypeExpense).Sum(x => x.num);
            var saleSideExpense = sideSums.Where(x => x.flow_side == SaleSideFlow && x.trade_type == PointFlowTradeTypeExpense).Sum(x => x.num);
            var returnSideIncome = sideSums.Where(x => x.flow_side == ReturnSideFlow && x.trade_type == PointFlowTradeTypeIncome).Sum(x => x.num);

            return (true, orderHead.rece_amount, orderHead.refund_amount, saleSideIncome, returnSideExpense, saleSideExpense, returnSideIncome);
        }

        /// <summary>
        /// 计算本次退货应返还/核减的下单积分
        ///
        /// 公式：
        /// 1. 按退款比例折算销售积分
        /// 2. 扣除订单历史已返还/已核减积分
        /// 3. 结果 [0, ∞)
        /// </summary>
        public static int CalcReturnOffsetPoint(decimal receAmount, decimal refundAmount, int salePoint, int alreadyOffsetPoint)
        {
            // No points were spent on the sale side, so nothing is returned.
            if (salePoint <= 0)
            {
                return 0;
            }

            var returnAmount = salePoint;
            // With a received amount of zero or less, the whole salePoint is used instead of a
            // ratio, which also avoids dividing by zero.
            if (receAmount > 0m)
            {
                // The refund is capped at the received amount, so the ratio never exceeds 1.
                // Example: rece 200, refund -50, salePoint 40 gives 50/200*40 = 10. A midpoint
                // such as 2.5 rounds to 3.
                returnAmount = (int)Math.Round(Math.Min(Math.Abs(refundAmount), receAmount) / receAmount * salePoint, MidpointRounding.AwayFromZero);
            }

            var returnPoint = returnAmount - alreadyOffsetPoint;

            // Earlier returns may already have covered more than this refund's share; the result
            // is clamped to zero and never goes negative.
            return returnPoint <= 0 ? 0 : returnPoint;
        }

        /// <summary>
        /// 退货时返还下单抵扣的积分：写积分流水、积分记录并更新会员卡积分
        /// </summary>
        public static void ReturnOrderDeductPoint(IRepository repository, IReturnOrderPointStore store, long userId, string saleOrderNo, string returnSerialNo, long returnOrderId, (bool found, decimal rece_amount, decimal refund_amount, int flow_sum_income, int flow_sum_expense, int return_sum_expense, int return_sum_income)? returnOffset = null, Func<string, (bool found, decimal rece_amount, decimal refund_amount, int flow_sum_income, int flow_sum_expense, int return_sum_expense, int return_sum_income)> queryReturnOffset = null)
        {
            ArgumentNullException.ThrowIfNull(repository, nameof(repository));
            ArgumentNullException.ThrowIfNull(store, nameof(store));

            // Invalid identifiers end the call silently with no write, rather than throwing.
            if (userId <= 0 || string.IsNullOrEmpty(saleOrderNo) || string.IsNullOrEmpty(returnSerialNo))
            {
                return;
            }

            Func<string, (bool found, decimal rece_amount, decimal refund_amount, int flow_sum_income, int flow_sum_expense, int return_sum_expense, int return_sum_income)> query = queryReturnOffset ?? (orderNo => QueryOrderReturnOffset(repository, orderNo));

            // A precomputed offset wins over the query, so callers inside a batch can skip the
            // database round trip.
            var offset = returnOffset ?? query(saleOrderNo);
            if (!offset.found)
            {
                return;
            }

            // The sale-side expense (points spent at order) is the base, and the return-side
            // income (points already credited back by earlier returns) is subtracted from it.
            var returnPoint = CalcReturnOffsetPoint(offset.rece_amount, offset.refund_amount, offset.return_sum_expense, offset.return_sum_income);
            if (returnPoint <= 0)
            {
                return;
            }

            // The balance is read once, and both the flow's after-balance and the card update use
            // balance + returnPoint; the flow row is written before the record that references its
            // id and serial.
            var balance = store.GetPointBalance(userId);
            var (flowId, flowSerialNo) = store.InsertReturnDeductPointFlow(userId, returnPoint, balance + returnPoint, returnSerialNo, returnOrderId);
            store.InsertReturnDeductPointRecord(userId, returnPoint, flowId, flowSerialNo, $"商城退货返还下单抵扣积分:{returnPoint}");
            store.UpdateMemberCardPoint(userId, balance + returnPoint);
        }
    }
}
