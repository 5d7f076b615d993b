namespace FlexyUSSDWindows.Tests;

using System.Text.Json.Nodes;
using FlexyUSSDWindows.Modern;

/// <summary>
/// The Modern recharge screen against the GSM modem stand-in: the view lives in a form on an STA
/// thread, and every dialog it opens is answered as a clerk would (Yes / Payé / Actualiser le solde /
/// 2 — OUI), its title and texts being kept for the asserts.
/// </summary>
public class RechargeViewTests
{
    private const string Client = "0661234567";

    private static ModemStandIn Start(Action<UssdSettings>? change = null)
    {
        DataFolder.Fresh();
        var modem = new ModemStandIn();
        var settings = modem.Settings();
        change?.Invoke(settings);
        UssdSettingsStore.Save(settings);
        return modem;
    }

    /// <summary>
    /// Runs test on the screen and returns "title: texts" of each dialog that opened; a dialog is
    /// answered once, by its button named pick, else its refresh or "2 — OUI" button, else its
    /// accept button, else closed.
    /// </summary>
    private static List<string> OnScreen(Func<RechargeView, Task> test, string? pick = null)
    {
        var dialogs = new List<string>();
        UiThread.Run(async () =>
        {
            using var host = new Form { ClientSize = new Size(1300, 860) };
            var view = new RechargeView(performInitialRefresh: false);
            host.Controls.Add(view);
            var answered = new HashSet<Form>();
            using var timer = new System.Windows.Forms.Timer { Interval = 250 };
            timer.Tick += (_, _) =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().Where(form => form != host && form.Visible && !answered.Contains(form)).ToList())
                {
                    var button = new[] { pick, "ACTUALISER LE SOLDE", "2 — OUI" }.Select(text => text is null ? null : Button(form, text)).FirstOrDefault(found => found is not null) ?? form.AcceptButton;
                    if (button is Control { CanSelect: false })
                    {
                        continue; // shown but not ready yet: answered on a later tick
                    }

                    answered.Add(form);
                    dialogs.Add(form.Text + ": " + string.Join(" ", All(form).Where(control => control is Label or TextBoxBase).Select(control => control.Text)));
                    // Posted, so that a dialog this click opens runs its loop outside the timer's tick.
                    form.BeginInvoke(new Action(() =>
                    {
                        if (button is null) form.Close();
                        else button.PerformClick();
                    }));
                }
            };
            host.Show();
            timer.Start();
            await test(view);
        }, 150);
        return dialogs;
    }

    private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    private static IButtonControl? Button(Control root, string text) => All(root).OfType<FlatActionButton>().FirstOrDefault(button => button.Text == text);

    /// <summary>The phone of the client and a quick amount, as the clerk fills them.</summary>
    private static void Fill(RechargeView view, string phone, string quickAmount)
    {
        view.Prefill(phone);
        All(view).OfType<FlatActionButton>().First(button => ModernUi.Digits(button.Text) == quickAmount).PerformClick();
    }

    [Fact]
    public void MobilisRechargeIsRecordedAfterTheConfirmationSms()
    {
        using var modem = Start();
        var dialogs = OnScreen(view =>
        {
            Fill(view, Client, "500");
            return view.SendAsync();
        });

        var operation = ClientOperationStore.Load().Single();
        Assert.Equal(("MOBILIS", "500", 10m), (operation.Operator, operation.SentAmount, operation.ServiceFeeDzd));
        Assert.Equal(14500m, (decimal)modem.Sim("MOBILIS")["balance"]!);
        // Solde inconnu : la fenêtre de contrôle l'a relu par SMS avant l'envoi, puis le paiement a été noté.
        Assert.Contains(dialogs, dialog => dialog.StartsWith("Vérification du solde"));
        Assert.Equal(510m, PayerPaymentStore.Load().Single().Amount);
    }

    [Fact]
    public void InboxSmsWithOkInsideAWordIsArchivedWhole()
    {
        using var modem = Start();
        const string body = "Suivez-nous sur Facebook.\nBonus de 100 DA offert ce week-end.";
        modem.Change("MOBILIS", sim =>
        {
            sim["line_delay"] = 0.3;
            sim["inbox"] = new JsonArray(new JsonObject { ["body"] = body });
        });
        OnScreen(view => view.RefreshAsync());

        Assert.Contains(SmsArchiveStore.LoadRetained(), sms => sms.Body == body.Replace("\n", Environment.NewLine));
    }

    [Fact]
    public async Task SmsArrivingWhileTheInboxIsClearedIsKept()
    {
        using var modem = Start();
        modem.Change("MOBILIS", sim =>
        {
            sim["line_delay"] = 0.5;
            sim["inbox"] = new JsonArray(new JsonObject { ["body"] = "Premier" }, new JsonObject { ["body"] = "Second" });
        });
        // While the inbox is listed, another program deletes the second SMS and a new one arrives.
        var meanwhile = Task.Run(() =>
        {
            while ((string?)modem.Sim("MOBILIS")["inbox"]![1]!["status"] != "REC READ") Thread.Sleep(50);
            modem.Change("MOBILIS", sim =>
            {
                var inbox = sim["inbox"]!.AsArray();
                inbox.RemoveAt(1);
                inbox.Add(new JsonObject { ["index"] = 3, ["body"] = "Nouveau" });
            });
        });
        OnScreen(view => view.RefreshAsync());
        await meanwhile;

        Assert.Contains(SmsArchiveStore.LoadRetained(), sms => sms.Body == "Nouveau");
    }

    [Fact]
    public void OoredooRechargeIsRecordedAndTheBalanceReread()
    {
        using var modem = Start();
        var summaries = new List<string>();
        OnScreen(async view =>
        {
            view.SummaryChanged += (_, summary) => summaries.Add(summary);
            await view.RefreshAsync();
            Fill(view, "0551234567", "1000");
            await view.SendAsync();
        });

        Assert.Equal("1000", ClientOperationStore.Load().Single().SentAmount);
        Assert.Equal(2500m, (decimal)modem.Sim("OOREDOO")["balance"]!);
        Assert.Contains("OOREDOO 2 500,00 DA", summaries.Last().Replace('\u00A0', ' ').Replace('\u202F', ' '));
    }

    [Fact]
    public void DjezzyRechargeOfAClientWithAPayerThanksThePayer()
    {
        using var modem = Start();
        PhonebookStore.Save(new List<PhonebookEntry> { new() { Name = "YACINE", PhoneNumber = "0770123456", Payer = "KARIM", RechargeFeeExempt = true } });
        PayerStore.Save(new[] { new PayerEntry { Name = "KARIM", PhoneNumber = "0555123456" } });
        PayerThanksSms.SaveSettings(new PayerSmsSettings { Enabled = true, Operator = "OOREDOO" });
        OnScreen(async view =>
        {
            await view.RefreshAsync();
            Fill(view, "0770123456", "500");
            Assert.Contains(All(view).OfType<Label>(), label => label.Text == "YACINE");
            await view.SendAsync();
        });

        Assert.Equal(("DJEZZY", "YACINE", "KARIM"), ClientOperationStore.Load().Select(entry => (entry.Operator, entry.ClientName, entry.Payer)).Single());
        Assert.Equal(2000m, (decimal)modem.Sim("DJEZZY")["balance"]!);
        Assert.Equal("0555123456", (string)modem.Sim("OOREDOO")["sent"]!.AsArray().Single()!["to"]!);
    }

    [Fact]
    public void RefusedTransferIsNotRecorded()
    {
        using var modem = Start();
        var dialogs = OnScreen(async view =>
        {
            await view.RefreshAsync();
            // The SIM is emptied after its balance was read: the operator refuses the transfer.
            modem.Change("OOREDOO", sim => sim["balance"] = 100);
            Fill(view, "0551234567", "500");
            await view.SendAsync();
        });

        Assert.Empty(ClientOperationStore.Load());
        Assert.Contains(dialogs, dialog => dialog.Contains("Solde insuffisant pour transferer 500 DA."));
    }

    [Fact]
    public void EmptyPhoneIsRefusedAndNothingIsSent()
    {
        using var modem = Start();
        var dialogs = OnScreen(view =>
        {
            Fill(view, string.Empty, "500");
            return view.SendAsync();
        });

        Assert.Contains(dialogs, dialog => dialog.Contains("Saisissez le numéro du client."));
        Assert.Empty(modem.Sim("MOBILIS")["operations"]!.AsArray());
    }

    [Fact]
    public void DetectionSavesTheDetectedPorts()
    {
        using var modem = Start(settings => settings.MobilisPort = settings.OoredooPort = settings.DjezzyPort = string.Empty);
        OnScreen(view => view.DetectPortsAsync());

        var saved = UssdSettingsStore.Load();
        Assert.Equal(modem.Settings().MobilisPort + modem.Settings().OoredooPort + modem.Settings().DjezzyPort, saved.MobilisPort + saved.OoredooPort + saved.DjezzyPort);
    }

    /// <summary>cusdWithOk: the modem gives each +CUSD answer before the OK of its command.</summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SabaqliDebtIsPaidWithTheAdjustedCredit(bool cusdWithOk)
    {
        using var modem = Start();
        modem.Change("OOREDOO", sim => sim["sabaqli"] = new JsonObject { ["0551234567"] = 100 });
        OnScreen(async view =>
        {
            await view.RefreshAsync();
            modem.Change("OOREDOO", sim => sim["cusd_with_ok"] = cusdWithOk);
            Fill(view, "0551234567", "500");
            await view.SendAsync();
        });

        Assert.Equal("600", ClientOperationStore.Load().Single().SentAmount);
        Assert.Empty(modem.Sim("OOREDOO")["sabaqli"]!.AsObject());
        Assert.Equal(2900m, (decimal)modem.Sim("OOREDOO")["balance"]!);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void OoredooActivationRecordsTheOffer(bool cusdWithOk)
    {
        using var modem = Start();
        modem.Change("OOREDOO", sim => sim["cusd_with_ok"] = cusdWithOk);
        OnScreen(view =>
        {
            view.Prefill("0551234567");
            return view.OoredooActivationAsync();
        }, pick: "500 x6 — 2500 DA");

        // Code 40 of the catalogue; the stand-in sells it for 1000 DA.
        Assert.Equal("500 x6 — 2500 DA", ClientOperationStore.Load().Single().OfferLabel);
        Assert.Equal(2500m, (decimal)modem.Sim("OOREDOO")["balance"]!);
    }

    [Fact]
    public void OfferChosenInTheOoredooMenuIsRecorded()
    {
        using var modem = Start();
        OnScreen(async view =>
        {
            var balanceRead = false;
            view.SummaryChanged += (_, _) => balanceRead = true;
            view.Prefill("0551234567");
            var offers = view.OoredooOffersAsync();
            // The menu window stays open for another offer: the clerk closes it once the balance is reread.
            while (!balanceRead)
            {
                await Task.Delay(200);
            }

            Application.OpenForms.Cast<Form>().Single(form => form.Text.StartsWith("OOREDOO *585#")).Close();
            await offers;
        }, pick: "1 · Classic 1000 1000DA");

        Assert.Equal(("Classic 1000 1000DA", "1000"), ClientOperationStore.Load().Select(entry => (entry.OfferLabel, entry.SentAmount)).Single());
        Assert.Equal(2500m, (decimal)modem.Sim("OOREDOO")["balance"]!);
    }
}
