namespace FlexyUSSDWindows.Tests;

using System.Text.Json;
using FlexyUSSDWindows.Modern;
using static Screens;

public class ScreensReglementsTests
{
    /// <summary>
    /// The ledger ADSL Recharge publishes in the shared folder: KARIM owes it a whole 1 200 DA line
    /// (key A1) from 20 days ago and 900 DA from 5 days ago.
    /// </summary>
    private static (string, string) Adsl(string transfers = "") => ("adsl.json", $$"""
        { "FormatVersion": 2, "App": "ADSL RECHARGE", "UpdatedAt": "{{DateTime.UtcNow:s}}",
          "Payers": [ { "Name": "KARIM", "Phone": "0660001122" } ],
          "Dues": [ { "Payer": "KARIM", "Client": "MAISON ALI", "Phone": "0661234567", "Date": "{{Ago(20):s}}", "Amount": 1200, "Key": "A1", "Atomic": true },
                    { "Payer": "KARIM", "Client": "BUREAU", "Phone": "0212223344", "Date": "{{Ago(5):s}}", "Amount": 900, "Key": "", "Atomic": false } ],
          "Transfers": [ {{transfers}} ], "ImportedTransferIds": [] }
        """);

    [Fact]
    public void FiltersNarrowTheSituationAndTheFigures()
    {
        Shop();
        SharedFolder(Adsl());
        OnScreen(() => new ReglementsView(), view =>
        {
            Assert.Contains("Reste dû · 3 client(s) · dont autres applis 2 100,00 DA", Texts(view));
            Assert.Equal("5 620,00 DA", Plain(Field<Label>(view, "dueKpi").Text));
            Field<ComboBox>(view, "payerFilter").SelectedItem = "Direct";
            Assert.Equal("2 000,00 DA", Plain(Field<Label>(view, "dueKpi").Text));
            Assert.Equal(new[] { "NADIA" }, Field<ListView>(view, "situationTable").Items.Cast<ListViewItem>().Select(item => item.Text));
            Field<ComboBox>(view, "payerFilter").SelectedItem = "KARIM";
            Assert.Equal("3 620,00 DA", Plain(Field<Label>(view, "dueKpi").Text));
            Assert.Equal(4, Field<ListView>(view, "situationTable").Items.Count);
        });
    }

