/*
 * Computes the virtual shift's daily figures for store handover from per-shift amounts, with no
 * database or cache access. CalculateDay merges yesterday's and today's shift rows by ShiftKey and
 * turns the part of yesterday's after-work cash that was not collected into carry-over, and any
 * over-collection into carry-back caps. It then pays carry-back out of a pool made of earlier
 * unclaimed plus today's carry-over and derives the virtual deposit, after-work cash, unclaimed
 * amounts and itemized detail rows. CalculateCascade runs CalculateDay in date order, feeding each
 * day's virtual after-work cash and unclaimed amount into the next day's input.
 * RebuildCarryChainState and ResolveCarryChainState derive those same two seed values from saved
 * history.
 */
using System.Reflection;
using ELROLIN.Common.Web.Models;
using ELROLIN.Common.Web.Models.Dtos.Handover;

namespace ELROLIN.Common.Web.Services.Handover
{
    /// <summary>
    /// 虚拟班次级联计算器：纯计算逻辑，不依赖 DB / 缓存 / 上下文，便于独立单测。
    /// 
    /// 承接串链：日期 D-1 未分完金额通过 carry over 字段注入到 D，再结转到 D+1……
    /// </summary>
    public static class HandoverVirtualShiftCascadeCalculator
    {
        /// <summary>
        /// 单日计算。必须配合 <see cref="CalculateCascade"/> 按日期升序调用，才能获得完整的承接串链效果。
        /// </summary>
        public static HandoverVirtualDayResultDto CalculateDay(HandoverVirtualDayInputDto input)
        {
            // ---------- 前一日映射 ----------
            var yesterdayMap = AggregateYesterdayAmountMap(input.YesterdayShiftAmountList);
            // Both maps collapse duplicate rows per ShiftKey into one summed row, so the rest of
            // the method sees at most one entry per shift. Shifts are walked in ascending key
            // order, which decides which shift claims the carry-back pool first.
            var todayMap = AggregateTodayAmountMap(input.TodayShiftAmountList);

            // ---------- 承接 ----------
            var orderedShiftKeys = yesterdayMap.Keys.OrderBy(o => o).ToList();
            var shiftCarryOverMap = new Dictionary<int, decimal>();
            var shiftCarryBackMap = new Dictionary<int, decimal>();
            // Running total of per-shift carry-over; it feeds both the carry-back pool and the
            // virtual deposit formula.
            decimal carriedIn = 0m;
            // 某班次当日已收金额：注款 + 点核盈余（负差额不计）。
            decimal StoreCollectedAmount(int shiftKey)
            {
                if (!todayMap.TryGetValue(shiftKey, out var shift)) return 0m;
                // Only a positive checked difference counts: deposit 300 with difference -40 gives
                // 300, and with +40 gives 340. A shift with no row today contributes 0.
                return shift.DepositAmount + Math.Max(0m, shift.CheckedDifferenceAmount);
            }

            foreach (var shiftKey in orderedShiftKeys)
            {
                var yesterday = yesterdayMap[shiftKey];
                // Example: yesterday 500 and collected 300 give carry 200 and carry-back cap 0;
                // collected 700 gives carry 0 and cap 200; yesterday -100 gives carry 0 and cap 0
                // whatever was collected. Carry and cap are never both positive for one shift.
                var storeCollected = StoreCollectedAmount(shiftKey);

                // 前一日下班款中当日未收回的部分，需要承接到当天
                var carryAmount = Math.Max(0m, yesterday.AfterWorkCashAmount - storeCollected);
                // 负数下班不产生盘回额度；否则当日已收超出前一日下班的部分为盘回额度。
                var carryBackAmount = yesterday.AfterWorkCashAmount < 0m
                    ? 0m
                    : Math.Max(0m, storeCollected - yesterday.AfterWorkCashAmount);

                shiftCarryOverMap[shiftKey] = carryAmount;
                shiftCarryBackMap[shiftKey] = carryBackAmount;
                carriedIn += carryAmount;
            }

            // 当日新增入金：只统计前一日不存在的班次上的注款。
            var currentDayStoreCollectedAmount = todayMap.Values
                .Where(s => !yesterdayMap.ContainsKey(s.ShiftKey))
                .Sum(s => s.DepositAmount);
            // 盘回池：前一日剩余 + 本日承接，先扣除当日新增入金。
            var remainingCarryBackPool = input.PreviousUnclaimedCarryOverAmount + carriedIn;
            // Today's new deposits count only shifts absent yesterday, and without their checked
            // surplus. Subtracting Min(pool, new deposits) keeps a non-negative pool from dropping
            // below zero: previous 100 plus carried 200 gives 300, new deposits of 50 leave 250,
            // and new deposits of 400 leave 0.
            remainingCarryBackPool -= Math.Min(remainingCarryBackPool, currentDayStoreCollectedAmount);
            decimal carriedBack = 0m;
            var carryDetailList = new List<HandoverCarryDetailDto>();

            // 对每一个可结转班次逐一评估
            // 当天门店实收没有把前一日全部下班款注满时，不能直接把这笔差额视为“当天盘回现金”。
            // 承接的本质是：前一日款项先落在当天班次，门店再手工收齐并提交注款；
            // 只有当前已经被提交的注款超出前一日下班值时，超出的部分才允许按班次等额转为盘回。
            foreach (var shiftKey in orderedShiftKeys)
            {
                var yesterday = yesterdayMap[shiftKey];
                var storeDepositAmount = shiftCarryOverMap[shiftKey];
                // Only a positive carry is itemized, as a positive amount sourced from yesterday's
                // representative report for the shift. Such a shift has cap 0 and so skips the
                // claim below.
                if (storeDepositAmount > 0m)
                {
                    carryDetailList.Add(new HandoverCarryDetailDto
                    {
                        field_code = HandoverShiftConst.CarryOverDepositFieldCode,
                        source_table = HandoverShiftConst.SourceTableCarryOver,
                        source_id = yesterday.SourceReportId,
                        source_no = $"上一日班次{yesterday.ShiftName}未分完承接",
                        source_amount = storeDepositAmount,
                        extend_field = $"{input.PreviousDayDate:yyyy-MM-dd} 下班{yesterday.AfterWorkCashAmount:0.##}，当日已收{StoreCollectedAmount(shiftKey):0.##}，承接{storeDepositAmount:0.##}"
                    });
                }

                var carryBackCap = shiftCarryBackMap[shiftKey];

                if (carryBackCap <= 0m) continue;
                if (remainingCarryBackPool <= 0m) continue;
                // A positive cap means collection exceeded a non-negative yesterday amount, so the
                // shift has a row today. This lookup mainly supplies that row's ReportId and name.
                if (!todayMap.TryGetValue(shiftKey, out var shift)) continue;

                // The pool is handed out in ascending shift-key order, each shift taking up to its
                // cap. For example, pool 250 with caps 200 then 100 gives claims of 200 and 50 and
                // leaves 0. Claims are recorded as negative amounts against today's report.
                var carryBackAmount = Math.Min(carryBackCap, remainingCarryBackPool);
                remainingCarryBackPool -= carryBackAmount;
                carriedBack += carryBackAmount;

                // 注款认领拆分：把剩余注款池按各班次的 carryBackCap 做分配。
                carryDetailList.Add(new HandoverCarryDetailDto
                {
                    field_code = HandoverShiftConst.CarryOverDepositFieldCode,
                    source_table = HandoverShiftConst.SourceTableCarryBack,
                    source_id = shift.ReportId,
                    source_no = $"{shift.ShiftName}盘回认领",
                    source_amount = -carryBackAmount,
                    extend_field = $"{input.DayDate:yyyy-MM-dd} 注款及点核盈余{StoreCollectedAmount(shiftKey):0.##}，超出上一日下班{yesterday.AfterWorkCashAmount:0.##}，认领{carryBackAmount:0.##}"
                });
            }

            // ---------- 虚拟班次表保存口径 ----------
            var virtualRowFields = input.VirtualRowFieldsWithoutDeposit ?? new StoreHandoverDecimalFields();
            // A null row-field set is replaced by an empty one. Cash-out is the sum of the
            // configured cash-out fields read from that row.
            var virtualCashOutAmount = SumVirtualCashOutAmount(virtualRowFields);
            // 虚拟表保存值：前一日虚拟下班 - 当日新增入金 + 承接 - 盘回认领
            var virtualDepositAmount = input.PreviousVirtualAfterWorkCashAmount - currentDayStoreCollectedAmount + carriedIn - carriedBack;

            // Example of the deposit formula: previous virtual after-work 1000, new deposits 50,
            // carried in 200 and carried back 250 give 900. That value is then passed with the row
            // fields to the after-work calculation.
            var virtualAfterWorkCashAmount = HandoverAfterWorkCashCalculator.CalculateAfterWorkCashAmount(
                virtualRowFields,
                virtualDepositAmount);

            // ---------- 界面"上一日未分完"（取未注入当日门店的剩余部分，有上限） ----------
            // 注款后剩余的注款池 = 当日未分完的实际剩余
            // 取 Max(0, 注款后池子)，上限为虚拟下班款加现金流出。
            var unclaimedCarryOverBeforeCashOutAmount = Math.Min(
                Math.Max(0m, remainingCarryBackPool),
                Math.Max(0m, virtualAfterWorkCashAmount + virtualCashOutAmount));

            // 界面展示上限：扣除现金流出后不为负，且不超过虚拟下班款。
            var unclaimedCarryOverAmount = Math.Min(
                Math.Max(0m, unclaimedCarryOverBeforeCashOutAmount - virtualCashOutAmount),
                Math.Max(0m, virtualAfterWorkCashAmount));

            // Example of the two caps: pool 300, virtual after-work 200 and cash-out 50 give
            // before-cash-out min(300, 250) = 250 and unclaimed min(250 - 50, 200) = 200. A
            // negative pool gives 0 for both. UnclaimedCarryOverAmount is the value
            // CalculateCascade passes to the next day.
            return new HandoverVirtualDayResultDto
            {
                VirtualDepositAmount = virtualDepositAmount,
                VirtualAfterWorkCashAmount = virtualAfterWorkCashAmount,
                UnclaimedCarryOverAmount = unclaimedCarryOverAmount,
                UnclaimedCarryOverBeforeCashOutAmount = unclaimedCarryOverBeforeCashOutAmount,
                CarriedInAmount = carriedIn,
                CarriedBackAmount = carriedBack,
                CarryDetailList = carryDetailList
            };
        }

