/*
 * Unit tests, run without the host, for the store handover cash calculators. They cover after-work
 * cash computed from a set of decimal fields, carrying yesterday's cash into placeholder shifts,
 * the day-by-day virtual shift cascade, rebuilding the carry chain from saved days, and the write
 * lock key. FirstDay and History build inputs that several tests share; FirstDay varies only the
 * previous unclaimed amount.
 */
using ELROLIN.Common.Web.Models;
using ELROLIN.Common.Web.Models.Dtos.Handover;
using ELROLIN.Common.Web.Services.Handover;
using Xunit;

namespace ELROLIN.Common.Web.Tests
{
    public class HandoverCalculatorTests
    {
        [Fact]
        public void AfterWorkCash_RoundsToOnePlaceAwayFromZero()
        {
            var fields = new StoreHandoverDecimalFields
            {
                admin_sale_funds_yesterday_cash_check_amount = 100m,
                admin_sale_funds_pos_amount = 50.25m,
                brank_amount = 30m
            };

            // 100 + 50.25 - 30 = 120.25, which becomes 120.3, where banker's rounding would give
            // 120.2; GetAfterWorkCashAmount gives the same result. With a deposit of 0 passed in,
            // 0 + 50.25 - 30 = 20.25, which gives 20.3.
            Assert.Equal(120.3m, HandoverAfterWorkCashCalculator.CalculateAfterWorkCashAmount(fields));
            Assert.Equal(120.3m, fields.GetAfterWorkCashAmount());
            // 指定注款时不取昨日清点金额
            Assert.Equal(20.3m, HandoverAfterWorkCashCalculator.CalculateAfterWorkCashAmount(fields, 0m));
        }

        [Fact]
        public void AfterWorkCash_NullPosMachCountsZero_OnlyPositiveCompanyLessTakenOff()
        {
            var fields = new StoreHandoverDecimalFields { admin_sale_funds_yesterday_cash_check_amount = 100m, surplus_company_less_amount = -10m };
            // A negative surplus_company_less_amount is not taken off and the unset
            // pos_mach_wx_amount counts as zero, so the result stays at 100. After the changes,
            // 100 - 10 - 5 = 85.
            Assert.Equal(100m, fields.GetAfterWorkCashAmount());

            fields.surplus_company_less_amount = 10m;
            fields.pos_mach_wx_amount = 5m;
            Assert.Equal(85m, fields.GetAfterWorkCashAmount());
        }

        [Fact]
        public void PlaceholderCarry_SumsSourcesOrderedByReport_AndNothingForARealShift()
        {
            var yesterday = new List<HandoverYesterdayShiftAmountDto>
            {
                new() { ShiftKey = 5, SourceReportId = 9, AfterWorkCashAmount = 10m },
                new() { ShiftKey = 1, SourceReportId = 1, AfterWorkCashAmount = 99m },
                new() { ShiftKey = 5, SourceReportId = 3, AfterWorkCashAmount = 20m }
            };
            var todayRealShiftKeys = new HashSet<int> { 1, 2 };

            // Key 5 is not among today's real shifts, so yesterday's two key-5 rows are carried:
            // 10 + 20 = 30, listed by source report id 3 then 9. Key 1 is a real shift, so its 99
            // is ignored.
            var carried = HandoverPlaceholderCarryCalculator.Calculate(5, todayRealShiftKeys, yesterday);
            Assert.Equal(30m, carried.CarryAmount);
            Assert.Equal(new long[] { 3, 9 }, carried.CarrySourceList.Select(s => s.SourceReportId));

            var real = HandoverPlaceholderCarryCalculator.Calculate(1, todayRealShiftKeys, yesterday);
            Assert.Equal(0m, real.CarryAmount);
            Assert.Empty(real.CarrySourceList);
        }

