/*
 * Stores the client phonebook as one indented JSON list in the application data folder. After each
 * save, it writes a timestamped copy into the user's Dropbox folder when one can be found. Load
 * folds an older single-number field into each entry's number list, and Save sorts entries by name
 * before writing. ValidateEntry checks an edited client against the rest of the phonebook,
 * comparing numbers in a digit-only form. Backups are best effort: a missing Dropbox folder or any
 * backup error leaves the main save as it was written.
 */
namespace FlexyUSSDWindows;

using System.Text;
using System.Text.Json;

public static class PhonebookStore
{
    private const string PhonebookFileName = "phonebook.json";
    /// <summary>
    /// Each backup pass keeps the 30 backup files with the latest write time and deletes the rest.
    /// </summary>
    private const int MaxDropboxBackups = 30;

    public static string GetPhonebookPath()
    {
        return ApplicationDataPaths.GetFilePath(PhonebookFileName);
    }

    /// <summary>
    /// Returns an empty list when the file is missing. A file that cannot be read or parsed throws,
    /// so no caller goes on to save an empty phonebook over it.
    /// </summary>
    public static List<PhonebookEntry> Load()
    {
        var path = GetPhonebookPath();

        if (!File.Exists(path))
        {
            return new List<PhonebookEntry>();
        }

        try
        {
            var json = File.ReadAllText(path, Encoding.UTF8);
            var entries = JsonSerializer.Deserialize<List<PhonebookEntry>>(json) ?? new List<PhonebookEntry>();

            foreach (var entry in entries)
            {
                // Entries stored without the list deserialize with it null. Replacing it with an
                // empty list lets later code add numbers without a null check.
                entry.PhoneNumbers ??= new List<string>();

                // The single PhoneNumber value goes to the front of the list unless the list
                // already holds it, ignoring case. Loading the same file twice therefore never
                // duplicates a number.
                if (!string.IsNullOrWhiteSpace(entry.PhoneNumber)
                    && !entry.PhoneNumbers.Contains(entry.PhoneNumber, StringComparer.OrdinalIgnoreCase))
                {
                    entry.PhoneNumbers.Insert(0, entry.PhoneNumber);
                }
            }

            return entries;
        }
        catch
        {
            throw new InvalidOperationException("The phonebook cannot be read: " + path);
        }
    }

    public static void Save(IEnumerable<PhonebookEntry> entries)
    {
        var path = GetPhonebookPath();
        // Entries are written in PhonebookEntryComparer.ByName order whatever order the caller
        // passes, so the file and its backups stay sorted.
        var json = JsonSerializer.Serialize(
            entries.OrderBy(entry => entry, PhonebookEntryComparer.ByName)
                .ToList(),
            new JsonSerializerOptions { WriteIndented = true });

        File.WriteAllText(path, json, Encoding.UTF8);
        // The backup gets exactly the JSON just written. It runs only after the main write
        // succeeds, because an exception from WriteAllText skips it.
        SaveDropboxBackup(json);
    }

