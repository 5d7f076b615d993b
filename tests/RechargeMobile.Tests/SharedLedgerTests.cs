/*
 * Tests the shared payers ledger: publishing this application's dues and merging the ledgers that
 * other applications leave in the shared folder. Every test points SharedPayers at a folder inside
 * a fresh data folder. Sync writes recharge-mobile.json, and LoadOthers reads the other files.
 */
using System.Text.Json;
using FlexyUSSDWindows.Modern;

namespace FlexyUSSDWindows.Tests;

public class SharedLedgerTests
{
    /// <summary>
    /// The folder is set before any Sync or LoadOthers call, so they use it.
    /// </summary>
    private static string SharedFolder()
    {
        var folder = Path.Combine(DataFolder.Fresh(), "payeurs-communs");
        Directory.CreateDirectory(folder);
        SharedPayers.SetFolder(folder);
        return folder;
    }

    [Fact]
    public void SyncPublishesTheUnpaidPartOfEachRechargeAsADue()
    {
        var folder = SharedFolder();
        // ALI was recharged 1000 then 500, and KARIM has paid 1200 of that 1500.
        PhonebookStore.Save(new[] { new PhonebookEntry { Name = "ALI", PhoneNumber = "0661234567", Payer = "KARIM", TotalSentAmount = 1500 } });
        ClientOperationStore.Append(new ClientOperationEntry { Timestamp = new DateTime(2026, 3, 1, 9, 0, 0), PhoneNumber = "0661234567", SentAmount = "1000" });
        ClientOperationStore.Append(new ClientOperationEntry { Timestamp = new DateTime(2026, 3, 2, 9, 0, 0), PhoneNumber = "0661234567", SentAmount = "500" });
        PayerPaymentStore.Save(new[] { new PayerPaymentEntry { Payer = "KARIM", ClientName = "ALI", PhoneNumber = "0661234567", PaymentType = "VERSEMENT", Amount = 1200 } });

        SharedPayers.Sync();

        var ledger = JsonSerializer.Deserialize<SharedLedger>(File.ReadAllText(Path.Combine(folder, "recharge-mobile.json")))!;
        var due = Assert.Single(ledger.Dues);
        // 1500 − 1200 leaves 300 due, dated 2 March. The payment covers the 1000 of 1 March and
        // 200 of the 500, so only the later recharge keeps an unpaid part.
        Assert.Equal(("KARIM", new DateTime(2026, 3, 2, 9, 0, 0), 300m), (due.Payer, due.Date!.Value, due.Amount));
        Assert.Equal("0661234567", Assert.Single(ledger.ClientLinks!).Phone);
    }

    [Fact]
    public void CopiesOfOneAppKeepEveryClientLinkOncePerNumber()
    {
        var folder = SharedFolder();
        File.WriteAllText(Path.Combine(folder, "adsl.json"), "{\"App\":\"ADSL RECHARGE\",\"ClientLinks\":[{\"Payer\":\"KARIM\",\"Client\":\"ALI\",\"Phone\":\"0661234567\"}]}");
        // Both files name KARIM–ALI, once as 0661234567 and once as +213 661 23 45 67; OMAR–SAMI
        // appears only in cards.json.
        File.WriteAllText(Path.Combine(folder, "cards.json"), "{\"App\":\"CARDS RECHARGE\",\"ClientLinks\":[{\"Payer\":\"KARIM\",\"Client\":\"ALI\",\"Phone\":\"+213 661 23 45 67\"},{\"Payer\":\"OMAR\",\"Client\":\"SAMI\",\"Phone\":\"0770000000\"}]}");

        var ledger = Assert.Single(SharedPayers.LoadOthers());

        Assert.Equal("ADSL RECHARGE", ledger.App);
        // The two files come back as one ledger, and the KARIM–ALI link counts once because
        // Comparable brings both numbers to 0661234567.
        Assert.Equal(new[] { "0661234567", "0770000000" }, ledger.ClientLinks!.Select(link => ModernUi.Comparable(link.Phone)).OrderBy(phone => phone));
    }

    [Fact]
    public void DifferingCopiesWhereOneReconciledTheOtherAreUsedWithAWarning()
    {
        var folder = SharedFolder();
        File.WriteAllText(Path.Combine(folder, "adsl.json"), "{\"App\":\"ADSL RECHARGE\",\"LastBackup\":\"B1\",\"HasUnpublishedChanges\":false,\"Dues\":[{\"Payer\":\"KARIM\",\"Amount\":500}]}");
        // cards.json is based on backup B1, the backup adsl.json last reports, yet their dues
        // differ: 500 against 200.
        File.WriteAllText(Path.Combine(folder, "cards.json"), "{\"App\":\"CARDS RECHARGE\",\"BasedOnBackup\":\"B1\",\"Dues\":[{\"Payer\":\"KARIM\",\"Amount\":200}]}");

        var ledger = Assert.Single(SharedPayers.LoadOthers());

        // The copy built on the other's backup is the one used, 200, and a warning is left.
        Assert.Equal(200m, Assert.Single(ledger.Dues).Amount);
        Assert.NotNull(SharedLedgerAccounting.LastWarning);
    }
}
