/*
 * Starts the desktop application and sets up everything around its main window. Global exception
 * handlers write a timestamped line to error.log and show an error box. The saved light or dark
 * preference is read and applied before any form is created. With a render switch and an output
 * directory, the program draws fixed screens to PNG files and exits. Otherwise it checks
 * activation, runs SharedPayers.Sync before and after the main window's message loop, and then
 * tries an automatic backup.
 */
using FlexyUSSDWindows.Modern;
namespace FlexyUSSDWindows.Modern;

internal static class ShellProgram
{
    [STAThread]
    private static void Main(string[] args)
    {
        // ExceptionObject is not guaranteed to be an Exception, so the cast can pass null;
        // LogAndShow turns null into a generic message.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => LogAndShow(e.ExceptionObject as Exception, "UnhandledException");
        Application.ThreadException += (_, e) => LogAndShow(e.Exception, "ThreadException");
        // CatchException sends UI-thread exceptions to the ThreadException handler above instead
        // of ending the process; WinForms requires this call before any control is created.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        bool darkTheme = ThemeStore.LoadDark();
        ModernTheme.SetDark(darkTheme);
        TryApplySystemColorMode(darkTheme);

        try
        {
            // Both render modes need the switch plus a directory, e.g. "--render-screens out"
            // writes out/dashboard.png and six more files; they run before the activation check.
            if (args.Length >= 2 && args[0] == "--render-screens")
            {
                RenderScreens(args[1]);
                return;
            }

            if (args.Length >= 2 && args[0] == "--render-ooredoo")
            {
                RenderOoredooWindows(args[1]);
                return;
            }

            // If activation is refused, the program exits without opening the shell, syncing
            // payers or making a backup.
            if (!ActivationService.EnsureActivated())
            {
                return;
            }
            SharedPayers.Sync();
            // Application.Run blocks until the shell closes, so the second Sync and the backup run
            // only after a normal close; an exception skips both and goes to the catch below.
            Application.Run(new ShellForm());
            SharedPayers.Sync();
            TryCreateAutomaticBackup();
        }
        catch (Exception ex)
        {
            LogAndShow(ex, "Startup");
        }
    }

