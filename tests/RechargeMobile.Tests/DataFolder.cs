namespace FlexyUSSDWindows.Tests;

/// <summary>
/// Points the program's data folder at a new empty temporary folder. Under Mono the local and
/// roaming application data folders come from XDG_DATA_HOME and XDG_CONFIG_HOME, read on every
/// call, so no program setting is needed.
/// </summary>
internal static class DataFolder
{
    public static string Fresh()
    {
        var root = Path.Combine(Path.GetTempPath(), "recharge-mobile-tests", Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        return ApplicationDataPaths.GetDataDirectory();
    }
}
