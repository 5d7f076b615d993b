namespace FlexyUSSDWindows;

using System.Text.Json.Serialization;

/// <summary>
/// One client of the phonebook. PhoneNumber is the main number; PhoneNumbers may hold it again as
/// its first item (PhonebookStore.Load folds it in), so readers go through Numbers, which drops
/// blanks and duplicates.
/// </summary>
public class PhonebookEntry
{
    public string Name { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public List<string>? PhoneNumbers { get; set; } = new();
    public string Payer { get; set; } = string.Empty;
    public bool IsPayer { get; set; }
    /// <summary>Null until the user has been asked whether the recharge fee applies.</summary>
    public bool? RechargeFeeExempt { get; set; }
    public string? LastSentAmount { get; set; }
    public DateTime? LastSentDateTime { get; set; }
    public decimal TotalSentAmount { get; set; }

    /// <summary>
    /// Not written to the file. Setting it makes the first number the main one and stores every
    /// number in PhoneNumbers, the layout PhonebookStore.Load produces.
    /// </summary>
    [JsonIgnore]
    public List<string> Numbers
    {
        get => new[] { PhoneNumber }.Concat(PhoneNumbers ?? new List<string>())
            .Where(number => !string.IsNullOrWhiteSpace(number))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        set
        {
            PhoneNumber = value.FirstOrDefault() ?? string.Empty;
            PhoneNumbers = value.ToList();
        }
    }
}

public static class PhonebookEntryComparer
{
    /// <summary>Name order, ignoring case; a missing name sorts first.</summary>
    public static IComparer<PhonebookEntry> ByName { get; } = Comparer<PhonebookEntry>.Create(
        (first, second) => StringComparer.CurrentCultureIgnoreCase.Compare(first?.Name ?? string.Empty, second?.Name ?? string.Empty));
}