        /// <summary>
        /// 历史行重建承接链状态。
        /// 根据历史记录逐日推算：每一条记录的 <c>DayDate</c> 应当消化前一条记录的 <c>AfterWorkCashAmount</c>，
        /// 未消化的部分形成 <c>UnclaimedCarryOverAmount</c> 交给下一条记录。
        /// </summary>
        public static HandoverVirtualCarryChainStateDto RebuildCarryChainState(
            IEnumerable<HandoverVirtualDayHistoryDto> virtualDayHistoryList)
        {
            decimal previousVirtualAfterWorkCashAmount = 0m;
            decimal previousUnclaimedCarryOverAmount = 0m;

            // Records are replayed oldest first, and the first one is measured against an
            // after-work of 0. Example: day 1 with deposit 300 and after-work 300 gives 300. Day 2
            // with deposit 250, non-carry cash-out 20 and after-work 400 gives max(0, 300 + 250 -
            // 300 - 20) = 230, then capped at 400. An empty list leaves both values at 0.
            foreach (var history in virtualDayHistoryList.OrderBy(o => o.DayDate))
            {
                // 当前日期的“未注入当日门店的剩余”= 前一天剩余 + 本日注款 - 前一日虚拟下班 - 本日非注款动账。
                previousUnclaimedCarryOverAmount = Math.Max(
                    0m,
                    previousUnclaimedCarryOverAmount + history.DepositAmount - previousVirtualAfterWorkCashAmount - history.NonCarryCashOutAmount);
                // 剩余不超过当日虚拟下班款。
                previousUnclaimedCarryOverAmount = Math.Min(
                    previousUnclaimedCarryOverAmount,
                    Math.Max(0m, history.AfterWorkCashAmount));
                previousVirtualAfterWorkCashAmount = history.AfterWorkCashAmount;
            }

            return new HandoverVirtualCarryChainStateDto
            {
                PreviousVirtualAfterWorkCashAmount = previousVirtualAfterWorkCashAmount,
                PreviousUnclaimedCarryOverAmount = previousUnclaimedCarryOverAmount
            };
        }

