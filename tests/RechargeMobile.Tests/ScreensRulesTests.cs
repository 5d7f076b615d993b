/*
 * Checks the rules under the Règlements screen directly. These cover how payments spread over a
 * client's unpaid recharges and how transfers and payments exchanged with other applications
 * through the shared payers folder are counted. They also cover when payer names count as similar,
 * and when disagreeing ledgers of other applications block a payer settlement. Most tests start
 * from Shop() and write ledger files with SharedFolder, while the allocation and name tests need
 * no stored data.
 */
namespace FlexyUSSDWindows.Tests;

using FlexyUSSDWindows.Modern;
using static Screens;

/// <summary>The rules the Règlements jobs rest on.</summary>
public class ScreensRulesTests
{
    [Fact]
    public void AllocationPaysTheDebtFromBeforeTheHistoryFirstAndCountsPaymentsAlreadyMade()
    {
        // The client's total is higher than its logged operations, so part of it dates from before
        // the history.
        var client = new PhonebookEntry { Name = "ALI", PhoneNumber = "0661234567", Payer = "KARIM", TotalSentAmount = 3500 };
        var operations = new[]
        {
            new ClientOperationEntry { Timestamp = Ago(9), PhoneNumber = "0661234567", SentAmount = "1000" },
            new ClientOperationEntry { Timestamp = Ago(2), PhoneNumber = "0661234567", SentAmount = "500", ServiceFeeDzd = 10 }
        };
        var payments = new[] { new PayerPaymentEntry { Payer = "KARIM", ClientName = "ALI", PhoneNumber = "0661234567", Amount = 2300 } };

        // 2 000 DA before the history, 1 000 DA and 510 DA after it; 2 300 DA already paid leave 700 DA on the second.
        Assert.Equal(new (DateTime?, decimal)[] { (Ago(9), 700m), (Ago(2), 510m) }, PayerSettlement.UnpaidRecharges(client, operations, payments));
        // With 700 + 510 = 1 210 DA unpaid, ALI takes the whole 1 000 DA.
        Assert.Equal(1000m, PayerSettlement.Allocate("KARIM", 1000, new[] { client }, operations, payments).Single().Allocated);
    }

    [Fact]
    public void ATransferSentToAnotherApplicationCountsUntilThatApplicationHasImportedIt()
    {
        Shop();
        // A 600 DA transfer sent to ADSL for BUREAU.
        var transfer = new SharedTransfer { ToApp = SharedPayers.AdslApp, Payer = "KARIM", Client = "BUREAU", Date = Ago(1), Amount = 600 };
        SharedPayers.AddTransfers(new[] { transfer });
        string Adsl(decimal due, string imported) => $$"""{ "App": "ADSL RECHARGE", "Dues": [ { "Payer": "KARIM", "Client": "BUREAU", "Amount": {{due}} } ], "ImportedTransferIds": [ {{imported}} ] }""";
        SharedFolder(("adsl.json", Adsl(900, "")));
        // Not yet imported, it is taken off ADSL's 900 DA, leaving 300.
        Assert.Equal(300m, SharedPayers.OtherDues("KARIM", SharedPayers.LoadOthers()).Single().Amount);

        // Once ADSL lists the transfer id as imported, its 300 DA due already reflects the
        // payment, so the transfer is not subtracted again.
        SharedFolder(("adsl.json", Adsl(300, $"\"{transfer.Id}\"")));
        Assert.Equal(300m, SharedPayers.OtherDues("KARIM", SharedPayers.LoadOthers()).Single().Amount);
    }

    [Fact]
    public void APaymentReceivedElsewhereIsImportedOnceAndWithdrawnWhenItWasATrial()
    {
        Shop();
        var id = Guid.NewGuid();
        // The transfer names no target application and no client, but its phone number matches
        // SAMI.
        string Adsl(decimal amount, string note) => $$"""{ "App": "CARDS RECHARGE", "Transfers": [ { "Id": "{{id}}", "ToApp": "", "Payer": "KARIM", "Client": "", "Phone": "0770000001", "Date": "{{Ago(1):s}}", "Amount": {{amount}}, "Note": "{{note}}" } ] }""";
        SharedFolder(("cards.json", Adsl(300, "Reçu via ADSL")));

        // Sync returns how many payments it imported: one, then none, because the id is already
        // known.
        Assert.Equal(1, SharedPayers.Sync());
        Assert.Equal(0, SharedPayers.Sync());
        var payment = PayerPaymentStore.Load().Single();
        // The imported payment keeps the transfer's id.
        Assert.Equal((id, "SAMI", "VIA ADSL", 300m), (payment.Id, payment.ClientName, payment.PaymentType, payment.Amount));

        // A zero amount with the cancel prefix withdraws the imported payment on the next Sync.
        SharedFolder(("cards.json", Adsl(0, PayerHistory.CancelPrefix + "Reçu via ADSL")));
        SharedPayers.Sync();
        Assert.Empty(PayerPaymentStore.Load());
    }

    [Fact]
    public void NamesAreSimilarWithinOneLetterOrTwoFromEightLetters()
    {
        // Case is ignored, and one inserted letter is within reach.
        Assert.True(PayerIdentity.IsSimilar("MOHAMED", "Mohammed"));
        // Eight letters allow two differing letters.
        Assert.True(PayerIdentity.IsSimilar("BENSALEM", "BENSALAH"));
        // Five letters allow only one, so two differences fail.
        Assert.False(PayerIdentity.IsSimilar("SALEM", "SALAH"));
        // Accents, case and a hyphen against a space are ignored.
        Assert.True(PayerIdentity.IsSimilar("Café-Bar", "CAFE BAR"));
        // This pair differs only by case and a leading space, and it is not reported as similar.
        Assert.False(PayerIdentity.IsSimilar(" karim", "KARIM"));
    }

    [Fact]
    public void UnreconciledCopiesOfAnotherApplicationStopThePayerSettlement()
    {
        Shop();
        SharedFolder(
            ("adsl.json", """{ "App": "ADSL RECHARGE", "UpdatedAt": "2026-03-01T10:00:00", "Dues": [ { "Payer": "KARIM", "Amount": 500 } ] }"""),
            ("cards.json", """{ "App": "CARDS RECHARGE", "UpdatedAt": "2026-03-02T10:00:00", "Dues": [ { "Payer": "KARIM", "Amount": 200 } ] }"""));
        var dialogs = OnScreen(() => new ReglementsView(), view =>
        {
            // The due caption warns that the ADSL phone is not synchronised.
            Assert.EndsWith("⚠ téléphone ADSL non synchronisé", Field<Label>(view, "dueCaption").Text);
            Press(view, "RÈGLEMENT DU PAYEUR");
        });

        // The settlement stops at a "Synchronisation nécessaire" dialog, the only one raised, and
        // saves nothing.
        Assert.Equal("Synchronisation nécessaire", dialogs.Single().Split(':')[0]);
        Assert.Empty(PayerPaymentStore.Load());
    }
}
