/*
 * Each test builds its own ClassicWindow and passes an action that writes the settings it needs
 * before startup. It then checks one of three things: startup with a port that gives no modem
 * replies, exit with automatic backup turned on, or an error passed to Program's handler.
 */
namespace FlexyUSSDWindows.Tests;

using System.Diagnostics;
using System.Reflection;

/// <summary>
/// The classic window's start and end without a working modem: a listed port that cannot be
/// used, exit with its last backup, and error.log.
/// </summary>
public class ClassicLifeTests
{
    [Fact]
    public void TimersStartEvenWhenTheSimPortCannotBeRead()
    {
        // A listed port that is no modem: its inbox cannot be read at startup.
        const string port = "/dev/ttyUSB999";
        // Any link left from an earlier run is removed so ln can create it; a link to /dev/null
        // opens like a port but never answers as a modem.
        File.Delete(port);
        Process.Start("ln", $"-s /dev/null {port}")!.WaitForExit();
        try
        {
            using var window = new ClassicWindow(false, () => UssdSettingsStore.Save(new UssdSettings { MobilisPort = port, OoredooPort = string.Empty, DjezzyPort = string.Empty }));
            // Seen is joined into the failure message, so a failing run shows what the window
            // reported.
            Assert.True(window.TimersStarted, string.Join(" / ", window.Seen));
            // A balance that cannot be read from that port is shown as N/A.
            Assert.Equal("MOBILIS GTS: N/A", window.Ui(() => window.Get<Button>("mobilisSoldButton").Text));
        }
        finally
        {
            File.Delete(port);
        }
    }

    [Fact]
    public void ExitClosesTheWindowAfterALastBackup()
    {
        // A new folder for each run, so exactly one zip in it shows a single backup was made at
        // exit.
        string folder = Path.Combine(Path.GetTempPath(), "classic-jobs-tests", Guid.NewGuid().ToString("N"));
        using var window = new ClassicWindow(false, () => ApplicationBackupService.SaveSettings(new BackupSettings { AutoBackupEnabled = true, CustomFolder = folder }));
        window.Post(() => window.Get<ToolStripMenuItem>("exitToolStripMenuItem").PerformClick());
        // Exit is posted, and the test waits up to 20 seconds for the window to close.
        Assert.True(SpinWait.SpinUntil(() => window.Closed, 20000));
        Assert.Single(Directory.GetFiles(folder, "*.zip"));
    }

    [Fact]
    public void ErrorLogKeepsEveryUnexpectedError()
    {
        using var window = new ClassicWindow(false);
        // LogAndShow is private to Program, so it is reached through reflection.
        var logAndShow = typeof(MainForm).Assembly.GetType("FlexyUSSDWindows.Program")!.GetMethod("LogAndShow", BindingFlags.NonPublic | BindingFlags.Static)!;
        window.Answer("RECHARGE MOBILE - ThreadException", box => box.Close());
        window.Post(() => logAndShow.Invoke(null, new object[] { new IOException("Port occupé"), "ThreadException" }));
        window.Answered();

        string line = File.ReadAllLines(ApplicationDataPaths.GetFilePath("error.log")).Single();
        // The log line must be the bracketed timestamp, the source, then the exception's type and
        // message.
        Assert.Matches(@"^\[\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\] ThreadException: System.IO.IOException: Port occupé$", line);
        // What the window recorded includes the box's title followed by the exception's message.
        Assert.Contains("RECHARGE MOBILE - ThreadException: Port occupé", window.Seen);
    }
}