        /// <summary>
        /// 查询态承接链状态。
        /// 有虚拟对象表保存值时优先使用保存值；没有保存值时才退回虚拟对象历史链重建。
        /// </summary>
        public static HandoverVirtualCarryChainStateDto ResolveCarryChainState(
            IEnumerable<HandoverVirtualDayHistoryDto> virtualDayHistoryList,
            decimal latestAfterWorkCashAmount,
            decimal latestNonCarryCashOutAmount,
            decimal? latestUnclaimedCarryOverBeforeCashOutAmount)
        {
            var orderedHistoryList = virtualDayHistoryList.OrderBy(o => o.DayDate).ToList();
            // With no history, a new state object is returned without setting either field.
            if (orderedHistoryList.Count == 0)
            {
                return new HandoverVirtualCarryChainStateDto();
            }

            if (latestUnclaimedCarryOverBeforeCashOutAmount.HasValue)
            {
                // The persisted path skips the replay. For example, persisted 250 less non-carry
                // cash-out 50 gives 200, which latest after-work 180 then caps to 180; the latest
                // after-work is used as the previous after-work unchanged.
                var persistedRemainingCarryOverAmount = Math.Max(
                    0m,
                    latestUnclaimedCarryOverBeforeCashOutAmount.Value - latestNonCarryCashOutAmount);

                var nextPreviousUnclaimedCarryOverAmount = Math.Min(
                    persistedRemainingCarryOverAmount,
                    Math.Max(0m, latestAfterWorkCashAmount));

                return new HandoverVirtualCarryChainStateDto
                {
                    PreviousVirtualAfterWorkCashAmount = latestAfterWorkCashAmount,
                    PreviousUnclaimedCarryOverAmount = nextPreviousUnclaimedCarryOverAmount
                };
            }

            // Otherwise the latest-dated entry is swapped for a new record that keeps its date and
            // deposit but takes the latest after-work and non-carry cash-out. The caller's history
            // objects stay untouched. With equal dates the stable sort keeps input order, so the
            // last of them is the one replaced.
            var lastHistory = orderedHistoryList[^1];
            var replayHistoryList = orderedHistoryList.Take(orderedHistoryList.Count - 1).ToList();
            replayHistoryList.Add(new HandoverVirtualDayHistoryDto
            {
                DayDate = lastHistory.DayDate,
                AfterWorkCashAmount = latestAfterWorkCashAmount,
                DepositAmount = lastHistory.DepositAmount,
                NonCarryCashOutAmount = latestNonCarryCashOutAmount
            });

            return RebuildCarryChainState(replayHistoryList);
        }

