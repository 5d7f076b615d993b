namespace FlexyUSSDWindows.Tests;

/// <summary>
/// The classic program's window, created directly as Program.Main creates it once the licence
/// check has passed, against the GSM modem stand-in: from default settings its startup detects the
/// three modems, reads their signal and balances, and unlocks the recharge buttons.
/// </summary>
public class ClassicStartTests
{
    [Fact]
    public void StartupDetectsThePortsReadsTheBalancesAndUnlocks()
    {
        // The SIMs take the PINs this build sends for its balance checks (GetDefaultPinForOperator).
        using var window = new ClassicWindow();
        var modem = window.Modem!;
        Assert.Empty(window.Seen);
        var settings = UssdSettingsStore.Load();
        Assert.Equal(modem.Ports["MOBILIS"], settings.MobilisPort);
        Assert.Equal(modem.Ports["OOREDOO"], settings.OoredooPort);
        Assert.Equal(modem.Ports["DJEZZY"], settings.DjezzyPort);
        Assert.Equal(4, window.Ui(() => window.Get<SignalBarsControl>("ooredooSignalBars").ActiveSegments));
        Assert.Equal("MOBILIS GTS: 15000.00 DZD", window.Ui(() => window.Get<Button>("mobilisSoldButton").Text));
        Assert.Equal("OOREDOO: 3500.00", window.Ui(() => window.Get<Button>("ooredooSoldButton").Text));
        Assert.Equal("DJEZZY: 2500.00 DA", window.Ui(() => window.Get<Button>("djezzySoldButton").Text));
        Assert.True(window.Ui(() => window.Get<Button>("sendButton").Enabled));
    }
}
