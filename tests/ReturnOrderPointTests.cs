/*
 * Tests ReturnOrderPointService without a real database. CalcReturnOffsetPoint is checked against
 * hand-worked numbers. ReturnOrderDeductPoint receives a precomputed offset tuple and a
 * RecordingPointStore, so its writes can be compared as strings in order. The repository points at
 * an unreachable SQL Server, so these tests rely on the service not querying when the tuple is
 * supplied.
 */
using ELROLIN.Common.Web.Services.ReturnOrderPoint;
using ELROLIN.EntityFrameworkCore.DbContexts;
using ELROLIN.EntityFrameworkCore.Repositories;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace ELROLIN.Common.Web.Tests
{
    /// <summary>
    /// 调用方交给服务的积分存储（测试替身），记录每次写入
    /// </summary>
    internal class RecordingPointStore : IReturnOrderPointStore
    {
        public int Balance { get; set; }

        /// <summary>
        /// Each store write appends one formatted line, so a test can assert the order of calls and
        /// every argument at once.
        /// </summary>
        public List<string> Writes { get; } = new();

        public int GetPointBalance(long userId) => Balance;

        public (long flowId, string flowSerialNo) InsertReturnDeductPointFlow(long userId, int num, int balanceAfter, string returnSerialNo, long returnOrderId)
        {
            Writes.Add($"flow {userId} {num} {balanceAfter} {returnSerialNo} {returnOrderId}");
            // Returns a fixed flow id and serial number, so the record line can be checked against
            // exactly these values.
            return (501, "PF501");
        }

        public void InsertReturnDeductPointRecord(long userId, int num, long flowId, string flowSerialNo, string content)
        {
            Writes.Add($"record {userId} {num} {flowId} {flowSerialNo} {content}");
        }

        public void UpdateMemberCardPoint(long userId, int point)
        {
            Writes.Add($"card {userId} {point}");
        }
    }

    public class ReturnOrderPointTests
    {
        [Fact]
        public void CalcReturnOffsetPoint_AppliesRefundRatioCapAndEarlierReturns()
        {
            // A received amount of 200 and a refund of 50 give a ratio of 0.25, and 40 × 0.25 =
            // 10.
            Assert.Equal(10, ReturnOrderPointService.CalcReturnOffsetPoint(200m, -50m, 40, 0));
            // 25 / 200 × 20 = 2.5, which becomes 3. The half is therefore not rounded down or to
            // even.
            Assert.Equal(3, ReturnOrderPointService.CalcReturnOffsetPoint(200m, -25m, 20, 0));
            // 退款超过实收按实收封顶
            Assert.Equal(40, ReturnOrderPointService.CalcReturnOffsetPoint(200m, -500m, 40, 0));
            // 已返还的积分扣除，且不为负
            Assert.Equal(6, ReturnOrderPointService.CalcReturnOffsetPoint(200m, -50m, 40, 4));
            // 10 minus 20 already returned would be −10, and this is clamped to 0.
            Assert.Equal(0, ReturnOrderPointService.CalcReturnOffsetPoint(200m, -50m, 40, 20));
            // 无实收时全额返还；销售未用积分时不返还
            Assert.Equal(40, ReturnOrderPointService.CalcReturnOffsetPoint(0m, -50m, 40, 0));
            Assert.Equal(0, ReturnOrderPointService.CalcReturnOffsetPoint(200m, -50m, 0, 0));
        }

        /// <summary>
        /// Builds a repository whose server name cannot be reached, so any query through it would
        /// fail.
        /// </summary>
        private static IRepository UnusedRepository() =>
            new EfCoreRepository<EfCoreDbContext>(new EfCoreDbContext(new DbContextOptionsBuilder<EfCoreDbContext>().UseSqlServer("Server=unused").Options));

        [Fact]
        public void ReturnOrderDeductPoint_WritesFlowRecordAndCardWithBalancePlusPoints()
        {
            var store = new RecordingPointStore { Balance = 100 };

            // The last two tuple values, 40 and 4, give CalcReturnOffsetPoint(200, −50, 40, 4) =
            // 10 − 4 = 6. That result is then added to the balance of 100.
            ReturnOrderPointService.ReturnOrderDeductPoint(UnusedRepository(), store, 8, "SO1", "RT1", 77, (true, 200m, -50m, 0, 0, 40, 4));

            // The flow is written first, the record reuses the returned 501/PF501, and the card is
            // set to 100 + 6 = 106.
            Assert.Equal(new[] { "flow 8 6 106 RT1 77", "record 8 6 501 PF501 商城退货返还下单抵扣积分:6", "card 8 106" }, store.Writes);
        }

        [Fact]
        public void ReturnOrderDeductPoint_WritesNothingForAnInvalidIdOrZeroPoints()
        {
            var store = new RecordingPointStore { Balance = 100 };

            // In turn: user id 0, then no points used on the sale (the result is 0), then an order
            // that was not found. None of the three may write anything.
            ReturnOrderPointService.ReturnOrderDeductPoint(UnusedRepository(), store, 0, "SO1", "RT1", 77, (true, 200m, -50m, 0, 0, 40, 4));
            ReturnOrderPointService.ReturnOrderDeductPoint(UnusedRepository(), store, 8, "SO1", "RT1", 77, (true, 200m, -50m, 0, 0, 0, 0));
            ReturnOrderPointService.ReturnOrderDeductPoint(UnusedRepository(), store, 8, "SO1", "RT1", 77, (false, 0m, 0m, 0, 0, 0, 0));

            Assert.Empty(store.Writes);
        }
    }
}