        /// <summary>
        /// 多日级联计算（按日期升序）。批量保存场景下应首选此方法。
        /// </summary>
        public static List<HandoverVirtualDayResultDto> CalculateCascade(
            List<HandoverVirtualDayInputDto> dayInputList)
        {
            var resultList = new List<HandoverVirtualDayResultDto>();
            decimal previousVirtualAfterWorkCashAmount = 0m;
            decimal previousUnclaimedCarryOverAmount = 0m;

            // Days run in date order whatever the list order, and results come back in that order.
            // The first day keeps the Previous values already set on its input as the seed. Each
            // later input has those two fields overwritten, on the caller's own object, with the
            // prior day's results.
            foreach (var dayInput in dayInputList.OrderBy(o => o.DayDate))
            {
                // 将上一天的结果写回当天输入，作为当天计算的起点
                if (resultList.Count > 0)
                {
                    dayInput.PreviousVirtualAfterWorkCashAmount = previousVirtualAfterWorkCashAmount;
                    dayInput.PreviousUnclaimedCarryOverAmount = previousUnclaimedCarryOverAmount;
                }

                var result = CalculateDay(dayInput);
                resultList.Add(result);

                // Only the after-cash-out unclaimed amount is carried forward; the before-cash-out
                // figure stays in the result alone.
                previousVirtualAfterWorkCashAmount = result.VirtualAfterWorkCashAmount;
                previousUnclaimedCarryOverAmount = result.UnclaimedCarryOverAmount;
            }

            // An empty input list gives an empty result list.
            return resultList;
        }

