/*
 * Works out how much of yesterday's after-work cash a placeholder shift carries into today. It
 * carries nothing when today already has a real shift with the same key, and otherwise the sum of
 * yesterday's amounts recorded under that key.
 */
using ELROLIN.Common.Web.Models.Dtos.Handover;

namespace ELROLIN.Common.Web.Services.Handover;

/// <summary>交班卡占位班结承接计算（昨日当日现金承接）</summary>
public static class HandoverPlaceholderCarryCalculator
{
    public static HandoverPlaceholderCarryResultDto Calculate(
        int placeholderShiftKey,
        IReadOnlySet<int> todayRealShiftKeySet,
        IEnumerable<HandoverYesterdayShiftAmountDto> yesterdayShiftAmountList)
    {
        if (todayRealShiftKeySet.Contains(placeholderShiftKey))
        {
            return new HandoverPlaceholderCarryResultDto();
        }

        // Ordered by SourceReportId so the returned source list comes back in a fixed order.
        var carrySourceList = yesterdayShiftAmountList
            .Where(w => w.ShiftKey == placeholderShiftKey)
            .OrderBy(o => o.SourceReportId)
            .ToList();

        var carryAmount = carrySourceList.Sum(s => s.AfterWorkCashAmount);

        // A net of zero, such as 50 and -50 or no matching rows, returns an empty source list, so
        // sources appear only when something is carried.
        return new HandoverPlaceholderCarryResultDto
        {
            CarryAmount = carryAmount,
            CarrySourceList = carryAmount == 0 ? new List<HandoverYesterdayShiftAmountDto>() : carrySourceList
        };
    }
}
