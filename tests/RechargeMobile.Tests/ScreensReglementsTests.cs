/*
 * Exercises the Règlements screen and its dialogs against the shop data and, in several tests, a
 * ledger that another application leaves in the shared payers folder. Payments land in
 * PayerPaymentStore. Money owed to another application is published as transfers in this
 * application's recharge-mobile.json in that folder. An advance kept for a payer is later spent on
 * the oldest dues. The form callback tells dialogs apart by title through Window.
 * SettleThenOpenTheHistory chains a settlement, the payers dialog and the history dialog for the
 * cancel and edit tests. Without the ADSL ledger, KARIM owes 1 520 DA here: ALI 1 000 and SAMI
 * 520.
 */
namespace FlexyUSSDWindows.Tests;

using System.Text.Json;
using FlexyUSSDWindows.Modern;
using static Screens;

/// <summary>
/// The Règlements screen and its dialogs (payer settlement, payers, history, similar names, SMS to
/// payers), with the ledger another application publishes in the shared payers folder.
/// </summary>
public class ScreensReglementsTests
{
    /// <summary>
    /// The ledger ADSL Recharge publishes in the shared folder: KARIM owes it a whole 1 200 DA line
    /// (key A1) from 20 days ago and 900 DA from 5 days ago.
    /// </summary>
    private static (string, string) Adsl() => ("adsl.json", $$"""
        { "FormatVersion": 2, "App": "ADSL RECHARGE", "UpdatedAt": "{{DateTime.UtcNow:s}}",
          "Payers": [ { "Name": "KARIM", "Phone": "0660001122" } ],
          "Dues": [ { "Payer": "KARIM", "Client": "MAISON ALI", "Phone": "0661234567", "Date": "{{Ago(20):s}}", "Amount": 1200, "Key": "A1", "Atomic": true },
                    { "Payer": "KARIM", "Client": "BUREAU", "Phone": "0212223344", "Date": "{{Ago(5):s}}", "Amount": 900, "Key": "", "Atomic": false } ],
          "Transfers": [], "ImportedTransferIds": [] }
        """);

    [Fact]
    public void FiltersNarrowTheSituationAndTheFigures()
    {
        Shop();
        SharedFolder(Adsl());
        OnScreen(() => new ReglementsView(), view =>
        {
            // The 2 100 DA from other applications is 1 200 + 900 from the ADSL ledger, while the
            // client count stays at the 3 local clients.
            Assert.Contains("Reste dû · 3 client(s) · dont autres applis 2 100,00 DA", Texts(view));
            // The due KPI adds both: 3 520 here + 2 100 elsewhere = 5 620 DA.
            Assert.Equal("5 620,00 DA", Plain(Field<Label>(view, "dueKpi").Text));
            // "Direct" keeps the clients with no payer, which leaves only NADIA and her 2 000 DA.
            Field<ComboBox>(view, "payerFilter").SelectedItem = "Direct";
            Assert.Equal("2 000,00 DA", Plain(Field<Label>(view, "dueKpi").Text));
            Assert.Equal(new[] { "NADIA" }, Field<ListView>(view, "situationTable").Items.Cast<ListViewItem>().Select(item => item.Text));
            // For KARIM the total is ALI 1 000 + SAMI 520 + ADSL 2 100 = 3 620 DA, over four rows:
            // the two local clients and the two ADSL dues.
            Field<ComboBox>(view, "payerFilter").SelectedItem = "KARIM";
            Assert.Equal("3 620,00 DA", Plain(Field<Label>(view, "dueKpi").Text));
            Assert.Equal(4, Field<ListView>(view, "situationTable").Items.Count);
        });
    }

