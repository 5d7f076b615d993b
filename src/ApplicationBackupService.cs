namespace FlexyUSSDWindows;

using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Where backups go: the Dropbox folder when UseDropbox is set and Dropbox is found, else
/// CustomFolder when set, else the "backups" folder of the data directory.
/// </summary>
public class BackupSettings
{
    public bool UseDropbox { get; set; }
    public bool AutoBackupEnabled { get; set; }
    public string? CustomFolder { get; set; }

    /// <summary>The Dropbox backup folder, or "" when no Dropbox folder is found.</summary>
    [JsonIgnore]
    public string DropboxFolder => PhonebookStore.GetDropboxPath() is { } dropbox ? Path.Combine(dropbox, "RECHARGE MOBILE", "backups") : string.Empty;
}

/// <summary>
/// A backup is a ZIP of every file of the data directory plus backup-info.json, which names the
/// application, workstation and time that made it; RestoreBackup writes the files back over the
/// current ones and refuses a ZIP without that entry.
/// </summary>
public static class ApplicationBackupService
{
    private const string SettingsFileName = "backup-settings.json";
    private const string InfoEntryName = "backup-info.json";
    private const string ApplicationName = "RECHARGE MOBILE";

    private sealed class BackupInfo
    {
        public string App { get; set; } = string.Empty;
        public string Workstation { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>Default settings when the file is missing or unreadable.</summary>
    public static BackupSettings LoadSettings()
    {
        try
        {
            var path = ApplicationDataPaths.GetFilePath(SettingsFileName);
            return File.Exists(path) ? JsonSerializer.Deserialize<BackupSettings>(File.ReadAllText(path, Encoding.UTF8)) ?? new BackupSettings() : new BackupSettings();
        }
        catch
        {
            return new BackupSettings();
        }
    }

    public static void SaveSettings(BackupSettings settings)
    {
        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(ApplicationDataPaths.GetFilePath(SettingsFileName), json, Encoding.UTF8);
    }

    /// <summary>The folder is not created here.</summary>
    public static string GetBackupDirectory(BackupSettings settings)
    {
        if (settings.UseDropbox && settings.DropboxFolder is { Length: > 0 } dropbox) return dropbox;
        if (!string.IsNullOrWhiteSpace(settings.CustomFolder)) return settings.CustomFolder!.Trim();
        return Path.Combine(ApplicationDataPaths.GetDataDirectory(), "backups");
    }

    public static string ResolveDestinationFolder(BackupSettings settings) => GetBackupDirectory(settings);

    /// <summary>Returns the path of the new ZIP, e.g. …\recharge-mobile-20250301-181500.zip.</summary>
    public static string CreateBackup(BackupSettings settings)
    {
        var folder = GetBackupDirectory(settings);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"recharge-mobile-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
        {
            foreach (var file in Directory.GetFiles(ApplicationDataPaths.GetDataDirectory()))
            {
                zip.CreateEntryFromFile(file, Path.GetFileName(file));
            }

            var info = new BackupInfo { App = ApplicationName, Workstation = Environment.MachineName, CreatedAt = DateTime.Now };
            using var writer = new StreamWriter(zip.CreateEntry(InfoEntryName).Open(), Encoding.UTF8);
            writer.Write(JsonSerializer.Serialize(info));
        }

        return path;
    }

    /// <summary>Returns "application (poste …, sauvegarde du …)" read from the backup.</summary>
    public static string RestoreBackup(string backupFile)
    {
        using var zip = ZipFile.OpenRead(backupFile);
        var infoEntry = zip.GetEntry(InfoEntryName) ?? throw new InvalidDataException("Ce fichier n'est pas une sauvegarde de " + ApplicationName + ".");
        BackupInfo info;
        using (var reader = new StreamReader(infoEntry.Open(), Encoding.UTF8))
        {
            info = JsonSerializer.Deserialize<BackupInfo>(reader.ReadToEnd()) ?? new BackupInfo();
        }

        var folder = ApplicationDataPaths.GetDataDirectory();
        // Only plain file names are written, and only into the data directory.
        foreach (var entry in zip.Entries.Where(entry => entry.FullName == entry.Name && entry.Name.Length > 0 && entry.Name != InfoEntryName))
        {
            entry.ExtractToFile(Path.Combine(folder, entry.Name), true);
        }

        return $"{info.App} (poste {info.Workstation}, sauvegarde du {info.CreatedAt:dd/MM/yyyy HH:mm})";
    }
}
