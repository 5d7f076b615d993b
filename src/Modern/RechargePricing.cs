/*
 * Charges 10 for each started 1000 of credit, so 1500 gives 20.
 */
namespace FlexyUSSDWindows.Modern;

internal static class RechargePricing
{
    public static decimal Fee(decimal credit, bool exempt = false) => exempt || credit <= 0 ? 0m : Math.Ceiling(credit / 1000m) * 10m;
}