    [Fact]
    public void PaymentsAreAddedFromTheFormAndTheSituationThenDeleted()
    {
        Shop();
        // A payment from 40 days ago falls outside the default period but counts in the whole
        // history.
        PayerPaymentStore.Save(new[] { new PayerPaymentEntry { Timestamp = Ago(40), Payer = "DIRECT", ClientName = "NADIA", PhoneNumber = "0555123456", PaymentType = "ESPECES", Amount = 100 } });
        var dialogs = OnScreen(() => new ReglementsView(), view =>
        {
            Field<ComboBox>(view, "clientCombo").SelectedItem = "ALI";
            Field<TextBox>(view, "amountBox").Text = "400";
            Field<ComboBox>(view, "typeCombo").SelectedItem = "VIREMENT";
            Press(view, "VALIDER LE RÈGLEMENT");
            // Only the new 400 DA falls within the default period.
            Assert.Equal("400,00 DA", Plain(Field<Label>(view, "paidKpi").Text));
            // 1 000 − 400 = 600 DA left on ALI.
            Assert.Equal(600m, Due("ALI"));
            Field<ComboBox>(view, "periodFilter").SelectedItem = "Tout l'historique";
            // 400 + 100 = 500 DA over the whole history.
            Assert.Equal("500,00 DA", Plain(Field<Label>(view, "paidKpi").Text));
            // The new payment is picked by today's day and month, which the 40-day-old one cannot
            // share.
            Select(Field<ListView>(view, "paymentsTable"), DateTime.Now.ToString("dd/MM"));
            Press(view, "SUPPRIMER LE RÈGLEMENT");
            Select(Field<ListView>(view, "situationTable"), "SAMI");
            // Settling SAMI from the situation table pays his whole 520 DA.
            Press(view, "RÈGLEMENT TOTAL DU CLIENT");
        });

        // The deleted 400 DA payment is gone, while the old one and SAMI's remain.
        Assert.Equal(new[] { ("NADIA", "ESPECES", 100m), ("SAMI", "REGLEMENT TOTAL", 520m) }, PayerPaymentStore.Load().Select(payment => (payment.ClientName, payment.PaymentType, payment.Amount)));
        Assert.Single(dialogs, dialog => dialog.StartsWith("Supprimer le règlement: "));
    }

    [Fact]
    public void PayerSettlementCoversTheOldestDuesHereAndElsewhereAndKeepsTheRestInAdvance()
    {
        Shop();
        var folder = SharedFolder(Adsl());
        var dialogs = OnScreen(() => new ReglementsView(), view =>
        {
            Field<ComboBox>(view, "payerFilter").SelectedItem = "KARIM";
            Press(view, "RÈGLEMENT DU PAYEUR");
            // 4 000 DA is more than the 3 620 DA KARIM owes, so nothing is left due.
            Assert.Equal("0,00 DA", Plain(Field<Label>(view, "dueKpi").Text));
        }, form =>
        {
            if (!Window(form, "Règlement du payeur")) return false;
            All(form).OfType<TextBox>().First().Text = "4000";
            return Press(form, "VALIDER LE RÈGLEMENT");
        });

        // Oldest first: A1 (1 200, whole) and BUREAU (900) in ADSL, then ALI and SAMI here; 380 DA left in advance.
        Assert.Equal(new[] { ("ALI", "REGLEMENT PAYEUR", 1000m), ("SAMI", "REGLEMENT PAYEUR", 520m), ("", "AVANCE PAYEUR", 380m) },
            PayerPaymentStore.Load().Select(payment => (payment.ClientName, payment.PaymentType, payment.Amount)));
        // The ADSL dues are not booked as local payments but published as transfers, one per ADSL
        // due, each carrying that due's key.
        var published = JsonSerializer.Deserialize<SharedLedger>(File.ReadAllText(Path.Combine(folder, "recharge-mobile.json")))!;
        Assert.Equal(new[] { ("ADSL RECHARGE", "MAISON ALI", 1200m, "A1"), ("ADSL RECHARGE", "BUREAU", 900m, "") },
            published.Transfers.Select(transfer => (transfer.ToApp, transfer.Client, transfer.Amount, string.Join(",", transfer.Items))));
        // The summary reports the 2 100 DA passed on and the 4 000 − 3 620 = 380 DA kept as
        // advance.
        Assert.Contains(dialogs, dialog => dialog.Contains("Transmis aux autres applications — ADSL : 2 100,00 DA") && dialog.Contains("Avance gardée : 380,00 DA"));
    }

    [Fact]
    public void OpeningTheScreenSpendsTheAdvancesOnTheOldestDues()
    {
        Shop();
        var folder = SharedFolder(Adsl());
        // A 2 500 DA advance is waiting for KARIM before the screen opens.
        PayerPaymentStore.Save(new[] { new PayerPaymentEntry { Timestamp = Ago(30), Payer = "KARIM", PaymentType = PayerSettlement.AdvanceType, Amount = 2500 } });
        // Opening the screen is enough to spend it, with nothing pressed.
        OnScreen(() => new ReglementsView(), view => { });

        // 1 200 + 900 = 2 100 DA goes to ADSL and the remaining 400 DA to ALI, whose due drops
        // from 1 000 to 600 DA.
        Assert.Equal(new[] { ("MAISON ALI · ADSL", 1200m), ("BUREAU · ADSL", 900m), ("ALI", 400m) },
            PayerPaymentStore.Load().Where(payment => payment.PaymentType == PayerSettlement.FromAdvanceType).Select(payment => (payment.ClientName, payment.Amount)));
        Assert.Equal(600m, Due("ALI"));
        // The 2 100 DA leave as transfers, which offset KARIM's ADSL dues until ADSL imports them,
        // so none of those dues remain.
        Assert.Equal(2100m, SharedPayers.LoadTransfers().Sum(transfer => transfer.Amount));
        Assert.Empty(SharedPayers.OtherDues("KARIM", SharedPayers.LoadOthers()));
    }

