namespace FlexyUSSDWindows.Tests;

using System.Reflection;

/// <summary>
/// The classic program's window, created directly as Program.Main creates it once the licence
/// check has passed, against the GSM modem stand-in: from default settings its startup detects the
/// three modems, reads their signal and balances, and unlocks the recharge buttons.
/// </summary>
public class ClassicStartTests
{
    private static T Field<T>(MainForm form, string name)
        => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    [Fact]
    public void StartupDetectsThePortsReadsTheBalancesAndUnlocks()
    {
        DataFolder.Fresh();
        using var modem = new ModemStandIn();
        // The SIMs take the PINs this build sends for its balance checks (GetDefaultPinForOperator).
        modem.Change("MOBILIS", sim => sim["pin"] = "<mobilis-pin>");
        modem.Change("OOREDOO", sim => sim["pin"] = "<ooredoo-pin>");
        var dialogs = new List<string>();
        MainForm form = null!;
        var thread = new Thread(() =>
        {
            form = new MainForm();
            // Any other window (a message box) is noted and closed; the form closes once its
            // startup has unlocked the recharge buttons.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (_, _) =>
            {
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(open => open != form).ToList())
                {
                    dialogs.Add(dialog.Text);
                    dialog.Close();
                }

                if (Field<bool>(form, "startupBalanceInitializationComplete"))
                {
                    timer.Stop();
                    form.Close();
                }
            };
            timer.Start();
            Application.Run(form);
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        Assert.True(thread.Join(TimeSpan.FromMinutes(3)), "the startup did not complete");
        Assert.Empty(dialogs);
        var settings = UssdSettingsStore.Load();
        Assert.Equal(modem.Ports["MOBILIS"], settings.MobilisPort);
        Assert.Equal(modem.Ports["OOREDOO"], settings.OoredooPort);
        Assert.Equal(modem.Ports["DJEZZY"], settings.DjezzyPort);
        Assert.Equal(4, Field<SignalBarsControl>(form, "ooredooSignalBars").ActiveSegments);
        Assert.Equal("MOBILIS GTS: 15000.00 DZD", Field<Button>(form, "mobilisSoldButton").Text);
        Assert.Equal("OOREDOO: 3500.00", Field<Button>(form, "ooredooSoldButton").Text);
        Assert.Equal("DJEZZY: 2500.00 DA", Field<Button>(form, "djezzySoldButton").Text);
        Assert.True(Field<Button>(form, "sendButton").Enabled);
    }
}