        /// <summary>
        /// Yesterday's rows are listed out of key order. Today adds key 4, which has no row
        /// yesterday; its 50 comes out of the pool.
        /// </summary>
        private static HandoverVirtualDayInputDto FirstDay(decimal previousUnclaimed) => new()
        {
            DayDate = new DateTime(2026, 12, 1),
            PreviousDayDate = new DateTime(2026, 11, 30),
            PreviousVirtualAfterWorkCashAmount = 400m,
            PreviousUnclaimedCarryOverAmount = previousUnclaimed,
            VirtualRowFieldsWithoutDeposit = new StoreHandoverDecimalFields { brank_amount = 20m },
            YesterdayShiftAmountList = new()
            {
                new() { ShiftKey = 3, ShiftName = "晚班", SourceReportId = 13, AfterWorkCashAmount = 100m },
                new() { ShiftKey = 1, ShiftName = "早班", SourceReportId = 11, AfterWorkCashAmount = 500m },
                new() { ShiftKey = 2, ShiftName = "中班", SourceReportId = 12, AfterWorkCashAmount = 300m }
            },
            TodayShiftAmountList = new()
            {
                new() { ShiftKey = 1, ShiftName = "早班", ReportId = 21, DepositAmount = 300m },
                new() { ShiftKey = 2, ShiftName = "中班", ReportId = 22, DepositAmount = 350m, ManyAmount = 50m },
                new() { ShiftKey = 3, ShiftName = "晚班", ReportId = 23, DepositAmount = 300m },
                new() { ShiftKey = 4, ShiftName = "新班", ReportId = 24, DepositAmount = 50m }
            }
        };

        [Fact]
        public void CalculateDay_CarriesOver_ClaimsCarryBackInKeyOrder_AndDerivesTheDeposit()
        {
            var result = HandoverVirtualShiftCascadeCalculator.CalculateDay(FirstDay(100m));

            // 早班 500-300 承接 200；池 100+200-新班50=250：中班认领 100，晚班认领剩余 150（上限 200）
            Assert.Equal(200m, result.CarriedInAmount);
            Assert.Equal(250m, result.CarriedBackAmount);
            // Carry-over entries are positive and point at yesterday's report (11). Carry-back
            // entries are negative and point at today's claiming reports (22, 23), in key order.
            Assert.Equal(
                new[] { (HandoverShiftConst.SourceTableCarryOver, 11L, 200m), (HandoverShiftConst.SourceTableCarryBack, 22L, -100m), (HandoverShiftConst.SourceTableCarryBack, 23L, -150m) },
                result.CarryDetailList.Select(d => (d.source_table, d.source_id, d.source_amount)));
            // 400 - 50 + 200 - 250
            Assert.Equal(300m, result.VirtualDepositAmount);
            // 280 is the 300 deposit less the row's brank_amount of 20. The pool is fully claimed,
            // so nothing is left unclaimed.
            Assert.Equal(280m, result.VirtualAfterWorkCashAmount);
            Assert.Equal(0m, result.UnclaimedCarryOverAmount);
        }

        [Fact]
        public void CalculateDay_UnclaimedRemainderIsCappedByAfterWorkCashAndCashOut()
        {
            var result = HandoverVirtualShiftCascadeCalculator.CalculateDay(FirstDay(500m));

            // 池 650 认领 100+200 后余 350；虚拟下班 250-20=230
            Assert.Equal(230m, result.VirtualAfterWorkCashAmount);
            // Of the 350 left, only 250 remains before cash out and 230 after it; the latter
            // equals the virtual after-work cash.
            Assert.Equal(250m, result.UnclaimedCarryOverBeforeCashOutAmount);
            Assert.Equal(230m, result.UnclaimedCarryOverAmount);
        }