    [Fact]
    public void PayersAreAddedRenamedAndDeletedWithTheirClientsAndPayments()
    {
        Shop();
        // An advance under OMAR shows that a rename carries the payments along.
        PayerPaymentStore.Save(new[] { new PayerPaymentEntry { Timestamp = Ago(2), Payer = "OMAR", PaymentType = PayerSettlement.AdvanceType, Amount = 100 } });
        var dialogs = OnScreen(() => new ReglementsView(), view => Press(view, "GÉRER LES PAYEURS"), form =>
        {
            if (!Window(form, "Payeurs")) return false;
            var list = All(form).OfType<ListView>().Single();
            var name = All(form).OfType<TextBox>().First();
            // KARIME is close to KARIM, so adding it raises the "Nom proche" warning, yet the name
            // is added, as the final list shows.
            name.Text = "KARIME";
            Press(form, "AJOUTER");
            Select(list, "OMAR");
            // Renaming OMAR rewrites his payment and records OMAR as an alias of OMAR SAIDI.
            name.Text = "OMAR SAIDI";
            Press(form, "MODIFIER");
            Select(list, "KARIM");
            // Deleting KARIM detaches his clients, ALI and SAMI, which leaves every phonebook
            // client without a payer.
            Press(form, "SUPPRIMER");
            return Press(form, "FERMER");
        });

        Assert.Equal(new[] { "KARIME", "OMAR SAIDI" }, PayerStore.Load().Select(payer => payer.Name).OrderBy(name => name));
        Assert.Equal("OMAR SAIDI", PayerPaymentStore.Load().Single().Payer);
        Assert.Equal("OMAR SAIDI", SharedPayers.LoadAliases()["OMAR"]);
        Assert.All(PhonebookStore.Load(), client => Assert.Equal("", client.Payer));
        // The titles in order are the similar-name warning, the rename, then one titled Payeurs
        // after the deletion. The first recorded dialog is not checked.
        Assert.Equal(new[] { "Nom proche d'un payeur existant", "Renommer le payeur", "Payeurs" }, dialogs.Skip(1).Select(dialog => dialog.Split(':')[0]));
    }

    /// <summary>
    /// Settles the first amount for KARIM, runs meanwhile, then opens his history from the payers
    /// dialog and picks the settlement, which history then handles (cancel or edit); returns the
    /// dialogs and KARIM's row of the payers dialog once the history is closed.
    /// </summary>
    private static (List<string> Dialogs, string Row) SettleThenOpenTheHistory(Func<Form, bool> history, Action<ReglementsView>? meanwhile, params string[] amounts)
    {
        // Amounts are taken in order, one each time the settlement form appears: first for the
        // settlement, then for a settlement form opened from the history, as MODIFIER does.
        var typed = new Queue<string>(amounts);
        var row = string.Empty;
        var dialogs = OnScreen(() => new ReglementsView(), view =>
        {
            Field<ComboBox>(view, "payerFilter").SelectedItem = "KARIM";
            Press(view, "RÈGLEMENT DU PAYEUR");
            // This runs between the settlement and the payers dialog, so its changes are in place
            // before the history opens.
            meanwhile?.Invoke(view);
            Press(view, "GÉRER LES PAYEURS");
        }, form =>
        {
            // Forms that Window does not accept switch on null and are left alone.
            switch (Window(form, form.Text) ? form.Text : null)
            {
                case "Règlement du payeur":
                    All(form).OfType<TextBox>().First().Text = typed.Dequeue();
                    return Press(form, "VALIDER LE RÈGLEMENT");
                case "Payeurs":
                    var payers = All(form).OfType<ListView>().Single();
                    Select(payers, "KARIM");
                    Press(form, "HISTORIQUE");
                    // The row is read after HISTORIQUE returns, so it shows KARIM's figures once
                    // the history has done its work.
                    row = Plain(string.Join(" | ", payers.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(cell => cell.Text)));
                    return Press(form, "FERMER");
                case "Historique des règlements — KARIM":
                    // Only the payer-settlement lines are selected, so the history action applies
                    // to them alone.
                    foreach (ListViewItem item in All(form).OfType<ListView>().Single().Items) item.Selected = item.SubItems[1].Text == "Règlement du payeur";
                    return history(form);
            }
            return false;
        });
        return (dialogs, row);
    }