    private static void TryCreateAutomaticBackup()
    {
        // Any backup error is only logged, and a failed log write is ignored as well.
        try
        {
            var settings = ApplicationBackupService.LoadSettings();
            if (settings.AutoBackupEnabled)
                ApplicationBackupService.CreateBackup(settings);
        }
        catch (Exception ex)
        {
            try
            {
                File.AppendAllText(Path.Combine(ApplicationDataPaths.GetDataDirectory(), "error.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} Automatic backup failed: {ex}{Environment.NewLine}");
            }
            catch
            {
                // Backup failure must not prevent application startup.
            }
        }
    }

    private static void TryApplySystemColorMode(bool dark)
    {
        try
        {
            Application.SetColorMode(dark ? SystemColorMode.Dark : SystemColorMode.Classic);
        }
        catch
        {
            // Each panel already receives the application theme. Runtime version
            // differences in WinForms dark mode must not prevent startup.
        }
    }

    /// <summary>
    /// The shell is shown nearly transparent and far off-screen so it lays out and paints without
    /// being seen. Each screen gets twelve message pumps of 120 ms, about 1.4 s, to settle before
    /// capture.
    /// </summary>
    private static void RenderScreens(string directory)
    {
        Directory.CreateDirectory(directory);
        using var form = new ShellForm();
        form.ShowInTaskbar = false;
        form.Opacity = 0.01;
        form.Location = new Point(-4000, -4000);
        form.Show();
        Application.DoEvents();

        foreach (var key in new[] { "dashboard", "recharge", "clients", "reglements", "historique", "sauvegardes", "parametres" })
        {
            form.ActivateScreen(key);
            for (int i = 0; i < 12; i++) { Application.DoEvents(); Thread.Sleep(120); }
            form.Refresh();
            Application.DoEvents();
            // The bitmap matches the client area, so the window frame is not captured.
            using var bitmap = new Bitmap(form.ClientSize.Width, form.ClientSize.Height);
            form.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
            string path = Path.Combine(directory, key + ".png");
            bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            Console.WriteLine("rendu : " + path);
        }
        form.Close();
    }

    /// <summary>
    /// Builds fixed sample inputs for the offer-menu forms and two balance dialogs, then captures
    /// each one to a named PNG through Render.
    /// </summary>
    private static void RenderOoredooWindows(string directory)
    {
        Directory.CreateDirectory(directory);
        string[] menus =
        [
            "1 - Gold 1000\r\n2 - Gold 1500\r\n3 - Gold 2000\r\n4 - Gold 2500\r\n0 - Plus",
            "5 - Dima 1200\r\n6 - Dima 1500\r\n7 - Dima 2000\r\n8 - Dima 2500\r\n0 - Plus",
            "9 - Classic 1000\r\n10 - Classic 2000\r\n11 - Maxy Hadra 1000\r\n0 - Plus",
            "12 - Ooredoo 500\r\n13 - 500 x6\r\n14 - 500 x9\r\n15 - 500 x12\r\n0 - Plus",
            "16 - Internet 1 Go\r\n17 - Internet 5 Go\r\n18 - Internet 10 Go"
        ];
        Render(OoredooOffers.CreateMenusForm("COM12", "*585*0550000000*1975#", menus, null, null), Path.Combine(directory, "ooredoo-585.png"));
        Render(OoredooOffers.CreateActivForm(null), Path.Combine(directory, "ooredoo-activ.png"));
        // One dialog gets a known balance and a refresh delegate that returns that same value; the
        // other gets a null balance and no delegate, so both display states are drawn.
        Render(new BalanceCheckDialog("MOBILIS", ModernTheme.Mobilis, "Transfert MOBILIS", 3000m, 2270m, "COM5 · actualisé à 21:48", () => Task.FromResult(((decimal?)2270m, string.Empty))), Path.Combine(directory, "solde-insuffisant.png"));
        Render(new BalanceCheckDialog("DJEZZY", ModernTheme.Djezzy, "Transfert DJEZZY", 1000m, null, "téléphone Android", null), Path.Combine(directory, "solde-inconnu.png"));
    }

    /// <summary>
    /// Render takes ownership of the form and disposes it. Manual start position is needed, or
    /// WinForms would override the off-screen Location.
    /// </summary>
    private static void Render(Form form, string path)
    {
        using (form)
        {
            form.ShowInTaskbar = false;
            form.Opacity = 0.01;
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(-4000, -4000);
            form.Show();
            for (int i = 0; i < 10; i++)
            {
                Application.DoEvents();
                Thread.Sleep(80);
            }
            form.Refresh();
            Application.DoEvents();
            using var bitmap = new Bitmap(form.ClientSize.Width, form.ClientSize.Height);
            form.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
            bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            form.Close();
        }

        Console.WriteLine("rendu : " + path);
    }

    /// <summary>
    /// The log write comes first and its failure is swallowed, so the message box still appears; a
    /// null exception logs an empty text and shows "Erreur inconnue".
    /// </summary>
    private static void LogAndShow(Exception? ex, string source)
    {
        string details = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {source}: {ex}";
        try
        {
            File.AppendAllText(ApplicationDataPaths.GetFilePath("error.log"), details + Environment.NewLine);
        }
        catch
        {
            // Logging must not hide the startup problem.
        }

        MessageBox.Show(ex?.Message ?? "Erreur inconnue", "RECHARGE MOBILE (test) - " + source, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}

internal static class ThemeStore
{
    private const string FileName = "modern-ui-theme-talvorio.json";

    private static string GetPath()
    {
        return ApplicationDataPaths.GetFilePath(FileName);
    }

    /// <summary>
    /// A missing file, unreadable JSON, a null result or any I/O error all give false, the light
    /// theme.
    /// </summary>
    public static bool LoadDark()
    {
        try
        {
            string path = GetPath();
            if (!File.Exists(path))
                return false;
            string json = File.ReadAllText(path, System.Text.Encoding.UTF8);
            var settings = System.Text.Json.JsonSerializer.Deserialize<ThemeSettings>(json);
            // Deserialize returns null for the JSON literal null, which the null-conditional turns
            // into false.
            return settings?.Dark == true;
        }
        catch
        {
            return false;
        }
    }

    public static void SaveDark(bool dark)
    {
        try
        {
            // The whole file is overwritten with indented JSON, e.g. {"Dark": true}, in the same
            // UTF-8 encoding that LoadDark reads.
            string json = System.Text.Json.JsonSerializer.Serialize(new ThemeSettings { Dark = dark }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(GetPath(), json, System.Text.Encoding.UTF8);
        }
        catch
        {
            // The theme is a convenience setting. Never interrupt the interface
            // for an I/O problem while saving it.
        }
    }

    /// <summary>
    /// The property name Dark is used as the JSON key, so renaming it would make existing files
    /// load as the light theme.
    /// </summary>
    private sealed class ThemeSettings
    {
        public bool Dark { get; set; }
    }
}