    /// <summary>
    /// Checks a client about to be saved from the client editor; returns null when it may be saved,
    /// else the message to show. A number is valid with at least 6 digits and nothing but digits,
    /// spaces, dots, dashes and a leading plus. otherEntries must not hold the edited entry itself.
    /// </summary>
    public static string? ValidateEntry(string name, List<string> numbers, bool isEditing, List<PhonebookEntry> otherEntries)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "Saisissez le nom du client.";
        }

        var given = numbers.Where(number => !string.IsNullOrWhiteSpace(number)).ToList();
        if (given.Count == 0)
        {
            return "Saisissez au moins un numéro de téléphone.";
        }

        foreach (var number in given)
        {
            var trimmed = number.Trim();
            // Leading plus signs are stripped before the character check. "+213 661-23.45.67"
            // passes, "0661a" fails on the letter, and "12 34" fails with only 4 digits.
            if (trimmed.TrimStart('+').Any(c => !char.IsDigit(c) && c != ' ' && c != '.' && c != '-') || trimmed.Count(char.IsDigit) < 6)
            {
                return $"Numéro invalide : {trimmed}";
            }

            // Numbers are compared in their digit-only local form. For example, "0661 23 45 67"
            // collides with "+213661234567" stored on another client.
            var owner = otherEntries.FirstOrDefault(entry => entry.Numbers.Any(other => ComparableNumber(other) == ComparableNumber(trimmed)));
            if (owner != null)
            {
                return $"Le numéro {trimmed} est déjà enregistré pour le client {owner.Name}.";
            }
        }

        if (otherEntries.Any(entry => string.Equals((entry.Name ?? string.Empty).Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            return isEditing ? "Ce nom est déjà utilisé par un autre client." : "Ce client existe déjà dans le carnet.";
        }

        return null;
    }

    /// <summary>Digits only, with the +213 form turned into the local one (0…).</summary>
    private static string ComparableNumber(string number)
    {
        var digits = new string(number.Where(char.IsDigit).ToArray());
        // Example: "+213 661 23 45 67" gives the digits "213661234567", which are 12 long and
        // start with 213, so it becomes "0661234567". Digits of any other length come back
        // unchanged.
        return digits.Length == 12 && digits.StartsWith("213", StringComparison.Ordinal) ? "0" + digits.Substring(3) : digits;
    }

    private static void SaveDropboxBackup(string json)
    {
        // Every backup error is swallowed, including a failed delete of an old copy. This way a
        // phonebook save never fails because of the backup folder.
        try
        {
            var dropboxPath = GetDropboxPath();
            if (string.IsNullOrWhiteSpace(dropboxPath))
            {
                return;
            }

            var backupDirectory = Path.Combine(dropboxPath, "FlexyUSSDWindows", "phonebook-backups");
            Directory.CreateDirectory(backupDirectory);

            // Seven fractional-second digits keep backup names distinct for saves made within the
            // same second.
            var backupFileName = $"phonebook-{DateTime.Now:yyyyMMdd-HHmmss-fffffff}.json";
            File.WriteAllText(Path.Combine(backupDirectory, backupFileName), json, Encoding.UTF8);

            foreach (var oldBackup in Directory.EnumerateFiles(backupDirectory, "phonebook-*.json")
                         .Select(path => new FileInfo(path))
                         .OrderByDescending(file => file.LastWriteTimeUtc)
                         .Skip(MaxDropboxBackups)
                         .ToList())
            {
                oldBackup.Delete();
            }
        }
        catch
        {
        }
    }

    internal static string? GetDropboxPath()
    {
        // The Roaming info.json is tried before the Local one, and the first that names an
        // existing folder wins. The Dropbox folder under the user profile is used only when
        // neither does; otherwise null turns backups off.
        var infoPaths = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dropbox", "info.json"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dropbox", "info.json")
        };

        foreach (var infoPath in infoPaths)
        {
            var dropboxPath = GetDropboxPathFromInfoFile(infoPath);
            if (!string.IsNullOrWhiteSpace(dropboxPath))
            {
                return dropboxPath;
            }
        }

        var fallbackPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Dropbox");
        return Directory.Exists(fallbackPath) ? fallbackPath : null;
    }

    private static string? GetDropboxPathFromInfoFile(string infoFile)
    {
        if (!File.Exists(infoFile))
        {
            return null;
        }

        try
        {
            using var json = JsonDocument.Parse(File.ReadAllText(infoFile, Encoding.UTF8));
            // Each top-level property is read as an account, and the first "path" that names an
            // existing directory is returned. Malformed JSON, or a value that is not an object,
            // falls into the empty catch and yields null.
            foreach (var account in json.RootElement.EnumerateObject())
            {
                if (account.Value.TryGetProperty("path", out var pathElement))
                {
                    var path = pathElement.GetString();
                    if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                    {
                        return path;
                    }
                }
            }
        }
        catch
        {
        }

        return null;
    }
}
