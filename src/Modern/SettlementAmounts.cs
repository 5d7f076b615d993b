/*
 * Returns received minus total allocated, floored at zero.
 */
namespace FlexyUSSDWindows.Modern;

internal static class SettlementAmounts
{
    public static decimal Unallocated(decimal received, IEnumerable<decimal> allocated)
        => Math.Max(0m, received - allocated.Sum());
}
