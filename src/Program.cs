/*
 * Starts the application. It routes unhandled exceptions from any thread and from the UI thread to
 * one logger. It sets up WinForms rendering and shows MainForm only if the activation check
 * passes.
 */
namespace FlexyUSSDWindows;

static class Program
{
    [STAThread]
    static void Main()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) => LogAndShow(e.ExceptionObject as Exception, "UnhandledException");
        System.Windows.Forms.Application.ThreadException += (_, e) => LogAndShow(e.Exception, "ThreadException");
        // CatchException sends UI-thread exceptions to the ThreadException handler instead of
        // letting them end the process.
        System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            if (!ActivationService.EnsureActivated())
            {
                return;
            }

            System.Windows.Forms.Application.Run(new MainForm());
        }
        catch (Exception ex)
        {
            LogAndShow(ex, "Startup");
        }
    }

    /// <summary>
    /// Appends a timestamped line with the full exception text to error.log, ignoring any write
    /// failure so the message box still appears. A null exception is shown as "Unknown error".
    /// </summary>
    private static void LogAndShow(Exception? ex, string source)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {source}: {ex}";
        try { File.AppendAllText(ApplicationDataPaths.GetFilePath("error.log"), line + Environment.NewLine); }
        catch { }
        System.Windows.Forms.MessageBox.Show(ex?.Message ?? "Unknown error", "RECHARGE MOBILE - " + source, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
    }
}
