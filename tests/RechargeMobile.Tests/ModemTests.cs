namespace FlexyUSSDWindows.Tests;

using FlexyUSSDWindows.Modern;

/// <summary>
/// The payer thank-you SMS through the GSM modem stand-in: PayerThanksSms.NotifyAsync →
/// UssdGateway.SendSmsAsync → the OOREDOO modem → SentSmsStore, run on a WinForms thread so that
/// the toast and the failure dialog have a message loop; and the MOBILIS replies UssdGateway reads
/// by SMS.
/// </summary>
public class ModemTests
{
    private static ModemStandIn Start()
    {
        DataFolder.Fresh();
        var modem = new ModemStandIn();
        UssdSettingsStore.Save(modem.Settings());
        PayerThanksSms.SaveSettings(new PayerSmsSettings { Operator = "OOREDOO" });
        PayerStore.Save(new[] { new PayerEntry { Name = "KARIM", PhoneNumber = "0555 12 34 56" } });
        return modem;
    }

    private static Task NotifyAsync(List<string> statuses)
        => PayerThanksSms.NotifyAsync(null, "KARIM", 1500, new[] { ("Recharge 0661234567", 1500m) }, DateTime.Now, statuses.Add);

    /// <summary>
    /// Runs the test on an STA thread of its own that pumps WinForms messages until the test ends.
    /// Mono's WindowsFormsSynchronizationContext posts through one control bound to the first
    /// thread that made one, so awaits resume here through a context over a control of this thread.
    /// </summary>
    [Fact]
    public void ThanksSmsReachesTheModemAndTheSentHistory()
    {
        using var modem = Start();
        var statuses = new List<string>();
        int toasts = 0;
        UiThread.Run(async () =>
        {
            await NotifyAsync(statuses);
            var shown = Application.OpenForms.OfType<SmsSentToast>().ToList();
            toasts = shown.Count;
            shown.ForEach(toast => toast.Close());
        });

        var sent = modem.Sim("OOREDOO")["sent"]!.AsArray().Single()!;
        var stored = SentSmsStore.Load().Single();
        Assert.Equal("0555123456", (string)sent["to"]!);
        Assert.Equal((string)sent["body"]!, stored.Body);
        Assert.Equal(("OOREDOO", modem.Ports["OOREDOO"], "0555123456", "Remerciement payeur"), (stored.Operator, stored.PortName, stored.Recipient, stored.Type));
        Assert.Equal(1, toasts);
        Assert.Equal("SMS de remerciement envoyé à KARIM (0555123456)", statuses.Last());
    }

    [Fact]
    public void RefusedSmsShowsTheFailureDialogWhoseRetrySendsIt()
    {
        using var modem = Start();
        modem.Change("OOREDOO", sim => sim["network"] = false);
        var statuses = new List<string>();
        string? dialogText = null;
        UiThread.Run(async () =>
        {
            using var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += delegate
            {
                var dialog = Application.OpenForms.OfType<PayerSmsFailureDialog>().FirstOrDefault();
                if (dialog is null || dialogText is not null)
                {
                    return;
                }

                dialogText = string.Join("\n", dialog.Controls.OfType<Label>().Select(label => label.Text));
                modem.Change("OOREDOO", sim => sim["network"] = true);
                dialog.AcceptButton.PerformClick();
            };
            timer.Start();
            await NotifyAsync(statuses);
        });

        Assert.Contains("Le réseau OOREDOO a refusé le SMS", dialogText);
        Assert.Contains("SMS au payeur non envoyé", statuses);
        Assert.Equal("SMS de remerciement envoyé à KARIM (0555123456)", statuses.Last());
        Assert.Equal("0555123456", SentSmsStore.Load().Single().Recipient);
        Assert.Single(modem.Sim("OOREDOO")["sent"]!.AsArray());
    }

    [Fact]
    public async Task BalanceSmsOfAnEarlierQueryIsNotTakenForTheNewOne()
    {
        using var modem = Start();
        var port = modem.Ports["MOBILIS"];
        var ussd = UssdGateway.BuildBalanceUssd(modem.Settings(), "MOBILIS", "19751")!;
        await UssdGateway.SendMenuCommandAsync(port, ussd);
        Assert.Equal("15000.00", (await UssdGateway.TryReadMobilisBalanceSmsAsync(port, 20, 100)).Amount);
        modem.Change("MOBILIS", sim => sim["balance"] = 9000);
        await UssdGateway.SendMenuCommandAsync(port, ussd);

        Assert.Equal("9000.00", (await UssdGateway.TryReadMobilisBalanceSmsAsync(port, 20, 100)).Amount);
    }

    [Fact]
    public async Task ConfirmationSmsOfAnEarlierTransferIsNotTakenForTheNewOne()
    {
        using var modem = Start();
        var settings = modem.Settings();
        var ussd = UssdGateway.BuildTransferUssd(settings, "MOBILIS", "0661234567", "19751", "500")!;
        await UssdGateway.SendUssdAsync(settings, settings.MobilisPort, ussd, "MOBILIS");
        Assert.NotNull(await UssdGateway.TryWaitMobilisTransferConfirmationAsync(settings.MobilisPort, "0661234567", "500", 20, 100));
        // The same transfer again, refused for want of balance: no SMS confirms it.
        modem.Change("MOBILIS", sim => sim["balance"] = 100);
        await UssdGateway.SendUssdAsync(settings, settings.MobilisPort, ussd, "MOBILIS");

        Assert.Null(await UssdGateway.TryWaitMobilisTransferConfirmationAsync(settings.MobilisPort, "0661234567", "500", 3, 500));
    }
}
