/*
 * Archives SMS read from a modem's SIM into a rolling one-month JSON store and tags each message
 * as a supplier credit or as other. Archive appends only messages it has not stored before.
 * PurgeExpired and LoadRetained drop entries older than a month, and LoadRetained also
 * reclassifies the kept entries against the current supplier settings, rewriting the file when
 * anything changed. All three take the same lock and read through LoadUnsafe, which throws on an
 * unreadable file so nothing is saved over it. Every write goes through a temporary file.
 */
namespace FlexyUSSDWindows;

using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

public class ArchivedSmsMessage
{
    public DateTime ArchivedAt { get; set; }
    public string Operator { get; set; }
    public string PortName { get; set; }
    public int SimIndex { get; set; }
    public string Header { get; set; }
    public string Body { get; set; }
    public string Category { get; set; } = "Autre";
    /// <summary>
    /// This is set only for the credit category, to the first amount of at least 5000 found in the
    /// body.
    /// </summary>
    public decimal? CreditAmountDzd { get; set; }
}

public static class SmsArchiveStore
{
    private const string ArchiveFileName = "received-sms-archive.json";
    private static readonly object syncRoot = new();

    public static string GetArchivePath()
    {
        var path = ApplicationDataPaths.GetFilePath(ArchiveFileName);
        if (File.Exists(path))
        {
            return path;
        }

        // When the current data folder holds no archive, the file from the older
        // LocalApplicationData location is copied across without overwriting. Copy errors are
        // ignored, and the new path is returned even if no file exists there.
        try
        {
            var legacyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FlexyUSSDWindows", ArchiveFileName);
            if (File.Exists(legacyPath))
            {
                File.Copy(legacyPath, path, overwrite: false);
            }
        }
        catch
        {
        }

        return path;
    }