        [Fact]
        public void CalculateCascade_SecondDayStartsFromFirstDayResults()
        {
            var secondDay = new HandoverVirtualDayInputDto
            {
                DayDate = new DateTime(2026, 12, 2),
                PreviousDayDate = new DateTime(2026, 12, 1),
                PreviousVirtualAfterWorkCashAmount = 999m,
                PreviousUnclaimedCarryOverAmount = 999m,
                YesterdayShiftAmountList = new() { new() { ShiftKey = 1, SourceReportId = 31, AfterWorkCashAmount = 100m } }
            };

            // Days are passed out of order, yet results come back by date. The second day's input
            // is overwritten in place with the first day's 280 and 0, replacing its 999s. Its one
            // yesterday shift is carried and, with no today shifts given, stays unclaimed as 100.
            var results = HandoverVirtualShiftCascadeCalculator.CalculateCascade(new List<HandoverVirtualDayInputDto> { secondDay, FirstDay(100m) });

            Assert.Equal(280m, results[0].VirtualAfterWorkCashAmount);
            Assert.Equal(280m, secondDay.PreviousVirtualAfterWorkCashAmount);
            Assert.Equal(0m, secondDay.PreviousUnclaimedCarryOverAmount);
            // 280 + 承接 100
            Assert.Equal(380m, results[1].VirtualDepositAmount);
            Assert.Equal(100m, results[1].UnclaimedCarryOverAmount);
        }

        private static List<HandoverVirtualDayHistoryDto> History() => new()
        {
            new() { DayDate = new DateTime(2026, 12, 2), AfterWorkCashAmount = 120m, DepositAmount = 500m, NonCarryCashOutAmount = 50m },
            new() { DayDate = new DateTime(2026, 12, 1), AfterWorkCashAmount = 300m }
        };

        [Fact]
        public void RebuildCarryChainState_ReplaysDaysInDateOrder()
        {
            // History lists the later day first, so the replay must sort by date for 300 to become
            // the previous figure.
            var state = HandoverVirtualShiftCascadeCalculator.RebuildCarryChainState(History());

            // 500 - 300 - 50 = 150，受当日虚拟下班 120 限制
            Assert.Equal(120m, state.PreviousVirtualAfterWorkCashAmount);
            Assert.Equal(120m, state.PreviousUnclaimedCarryOverAmount);
        }

        [Fact]
        public void ResolveCarryChainState_PrefersTheSavedRemainder_ElseReplaysWithLatestFigures()
        {
            var saved = HandoverVirtualShiftCascadeCalculator.ResolveCarryChainState(History(), 250m, 120m, 300m);
            Assert.Equal(250m, saved.PreviousVirtualAfterWorkCashAmount);
            // With a saved remainder of 300 the result is 180, which equals 300 - 120, and the
            // second argument 250 passes straight through. Without a saved remainder the latest
            // day is replayed with 30 in place of its 50: 500 - 300 - 30 = 170, which stays under
            // the 400 passed in.
            Assert.Equal(180m, saved.PreviousUnclaimedCarryOverAmount);

            var replayed = HandoverVirtualShiftCascadeCalculator.ResolveCarryChainState(History(), 400m, 30m, null);
            Assert.Equal(400m, replayed.PreviousVirtualAfterWorkCashAmount);
            Assert.Equal(170m, replayed.PreviousUnclaimedCarryOverAmount);

            var empty = HandoverVirtualShiftCascadeCalculator.ResolveCarryChainState(new List<HandoverVirtualDayHistoryDto>(), 400m, 30m, 300m);
            // With no history nothing is unclaimed, even though a remainder of 300 is passed.
            Assert.Equal(0m, empty.PreviousUnclaimedCarryOverAmount);
        }

        [Fact]
        public void BuildStoreWriteLockKey_JoinsOrgAndStore()
        {
            var orgId = Guid.Parse("a35fda80-d0d8-11ea-bd46-fa163e979b8d");
            // The key is the fixed prefix, then the Guid in its default lowercase hyphenated form,
            // then the store id.
            Assert.Equal("storehandover:write_lock_a35fda80-d0d8-11ea-bd46-fa163e979b8d_12", HandoverShiftConst.BuildStoreWriteLockKey(orgId, 12));
        }
    }
}
