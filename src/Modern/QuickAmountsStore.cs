/*
 * Keeps the user's quick amounts in a JSON file in the application data folder. Load reads and
 * normalizes the stored list, and Save writes a normalized copy. TryParse turns typed text into a
 * list that Format joins back with commas. Normalize is the shared rule: the values are positive,
 * distinct, ascending and at most MaxCount.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace FlexyUSSDWindows.Modern;

internal static class QuickAmountsStore
{
    private const string FileName = "quick-amounts-talvorio.json";
    public const int MaxCount = 8;
    public static readonly IReadOnlyList<int> Defaults = new[] { 500, 650, 1000, 1200, 1500, 2000 };

    private static string GetPath() => ApplicationDataPaths.GetFilePath(FileName);

    public static IReadOnlyList<int> Load()
    {
        try
        {
            var path = GetPath();
            if (File.Exists(path))
            {
                var stored = JsonSerializer.Deserialize<QuickAmounts>(File.ReadAllText(path, Encoding.UTF8))?.Amounts ?? [];
                var normalized = Normalize(stored);
                if (normalized.Count > 0) return normalized;
            }
        }
        catch { /* fall back to defaults below */ }
        // Reached when the file is missing, when it holds no positive amounts, or when reading or
        // parsing throws.
        return Defaults;
    }

    public static void Save(IEnumerable<int> amounts)
    {
        // Write errors are not caught here and reach the caller.
        var json = JsonSerializer.Serialize(new QuickAmounts { Amounts = Normalize(amounts) }, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(GetPath(), json, Encoding.UTF8);
    }

    public static bool TryParse(string? text, out List<int> amounts, out string? error)
    {
        amounts = [];
        error = null;
        var tokens = (text ?? string.Empty).Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        foreach (var token in tokens)
        {
            // Each token must be a whole number from 1 to 1,000,000, and the first bad token stops
            // parsing.
            if (!int.TryParse(token.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) || value <= 0 || value > 1_000_000)
            {
                error = $"« {token} » n'est pas un montant valide (nombre entier de DA).";
                return false;
            }
            amounts.Add(value);
        }
        amounts = Normalize(amounts);
        if (amounts.Count == 0) { error = "Saisissez au moins un montant."; return false; }
        // Rejects only when more than MaxCount tokens still leave MaxCount distinct values, so ten
        // tokens with three duplicates give seven values and pass.
        if (tokens.Length > MaxCount && amounts.Count >= MaxCount) { error = $"{MaxCount} montants au maximum."; return false; }
        return true;
    }

    public static string Format(IEnumerable<int> amounts) => string.Join(", ", amounts);

    /// <summary>
    /// For example, 1500, 500, 500, 0 becomes 500, 1500.
    /// </summary>
    private static List<int> Normalize(IEnumerable<int> amounts) => amounts.Where(value => value > 0).Distinct().OrderBy(value => value).Take(MaxCount).ToList();

    private sealed class QuickAmounts
    {
        public List<int> Amounts { get; set; } = [];
    }
}
