namespace FlexyUSSDWindows;

/// <summary>
/// The one data folder of both programs: "RECHARGE MOBILE" under the local application data
/// folder (LocalApplicationData\FlexyUSSDWindows is the older location, see SmsArchiveStore).
/// </summary>
public static class ApplicationDataPaths
{
    private const string FolderName = "RECHARGE MOBILE";

    /// <summary>Creates the folder when it is missing, so callers can write into it at once.</summary>
    public static string GetDataDirectory()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FolderName);
        Directory.CreateDirectory(directory);
        return directory;
    }

    public static string GetFilePath(string fileName) => Path.Combine(GetDataDirectory(), fileName);
}