    [Fact]
    public void CancellingASettlementFromTheHistoryMakesItsDuesDueAgain()
    {
        Shop();
        SharedFolder(Adsl());
        var (_, row) = SettleThenOpenTheHistory(form => Press(form, "ANNULER LE RÈGLEMENT"), null, "4000");

        // Cancelling removes every payment the settlement created, the 380 DA advance included.
        Assert.Empty(PayerPaymentStore.Load());
        // Published transfers are kept but set to zero, with the cancel prefix in their note. The
        // import side reads that marking as a withdrawal.
        Assert.All(SharedPayers.LoadTransfers(), transfer => Assert.True(transfer.Amount == 0 && transfer.Note.StartsWith(PayerHistory.CancelPrefix)));
        Assert.Equal(2100m, SharedPayers.OtherDues("KARIM", SharedPayers.LoadOthers()).Sum(due => due.Amount));
        // The row returns to its figures before settling: 2 clients, 1 520 here + 2 100 elsewhere
        // = 3 620 DA.
        Assert.Equal("KARIM | 0660001122 | 2 | 1 520,00 | 2 100,00 | 0,00 | 3 620,00 | —", row);
    }

    [Fact]
    public void ASettlementWhoseAdvanceWasSpentCannotBeCancelled()
    {
        Shop();
        // Without ADSL dues, 2 000 DA covers ALI 1 000 and SAMI 520 and keeps 480 DA as advance.
        var (dialogs, _) = SettleThenOpenTheHistory(form => Press(form, "ANNULER LE RÈGLEMENT") && Press(form, "FERMER"), view =>
        {
            // A new 1 000 DA recharge for SAMI, followed by ACTUALISER, spends the whole 480 DA
            // advance before the history opens.
            Recharge("SAMI", "0770000001", "KARIM", 1000, DateTime.Now);
            Press(view, "ACTUALISER");
        }, "2000");

        Assert.Equal(480m, PayerPaymentStore.Load().Where(payment => payment.PaymentType == PayerSettlement.FromAdvanceType).Sum(payment => payment.Amount));
        // The cancellation is therefore refused, and the spent advance stays recorded.
        Assert.Contains(dialogs, dialog => dialog.Contains("Annulation impossible : l'avance de ce règlement (480,00 DA) a déjà été utilisée sur des recharges."));
    }

    [Fact]
    public void EditingASettlementFromTheHistoryReplacesIt()
    {
        Shop();
        SharedFolder(Adsl());
        // MODIFIER reopens the settlement form, where the second amount, 1 000 DA, replaces the
        // first.
        SettleThenOpenTheHistory(form => Press(form, "MODIFIER"), null, "4000", "1000");

        // 1 000 DA do not cover the whole 1 200 DA line: BUREAU (900) then 100 DA on ALI.
        Assert.Equal(new[] { ("ALI", 100m) }, PayerPaymentStore.Load().Select(payment => (payment.ClientName, payment.Amount)));
        // Transfers at zero are filtered out. A1 gets nothing because it must be paid whole.
        Assert.Equal(new[] { ("BUREAU", 900m) }, SharedPayers.LoadTransfers().Where(transfer => transfer.Amount > 0).Select(transfer => (transfer.Client, transfer.Amount)));
    }

    [Fact]
    public void CheckingThePayersUnifiesASimilarNameOfAnotherApplication()
    {
        Shop();
        // The ledger's payer becomes KARIME, a name close to the local KARIM.
        SharedFolder(("adsl.json", Adsl().Item2.Replace("\"KARIM\"", "\"KARIME\"")));
        OnScreen(() => new ReglementsView(), view => Press(view, "GÉRER LES PAYEURS"), form =>
        {
            if (Window(form, "Payeurs")) return Press(form, "VÉRIFIER (2)") && Press(form, "FERMER");
            if (!Window(form, "Payeurs : ressemblances et rattachements")) return false;
            var names = All(form).OfType<ListView>().First();
            // The pair is listed with the local name first and the other application's name
            // second, each with its application.
            Assert.Equal(new[] { "KARIM", "Recharge Mobile", "KARIME", "ADSL" }, names.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(cell => cell.Text));
            names.Items[0].Selected = true;
            // Keeping the first name records KARIME as an alias of KARIM.
            return Press(form, "GARDER LE 1ER NOM") && Press(form, "FERMER");
        });

        Assert.Equal("KARIM", SharedPayers.LoadAliases()["KARIME"]);
        // The ADSL dues, 2 100 DA, now count against KARIM.
        Assert.Equal(2100m, SharedPayers.OtherDues("KARIM", SharedPayers.LoadOthers()).Sum(due => due.Amount));
        // No payer KARIME is added to the local list.
        Assert.Equal(new[] { "KARIM", "OMAR" }, PayerStore.Load().Select(payer => payer.Name));
    }