    [Fact]
    public void PaymentIsAddedFromTheFormThenDeleted()
    {
        Shop();
        PayerPaymentStore.Save(new[] { new PayerPaymentEntry { Timestamp = Ago(40), Payer = "DIRECT", ClientName = "NADIA", PhoneNumber = "0555123456", PaymentType = "ESPECES", Amount = 100 } });
        var dialogs = OnScreen(() => new ReglementsView(), view =>
        {
            Field<ComboBox>(view, "clientCombo").SelectedItem = "ALI";
            Field<TextBox>(view, "amountBox").Text = "400";
            Field<ComboBox>(view, "typeCombo").SelectedItem = "VIREMENT";
            Press(view, "VALIDER LE RÈGLEMENT");
            Assert.Equal("400,00 DA", Plain(Field<Label>(view, "paidKpi").Text));
            Assert.Equal(600m, Due("ALI"));
            Field<ComboBox>(view, "periodFilter").SelectedItem = "Tout l'historique";
            Assert.Equal("500,00 DA", Plain(Field<Label>(view, "paidKpi").Text));
            Select(Field<ListView>(view, "paymentsTable"), DateTime.Now.ToString("dd/MM"));
            Press(view, "SUPPRIMER LE RÈGLEMENT");
        });

        Assert.Equal("NADIA", PayerPaymentStore.Load().Single().ClientName);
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
            Assert.Equal("0,00 DA", Plain(Field<Label>(view, "dueKpi").Text));
        }, form =>
        {
            if (form.Text != "Règlement du payeur") return false;
            All(form).OfType<TextBox>().First().Text = "4000";
            return Press(form, "VALIDER LE RÈGLEMENT");
        });

        // Oldest first: A1 (1 200, whole) and BUREAU (900) in ADSL, then ALI and SAMI here; 380 DA left in advance.
        Assert.Equal(new[] { ("ALI", "REGLEMENT PAYEUR", 1000m), ("SAMI", "REGLEMENT PAYEUR", 520m), ("", "AVANCE PAYEUR", 380m) },
            PayerPaymentStore.Load().Select(payment => (payment.ClientName, payment.PaymentType, payment.Amount)));
        var published = JsonSerializer.Deserialize<SharedLedger>(File.ReadAllText(Path.Combine(folder, "recharge-mobile.json")))!;
        Assert.Equal(new[] { ("ADSL RECHARGE", "MAISON ALI", 1200m, "A1"), ("ADSL RECHARGE", "BUREAU", 900m, "") },
            published.Transfers.Select(transfer => (transfer.ToApp, transfer.Client, transfer.Amount, string.Join(",", transfer.Items))));
        Assert.Contains(dialogs, dialog => dialog.Contains("Transmis aux autres applications — ADSL : 2 100,00 DA") && dialog.Contains("Avance gardée : 380,00 DA"));
    }

    [Fact]
    public void OpeningTheScreenSpendsTheAdvancesOnTheOldestDues()
    {
        Shop();
        var folder = SharedFolder(Adsl());
        PayerPaymentStore.Save(new[] { new PayerPaymentEntry { Timestamp = Ago(30), Payer = "KARIM", PaymentType = PayerSettlement.AdvanceType, Amount = 2500 } });
        OnScreen(() => new ReglementsView(), view => { });

        Assert.Equal(new[] { ("MAISON ALI · ADSL", 1200m), ("BUREAU · ADSL", 900m), ("ALI", 400m) },
            PayerPaymentStore.Load().Where(payment => payment.PaymentType == PayerSettlement.FromAdvanceType).Select(payment => (payment.ClientName, payment.Amount)));
        Assert.Equal(600m, Due("ALI"));
        Assert.Equal(2100m, SharedPayers.LoadTransfers().Sum(transfer => transfer.Amount));
        Assert.Empty(SharedPayers.OtherDues("KARIM", SharedPayers.LoadOthers()));
    }

    [Fact]
    public void PayersAreAddedRenamedAndDeletedWithTheirClientsAndPayments()
    {
        Shop();
        PayerPaymentStore.Save(new[] { new PayerPaymentEntry { Timestamp = Ago(2), Payer = "OMAR", PaymentType = PayerSettlement.AdvanceType, Amount = 100 } });
        var dialogs = OnScreen(() => new ReglementsView(), view => Press(view, "GÉRER LES PAYEURS"), form =>
        {
            if (form.Text != "Payeurs") return false;
            var list = All(form).OfType<ListView>().Single();
            var name = All(form).OfType<TextBox>().First();
            name.Text = "KARIME";
            Press(form, "AJOUTER");
            Select(list, "OMAR");
            name.Text = "OMAR SAIDI";
            Press(form, "MODIFIER");
            Select(list, "KARIM");
            Press(form, "SUPPRIMER");
            return Press(form, "FERMER");
        });

        Assert.Equal(new[] { "KARIME", "OMAR SAIDI" }, PayerStore.Load().Select(payer => payer.Name).OrderBy(name => name));
        Assert.Equal("OMAR SAIDI", PayerPaymentStore.Load().Single().Payer);
        Assert.Equal("OMAR SAIDI", SharedPayers.LoadAliases()["OMAR"]);
        Assert.All(PhonebookStore.Load(), client => Assert.Equal("", client.Payer));
        Assert.Equal(new[] { "Nom proche d'un payeur existant", "Renommer le payeur", "Payeurs" }, dialogs.Skip(1).Select(dialog => dialog.Split(':')[0]));
    }

    /// <summary>
    /// Settles 4 000 DA for KARIM, then opens his history from the payers dialog and picks its
    /// settlement, which then handles (cancel or edit).
    /// </summary>
    private static List<string> SettleThenOpenTheHistory(Func<Form, bool> history, params string[] amounts)
    {
        var typed = new Queue<string>(amounts);
        return OnScreen(() => new ReglementsView(), view =>
        {
            Field<ComboBox>(view, "payerFilter").SelectedItem = "KARIM";
            Press(view, "RÈGLEMENT DU PAYEUR");
            Press(view, "GÉRER LES PAYEURS");
        }, form =>
        {
            switch (form.Text)
            {
                case "Règlement du payeur" when typed.Count > 0:
                    All(form).OfType<TextBox>().First().Text = typed.Dequeue();
                    return Press(form, "VALIDER LE RÈGLEMENT");
                case "Payeurs":
                    Select(All(form).OfType<ListView>().Single(), "KARIM");
                    Press(form, "HISTORIQUE");
                    return Press(form, "FERMER");
                case "Historique des règlements — KARIM":
                    foreach (ListViewItem item in All(form).OfType<ListView>().Single().Items) item.Selected = item.SubItems[1].Text == "Règlement du payeur";
                    return history(form);
            }
            return false;
        });
    }

    [Fact]
    public void CancellingASettlementFromTheHistoryMakesItsDuesDueAgain()
    {
        Shop();
        SharedFolder(Adsl());
        SettleThenOpenTheHistory(form => Press(form, "ANNULER LE RÈGLEMENT"), "4000");

        Assert.Empty(PayerPaymentStore.Load());
        Assert.All(SharedPayers.LoadTransfers(), transfer => Assert.True(transfer.Amount == 0 && transfer.Note.StartsWith(PayerHistory.CancelPrefix)));
        Assert.Equal(2100m, SharedPayers.OtherDues("KARIM", SharedPayers.LoadOthers()).Sum(due => due.Amount));
    }

    [Fact]
    public void EditingASettlementFromTheHistoryReplacesIt()
    {
        Shop();
        SharedFolder(Adsl());
        SettleThenOpenTheHistory(form => Press(form, "MODIFIER"), "4000", "1000");

        // 1 000 DA do not cover the whole 1 200 DA line: BUREAU (900) then 100 DA on ALI.
        Assert.Equal(new[] { ("ALI", 100m) }, PayerPaymentStore.Load().Select(payment => (payment.ClientName, payment.Amount)));
        Assert.Equal(new[] { ("BUREAU", 900m) }, SharedPayers.LoadTransfers().Where(transfer => transfer.Amount > 0).Select(transfer => (transfer.Client, transfer.Amount)));
    }
}
