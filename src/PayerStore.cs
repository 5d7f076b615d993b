namespace FlexyUSSDWindows;

using System.Text;
using System.Text.Json;

/// <summary>
/// A payer settles the recharges of the clients attached to it; clients name it in
/// PhonebookEntry.Payer.
/// </summary>
public class PayerEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}

public static class PayerStore
{
    private const string PayersFileName = "payers.json";

    /// <summary>
    /// Returns an empty list both when the file is missing and when it cannot be read or parsed.
    /// </summary>
    public static List<PayerEntry> Load()
    {
        var path = ApplicationDataPaths.GetFilePath(PayersFileName);
        if (!File.Exists(path))
        {
            return new List<PayerEntry>();
        }

        try
        {
            return JsonSerializer.Deserialize<List<PayerEntry>>(File.ReadAllText(path, Encoding.UTF8)) ?? new List<PayerEntry>();
        }
        catch
        {
            return new List<PayerEntry>();
        }
    }

    public static void Save(IEnumerable<PayerEntry> payers)
    {
        var json = JsonSerializer.Serialize(payers.ToList(), new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(ApplicationDataPaths.GetFilePath(PayersFileName), json, Encoding.UTF8);
    }

    /// <summary>
    /// Moves the clients of a renamed payer to its new name (ignoring case); the caller saves the
    /// phonebook.
    /// </summary>
    public static void RenameAttachedPayerName(List<PhonebookEntry> entries, string oldName, string newName)
    {
        foreach (var entry in entries.Where(entry => string.Equals(entry.Payer, oldName, StringComparison.OrdinalIgnoreCase)))
        {
            entry.Payer = newName;
        }
    }
}