        // ==================== 内部工具 ====================

        private static Dictionary<int, HandoverYesterdayShiftAmountDto> AggregateYesterdayAmountMap(
            List<HandoverYesterdayShiftAmountDto> yesterdayShiftAmountList)
        {
            // Yesterday rows sharing a ShiftKey are merged: after-work amounts are summed, and
            // name and report id come from the row with the largest amount, lowest SourceReportId
            // on ties. For example, rows 300 (id 9) and 300 (id 4) become one row with id 4 and
            // total 600.
            return yesterdayShiftAmountList
                .GroupBy(g => g.ShiftKey)
                .ToDictionary(
                    g => g.Key,
                    g =>
                    {
                        var first = g
                            .OrderByDescending(o => o.AfterWorkCashAmount)
                            .ThenBy(o => o.SourceReportId)
                            .First();

                        return new HandoverYesterdayShiftAmountDto
                        {
                            ShiftKey = g.Key,
                            ShiftName = first.ShiftName,
                            SourceReportId = first.SourceReportId,
                            AfterWorkCashAmount = g.Sum(s => s.AfterWorkCashAmount)
                        };
                    });
        }

        private static Dictionary<int, HandoverTodayShiftAmountDto> AggregateTodayAmountMap(
            List<HandoverTodayShiftAmountDto> todayShiftAmountList)
        {
            return todayShiftAmountList
                .GroupBy(g => g.ShiftKey)
                .ToDictionary(
                    g => g.Key,
                    g =>
                    {
                        // Name and report id come from the first non-placeholder row, since false
                        // sorts before true, with the lowest ReportId on ties. Deposit, many and
                        // less amounts are summed across the group.
                        var first = g
                            .OrderBy(o => o.IsPlaceholder)
                            .ThenBy(o => o.ReportId)
                            .First();

                        // CheckedDifferenceAmount is not set on the merged row: the DTO derives it
                        // from the summed ManyAmount and LessAmount.
                        return new HandoverTodayShiftAmountDto
                        {
                            ShiftKey = g.Key,
                            ShiftName = first.ShiftName,
                            ReportId = first.ReportId,
                            DepositAmount = g.Sum(s => s.DepositAmount),
                            ManyAmount = g.Sum(s => s.ManyAmount),
                            LessAmount = g.Sum(s => s.LessAmount)
                        };
                    });
        }

        /// <summary>
        /// Built once during type initialization from the cash-out code set. If any code has no
        /// matching property, the accessor builder's exception surfaces as a
        /// TypeInitializationException on first use of this class.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, Func<StoreHandoverDecimalFields, decimal>> CashOutFieldValueMap =
            HandoverShiftConst.VirtualCashOutFieldCodes.ToDictionary(
                code => code,
                BuildCashOutFieldValueAccessor,
                StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// GetProperty here is case-sensitive, so each code must match a public instance property
        /// name exactly, even though the dictionary compares keys ignoring case.
        /// </summary>
        private static Func<StoreHandoverDecimalFields, decimal> BuildCashOutFieldValueAccessor(string code)
        {
            // 现金流出字段的集合写在 HandoverShiftConst。
            // 字段访问器按字段名反射，字段名与 StoreHandoverDecimalFields 属性名一致时可以自动命中。
            var property = typeof(StoreHandoverDecimalFields).GetProperty(code, BindingFlags.Instance | BindingFlags.Public)
                ?? throw new InvalidOperationException($"虚拟班次现金流出字段在 StoreHandoverDecimalFields 上不存在：{code}");

            return fields =>
            {
                // A decimal? property boxes a present value as decimal and matches here, and null
                // gives 0. A property of any other type always reads as 0.
                if (property.GetValue(fields) is decimal m)
                {
                    return m;
                }

                return 0m;
            };
        }

        private static decimal SumVirtualCashOutAmount(StoreHandoverDecimalFields fields)
        {
            // The map was built from this same set, so each code looked up here has an accessor.
            return HandoverShiftConst.VirtualCashOutFieldCodes.Sum(code => CashOutFieldValueMap[code](fields));
        }
    }
}