    [Fact]
    public void PayersReceiveTheirRemainingDueBySms()
    {
        Shop();
        using var modem = new ModemStandIn();
        // The USSD settings are pointed at the modem object, so the SMS reach it.
        UssdSettingsStore.Save(modem.Settings());
        PayerThanksSms.SaveSettings(new PayerSmsSettings { Operator = "MOBILIS", Signature = "BOUTIQUE" });
        OnScreen(() => new ReglementsView(), view => Press(view, "GÉRER LES PAYEURS"), form =>
        {
            if (Window(form, "Payeurs"))
            {
                Select(All(form).OfType<ListView>().Single(), "KARIM");
                return Press(form, "ENVOYER UN SMS") && Press(form, "FERMER");
            }
            if (form is not PayerSmsBroadcastDialog broadcast) return false;
            Press(broadcast, "ENVOYER LES SMS");
            // Sending does not block, so the test waits until the close button is enabled again.
            WaitFor(() => Field<FlatActionButton>(broadcast, "close").Enabled);
            return Press(broadcast, "FERMER");
        });

        var sent = modem.Sim("MOBILIS")["sent"]!.AsArray().Single()!;
        // The remaining due is 1 520 DA (ALI 1 000 + SAMI 520), sent to KARIM's number with the
        // saved signature in front.
        Assert.Equal(("0660001122", $"BOUTIQUE: Bonjour KARIM. Votre reste du au {DateTime.Now:dd/MM/yyyy} est de 1 520 DA. Merci."), ((string)sent["to"]!, (string)sent["body"]!));
        Assert.Equal(PayerSmsBroadcastDialog.SmsType, SentSmsStore.Load().Single().Type);
    }

    [Fact]
    public void SmsToPayersIsNotOfferedThroughTheSimOfTheAndroidPhone()
    {
        Shop();
        // The Djezzy line is set to go through the Android phone, and Djezzy is the operator
        // chosen for payer SMS.
        UssdSettingsStore.Save(new UssdSettings { DjezzyPort = "/dev/ttyUSB2", DjezzyUseAdb = true });
        PayerThanksSms.SaveSettings(new PayerSmsSettings { Operator = "DJEZZY" });
        bool? sendable = null;
        OnScreen(() => new ReglementsView(), view => Press(view, "GÉRER LES PAYEURS"), form =>
        {
            if (Window(form, "Payeurs"))
            {
                Select(All(form).OfType<ListView>().Single(), "KARIM");
                return Press(form, "ENVOYER UN SMS") && Press(form, "FERMER");
            }
            if (form is not PayerSmsBroadcastDialog broadcast) return false;
            // The send button is read before anything is pressed.
            sendable = Field<FlatActionButton>(broadcast, "send").Enabled;
            return Press(broadcast, "FERMER");
        });

        Assert.False(sendable);
    }

    [Fact]
    public void PayerIsThankedBySmsForAPaymentOfHisClient()
    {
        Shop();
        using var modem = new ModemStandIn();
        UssdSettingsStore.Save(modem.Settings());
        PayerThanksSms.SaveSettings(new PayerSmsSettings { Operator = "OOREDOO" });
        OnScreen(() => new ReglementsView(), view =>
        {
            Field<ComboBox>(view, "clientCombo").SelectedItem = "ALI";
            Field<TextBox>(view, "amountBox").Text = "400";
            // The thanks option is on by default.
            Assert.True(Field<CheckBox>(view, "smsOption").Checked);
            Press(view, "VALIDER LE RÈGLEMENT");
            // The SMS is sent after validation returns, so the test waits for its record.
            WaitFor(() => SentSmsStore.Load().Count == 1);
        });

        var sent = modem.Sim("OOREDOO")["sent"]!.AsArray().Single()!;
        Assert.Equal("0660001122", (string)sent["to"]!);
        Assert.Contains("Merci KARIM. Reglement de 400 DA", (string)sent["body"]!);
        // 1 520 − 400 = 1 120 DA left.
        Assert.Contains("Reste du: 1 120 DA.", (string)sent["body"]!);
    }
}