    public static void Archive(string selectedOperator, string portName, IEnumerable<(int Index, string Header, string Body)>? messages)
    {
        var currentMessages = (messages ?? Enumerable.Empty<(int Index, string Header, string Body)>()).ToList();
        if (currentMessages.Count == 0)
        {
            return;
        }

        lock (syncRoot)
        {
            var archived = LoadUnsafe();
            // One timestamp covers the whole batch, so messages archived together also expire
            // together.
            var archivedAt = DateTime.Now;

            foreach (var message in currentMessages)
            {
                // A message is already archived when operator and port match ignoring case and SIM
                // index, header and body match exactly. Reading the same SIM twice therefore adds
                // nothing.
                var exists = archived.Any(entry =>
                    string.Equals(entry.Operator, selectedOperator, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(entry.PortName, portName, StringComparison.OrdinalIgnoreCase)
                    && entry.SimIndex == message.Index
                    && string.Equals(entry.Header, message.Header, StringComparison.Ordinal)
                    && string.Equals(entry.Body, message.Body, StringComparison.Ordinal));

                if (!exists)
                {
                    var category = ClassifyMessage(message.Header, message.Body, out var creditAmount);
                    archived.Add(new ArchivedSmsMessage
                    {
                        ArchivedAt = archivedAt,
                        Operator = selectedOperator,
                        PortName = portName,
                        SimIndex = message.Index,
                        Header = message.Header,
                        Body = message.Body,
                        Category = category,
                        CreditAmountDzd = creditAmount
                    });
                }
            }

            // Expiry is measured from this batch's timestamp, so every archive pass also prunes
            // month-old entries.
            SaveUnsafe(RemoveExpired(archived, archivedAt));
        }
    }

    public static int PurgeExpired()
    {
        lock (syncRoot)
        {
            var archived = LoadUnsafe();
            var retained = RemoveExpired(archived, DateTime.Now);
            var removedCount = archived.Count - retained.Count;

            // The file is rewritten only when something was removed, and the returned count tells
            // the caller how many went.
            if (removedCount > 0)
            {
                SaveUnsafe(retained);
            }

            return removedCount;
        }
    }

    public static List<ArchivedSmsMessage> LoadRetained()
    {
        lock (syncRoot)
        {
            var archived = LoadUnsafe();
            var retained = RemoveExpired(archived, DateTime.Now);
            var changed = false;

            foreach (var message in retained)
            {
                var category = ClassifyMessage(message.Header, message.Body, out var creditAmount);
                // Supplier numbers may have changed since a message was archived. A newly added
                // number can turn an "Autre" entry into a credit, and a removed one can turn it
                // back.
                if (!string.Equals(message.Category, category, StringComparison.Ordinal) || message.CreditAmountDzd != creditAmount)
                {
                    message.Category = category;
                    message.CreditAmountDzd = creditAmount;
                    changed = true;
                }
            }

            if (retained.Count != archived.Count || changed)
            {
                SaveUnsafe(retained);
            }

            return retained.OrderByDescending(message => message.ArchivedAt).ToList();
        }
    }

    private static List<ArchivedSmsMessage> RemoveExpired(List<ArchivedSmsMessage> archived, DateTime now)
    {
        // The limit is one calendar month back: on 15 March, entries archived before 15 February
        // are dropped. The list comes back oldest first.
        var retentionLimit = now.AddMonths(-1);

        return archived
            .Where(message => message.ArchivedAt >= retentionLimit)
            .OrderBy(message => message.ArchivedAt)
            .ToList();
    }

    private static string ClassifyMessage(string header, string body, out decimal? creditAmount)
    {
        creditAmount = null;
        // Settings are reloaded on every call, so each message is checked against the supplier
        // numbers currently saved.
        var settings = UssdSettingsStore.Load();
        // Numbers left with fewer than 4 digits after their leading zeros are dropped are ignored,
        // so a very short entry cannot match nearly every sender.
        var supplierNumbers = new[]
            {
                settings.MobilisSupplierCredit?.SupplierNumber,
                settings.OoredooSupplierCredit?.SupplierNumber,
                settings.DjezzySupplierCredit?.SupplierNumber
            }
            .Where(number => !string.IsNullOrWhiteSpace(number))
            .Select(number => NormalizeNumber(number).TrimStart('0'))
            .Where(number => number.Length >= 4)
            .ToList();

        var sender = NormalizeNumber(header);
        var normalizedBody = (body ?? string.Empty).ToLowerInvariant();
        // Both sides are reduced to digits and the supplier's leading zeros dropped, so a sender
        // "+213 661..." still contains the digits of a supplier saved as "0661...".
        var hasSupplierNumber = supplierNumbers.Any(number => sender.Contains(number, StringComparison.Ordinal));
        var hasIncomingCreditWording = normalizedBody.Contains("crédit")
            || normalizedBody.Contains("credit")
            || normalizedBody.Contains("recharge")
            || normalizedBody.Contains("recharg")
            || normalizedBody.Contains("versement")
            || normalizedBody.Contains("aliment");

        // A credit needs an amount of at least 5000 in the body plus either a supplier sender or
        // credit wording. "Vous avez reçu 10 000 DA de crédit" from an unknown sender yields 10000
        // through the word "crédit", while "Solde 3 000 DA" stays "Autre".
        if (!TryExtractCreditAmount(body, out var amount) || amount < 5000 || (!hasSupplierNumber && !hasIncomingCreditWording))
        {
            return "Autre";
        }

        creditAmount = amount;
        return "Crédit reçu fournisseur";
    }

    private static bool TryExtractCreditAmount(string body, out decimal amount)
    {
        amount = 0;
        // An amount is either thousands grouped by spaces or dots, or four or more bare digits. It
        // may end in ",00" or ".00" and must be followed by DA, DZD, DINAR or DINARS in any case.
        // The lookbehind stops a match from starting inside a longer number. In "frais 1 500 DA,
        // reçu 12.000,00 DA", 1500 is skipped as under 5000 and "12.000" returns 12000.
        foreach (Match match in Regex.Matches(
            body ?? string.Empty,
            @"(?<!\d)(?<amount>\d{1,3}(?:[ .]\d{3})+|\d{4,})(?:[\.,]00)?\s*(?:DA|DZD|DINAR|DINARS)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            var normalizedAmount = NormalizeNumber(match.Groups["amount"].Value);
            if (decimal.TryParse(normalizedAmount, NumberStyles.Number, CultureInfo.InvariantCulture, out amount)
                && amount >= 5000)
            {
                return true;
            }
        }

        return false;
    }

    private static string NormalizeNumber(string value)
        => new((value ?? string.Empty).Where(char.IsDigit).ToArray());

    private static List<ArchivedSmsMessage> LoadUnsafe()
    {
        var path = GetArchivePath();

        if (!File.Exists(path))
        {
            return new List<ArchivedSmsMessage>();
        }

        try
        {
            var json = File.ReadAllText(path, System.Text.Encoding.UTF8);
            return JsonSerializer.Deserialize<List<ArchivedSmsMessage>>(json) ?? new List<ArchivedSmsMessage>();
        }
        catch
        {
            // Archive, PurgeExpired and LoadRetained all reach this before saving, so an
            // unreadable archive stops them with the file unchanged.
            throw new InvalidOperationException("The local SMS archive cannot be read. No SMS has been deleted from the SIM.");
        }
    }

    private static void SaveUnsafe(List<ArchivedSmsMessage> archived)
    {
        var path = GetArchivePath();
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            // The data folder may not exist yet when the archive is first saved.
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(archived, new JsonSerializerOptions { WriteIndented = true });
        var tempPath = path + ".tmp";
        File.WriteAllText(tempPath, json, System.Text.Encoding.UTF8);
        File.Move(tempPath, path, true);
    }
}
