/*
 * Tests the JSON stores of a fresh data folder: ids given to older payment entries, recovery of a
 * payment save cut in two, missing, null and unreadable files, payer renaming, and the
 * duplicate-number check on new clients.
 */
namespace FlexyUSSDWindows.Tests;

public class StoreTests
{
    [Fact]
    public void OldPaymentWithoutIdKeepsTheIdItGetsOnLoad()
    {
        var data = DataFolder.Fresh();
        File.WriteAllText(Path.Combine(data, "payer-payments.json"), "[{\"Payer\":\"ALI\",\"Amount\":500}]");

        // The entry's JSON has no Id; the one it gets on the first load is not empty and is the
        // same on the next load.
        var first = PayerPaymentStore.Load().Single().Id;

        Assert.NotEqual(Guid.Empty, first);
        Assert.Equal(first, PayerPaymentStore.Load().Single().Id);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void CutSaveWithTransfersIsFinishedAfterItsCommitAndRolledBackBefore(bool committed)
    {
        var data = DataFolder.Fresh();
        // A complete save leaves two files: payer-payments.json and shared-transfers.json.
        PayerPaymentStore.SaveWithTransfers(new[] { new PayerPaymentEntry { Amount = 100 } }, "[]");
        // What a save cut between its two moves leaves: the transfers are in, the payments are not.
        File.WriteAllText(Path.Combine(data, "payer-payments.json.settlement"), "[{\"Amount\":200}]");
        // The commit marker decides the recovery: with it, the pending 200 replaces the saved 100;
        // without it, the 100 stays.
        if (committed) File.WriteAllText(Path.Combine(data, "settlement.commit"), "");

        PayerPaymentStore.RecoverSettlement();
        // A second recovery must change nothing once the first has finished.
        PayerPaymentStore.RecoverSettlement();

        Assert.Equal(committed ? 200 : 100, PayerPaymentStore.Load().Single().Amount);
        // In both cases the pending file and the marker are gone, and only the two store files
        // remain.
        Assert.Equal(new[] { "payer-payments.json", "shared-transfers.json" }, Directory.GetFiles(data).Select(Path.GetFileName).OrderBy(name => name));
    }

    [Fact]
    public void MissingOrUnreadableFilesLoadAsEmptyLists()
    {
        var data = DataFolder.Fresh();
        Assert.Empty(PayerStore.Load());
        // Both broken JSON and a literal null load as an empty list from these two stores.
        File.WriteAllText(Path.Combine(data, "payers.json"), "{ pas du JSON");
        File.WriteAllText(Path.Combine(data, "payer-payments.json"), "null");

        Assert.Empty(PayerStore.Load());
        Assert.Empty(PayerPaymentStore.Load());
    }

    [Theory]
    [InlineData("client-operations.json")]
    [InlineData("sent-sms-history.json")]
    [InlineData("phonebook.json")]
    public void UnreadableFileIsNeitherReadAsEmptyNorOverwritten(string file)
    {
        string path = Path.Combine(DataFolder.Fresh(), file);
        File.WriteAllText(path, "[{\"Name\":");
        // Each write targets the store whose file is broken: appending an operation, adding a sent
        // SMS, or saving the phonebook as loaded.
        Action write = file switch
        {
            "client-operations.json" => () => ClientOperationStore.Append(new ClientOperationEntry { ClientName = "ALI" }),
            "sent-sms-history.json" => () => SentSmsStore.Add("OOREDOO", "/dev/ttyUSB1", "0550000002", "Merci", "Manuel"),
            _ => () => PhonebookStore.Save(PhonebookStore.Load()),
        };

        // A sent SMS whose history line cannot be added is not reported as a failed send.
        if (file == "sent-sms-history.json") write(); else Assert.ThrowsAny<Exception>(write);
        // Whether the write threw or not, the broken file keeps its exact content.
        Assert.Equal("[{\"Name\":", File.ReadAllText(path));
    }

    [Fact]
    public void RenamingAPayerMovesItsClientsWhateverTheCase()
    {
        var clients = new List<PhonebookEntry> { new() { Payer = "ALI" }, new() { Payer = "ali" }, new() { Payer = "OMAR" } };

        // "Ali" matches both ALI and ali, so both clients move to KARIM, and OMAR's client stays.
        PayerStore.RenameAttachedPayerName(clients, "Ali", "KARIM");

        Assert.Equal(new[] { "KARIM", "KARIM", "OMAR" }, clients.Select(client => client.Payer));
    }

    [Fact]
    public void NewClientWithAnotherClientsNumberIsRefused()
    {
        var others = new List<PhonebookEntry> { new() { Name = "ALI", PhoneNumber = "0661234567" } };

        // A number unlike ALI's gives null, meaning the entry is accepted.
        Assert.Null(PhonebookStore.ValidateEntry("OMAR", new List<string> { "0550 12 34 56" }, false, others));
        // +213661234567 is ALI's 0661234567 written with the country code, and the refusal message
        // names ALI.
        Assert.Contains("ALI", PhonebookStore.ValidateEntry("OMAR", new List<string> { "+213661234567" }, false, others));
    }
}
