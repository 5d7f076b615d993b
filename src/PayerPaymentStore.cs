namespace FlexyUSSDWindows;

using System.Text;
using System.Text.Json;

/// <summary>
/// A payment received for a client's recharges or on a payer's account. Id is stable: deletes go
/// by it and imported payments reuse the shared transfer's Id.
/// </summary>
public class PayerPaymentEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime Timestamp { get; set; }
    public string Payer { get; set; } = string.Empty;
    public string ClientName { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public string PaymentType { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// SaveWithTransfers writes the payments and shared-transfers.json as one unit: both new files
/// are written next to their targets first, then the commit marker, then both are moved in. A save
/// cut before the marker is rolled back, one cut after it is finished, by RecoverSettlement, which
/// every read and write of the payments runs first.
/// </summary>
public static class PayerPaymentStore
{
    private const string PaymentsFileName = "payer-payments.json";
    private const string TransfersFileName = "shared-transfers.json";
    private const string PendingSuffix = ".settlement";
    private const string CommitFileName = "settlement.commit";

    public static List<PayerPaymentEntry> Load()
    {
        RecoverSettlement();
        var path = ApplicationDataPaths.GetFilePath(PaymentsFileName);
        if (!File.Exists(path))
        {
            return new List<PayerPaymentEntry>();
        }

        List<PayerPaymentEntry> payments;
        bool missingId;
        try
        {
            var json = File.ReadAllText(path, Encoding.UTF8);
            payments = JsonSerializer.Deserialize<List<PayerPaymentEntry>>(json) ?? new List<PayerPaymentEntry>();
            using var document = JsonDocument.Parse(json);
            missingId = document.RootElement.ValueKind == JsonValueKind.Array
                && document.RootElement.EnumerateArray().Any(line => !line.TryGetProperty(nameof(PayerPaymentEntry.Id), out _));
        }
        catch
        {
            return new List<PayerPaymentEntry>();
        }

        // Lines written before payments had an Id got a new one above; it is written back at once
        // so that it stays the same on the next load.
        if (missingId)
        {
            try { Save(payments); } catch { }
        }

        return payments;
    }

    public static void Save(IEnumerable<PayerPaymentEntry> payments)
    {
        RecoverSettlement();
        File.WriteAllText(ApplicationDataPaths.GetFilePath(PaymentsFileName), Serialize(payments), Encoding.UTF8);
    }

    /// <param name="transfersJson">The whole shared-transfers.json content, already serialized.</param>
    public static void SaveWithTransfers(IEnumerable<PayerPaymentEntry> payments, string transfersJson)
    {
        RecoverSettlement();
        File.WriteAllText(ApplicationDataPaths.GetFilePath(PaymentsFileName) + PendingSuffix, Serialize(payments), Encoding.UTF8);
        File.WriteAllText(ApplicationDataPaths.GetFilePath(TransfersFileName) + PendingSuffix, transfersJson, Encoding.UTF8);
        File.WriteAllText(ApplicationDataPaths.GetFilePath(CommitFileName), string.Empty);
        RecoverSettlement();
    }

    /// <summary>
    /// Finishes a SaveWithTransfers whose commit marker was written (moves in the pending files
    /// still there), otherwise drops its pending files. Does nothing when no save was cut.
    /// </summary>
    public static void RecoverSettlement()
    {
        var commit = ApplicationDataPaths.GetFilePath(CommitFileName);
        var committed = File.Exists(commit);
        foreach (var target in new[] { PaymentsFileName, TransfersFileName }.Select(ApplicationDataPaths.GetFilePath))
        {
            var pending = target + PendingSuffix;
            if (!File.Exists(pending)) continue;
            if (committed) File.Move(pending, target, true);
            else File.Delete(pending);
        }

        if (committed) File.Delete(commit);
    }

    private static string Serialize(IEnumerable<PayerPaymentEntry> payments)
        => JsonSerializer.Serialize(payments.ToList(), new JsonSerializerOptions { WriteIndented = true });
}
