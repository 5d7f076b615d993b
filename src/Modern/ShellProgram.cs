/*
 * Starts the desktop application or, when given a render option on the command line, saves its
 * screens and dialogs as PNG files instead. Main first loads the saved theme flag from ThemeStore
 * and applies it to ModernTheme, so the render modes and the normal window share one look. In
 * normal mode a named mutex allows only one instance; a second launch brings the first window
 * forward and exits. The running instance checks activation, calls
 * SharedPayers.Sync around the main form's lifetime, then tries an automatic backup. Failures go
 * through LogAndShow, which appends to error.log and shows a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FlexyUSSDWindows.Modern;

internal static class ShellProgram
{
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint window, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint window);

    [STAThread]
    private static void Main(string[] args)
    {
        // Both handlers go to LogAndShow. ExceptionObject may not be an Exception, and then the
        // cast gives null and the box falls back to the unknown-error text.
        AppDomain.CurrentDomain.UnhandledException += (_, exceptionEvent) => LogAndShow(exceptionEvent.ExceptionObject as Exception, "UnhandledException");
        Application.ThreadException += (_, exceptionEvent) => LogAndShow(exceptionEvent.Exception, "ThreadException");
        // CatchException sends UI-thread exceptions to the ThreadException handler instead of
        // ending the process. WinForms accepts this setting only before any window exists, so it
        // must stay ahead of the first form.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.EnableVisualStyles();
        // This must also run before the first form is created, or WinForms throws.
        Application.SetCompatibleTextRenderingDefault(false);

        // The theme is set before any form is built, so every control created later reads the
        // chosen palette. A missing or unreadable settings file gives the light theme.
        bool dark = ThemeStore.LoadDark();
        ModernTheme.SetDark(dark);
        try
        {
            // The render modes return before the mutex is taken, so screenshots can be made while
            // a normal instance is open. They also skip activation, payer sync and backup.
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

            using Mutex singleInstance = new(true, @"Local\RECHARGE-MOBILE-TALVORIO-instance", out bool created);
            // The name is scoped to the current Windows session. The using keeps the mutex held
            // until Main returns, so the lock covers the whole of Application.Run.
            if (!created)
            {
                BringExistingInstanceToFront();
                return;
            }
            // If activation is refused, the app exits before any payer data is touched.
            if (!ActivationService.EnsureActivated())
                return;
            // Sync is called both before the window opens and after it closes. The second call and
            // the backup run only when Application.Run returns normally, not when an exception
            // reaches the catch below.
            SharedPayers.Sync();
            Application.Run(new ShellForm());
            SharedPayers.Sync();
            TryCreateAutomaticBackup();
        }
        catch (Exception ex)
        {
            LogAndShow(ex, "Startup");
        }
    }

    /// <summary>
    /// Finds another process with the same name that has a main window, restores it if it is
    /// minimized, and brings it to the foreground. The message box appears only when no such window
    /// was found or enumerating processes threw.
    /// </summary>
    private static void BringExistingInstanceToFront()
    {
        try
        {
            using Process current = Process.GetCurrentProcess();
            foreach (Process other in Process.GetProcessesByName(current.ProcessName))
            {
                // Skips this process and any process that has no main window handle, such as one
                // still starting up.
                if (other.Id == current.Id || other.MainWindowHandle == IntPtr.Zero)
                    continue;
                if (IsIconic(other.MainWindowHandle))
                    ShowWindow(other.MainWindowHandle, 9);
                SetForegroundWindow(other.MainWindowHandle);
                return;
            }
        }
        catch
        {
            // Ignorer les erreurs liées aux processus et afficher le message standard.
        }
        AppMessage.Show("Recharge Mobile est déjà ouvert.", "Recharge Mobile", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Runs after the main window has closed. A failure is appended to error.log in the data
    /// directory and swallowed, so a failed backup never shows a dialog at exit.
    /// </summary>
    private static void TryCreateAutomaticBackup()
    {
        try
        {
            BackupSettings settings = ApplicationBackupService.LoadSettings();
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
                // Une sauvegarde automatique manquée ne doit jamais bloquer l'application.
            }
        }
    }

    /// <summary>
    /// Shows the real main form off-screen at near-zero opacity, switches to each named screen in
    /// turn, and saves a PNG of each one into directory, which is created if needed.
    /// </summary>
    private static void RenderScreens(string directory)
    {
        Directory.CreateDirectory(directory);
        using ShellForm form = new()
        {
            ShowInTaskbar = false,
            Opacity = .01,
            StartPosition = FormStartPosition.Manual,
            Location = new System.Drawing.Point(-4000, -4000)
        };
        form.Show();
        Application.DoEvents();
        // Each name is passed to ActivateScreen and is also used as the output file name.
        foreach (string name in new[] { "dashboard", "recharge", "clients", "reglements", "historique", "sauvegardes", "parametres" })
        {
            form.ActivateScreen(name);
            // About 1.4 s of message pumping per screen (12 × 120 ms) lets pending loading and
            // layout settle before the capture.
            for (int attempt = 0; attempt < 12; attempt++)
            {
                Application.DoEvents();
                Thread.Sleep(120);
            }
            form.Refresh();
            Application.DoEvents();
            using System.Drawing.Bitmap image = new(form.ClientSize.Width, form.ClientSize.Height);
            // Only the client area is captured, so the window frame is not in the image.
            Draw(form, image);
            string path = Path.Combine(directory, name + ".png");
            image.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            Console.WriteLine("rendu : " + path);
        }
        form.Close();
    }

    /// <summary>
    /// Builds each dialog with fixed sample data and passes it to Render, which writes one PNG per
    /// dialog into directory.
    /// </summary>
    private static void RenderOoredooWindows(string directory)
    {
        Directory.CreateDirectory(directory);
        // Five sample menu pages, each made of numbered lines joined by CRLF, passed to the menus
        // form as successive pages.
        string[] pages =
        {
            "1 - Gold 1000\r\n2 - Gold 1500\r\n3 - Gold 2000\r\n4 - Gold 2500\r\n0 - Plus",
            "5 - Dima 1200\r\n6 - Dima 1500\r\n7 - Dima 2000\r\n8 - Dima 2500\r\n0 - Plus",
            "9 - Classic 1000\r\n10 - Classic 2000\r\n11 - Maxy Hadra 1000\r\n0 - Plus",
            "12 - Ooredoo 500\r\n13 - 500 x6\r\n14 - 500 x9\r\n15 - 500 x12\r\n0 - Plus",
            "16 - Internet 1 Go\r\n17 - Internet 5 Go\r\n18 - Internet 10 Go"
        };
        Render(OoredooOffers.CreateMenusForm("COM12", "*585*0550000000*1975#", pages, null, null), Path.Combine(directory, "ooredoo-585.png"));
        Render(OoredooOffers.CreateActivForm(null), Path.Combine(directory, "ooredoo-activ.png"));
        // Two balance dialogs follow. The first gets a numeric balance and a callback that
        // completes at once with that same balance and an empty error. The second gets null for
        // both the balance and the callback.
        Render(new BalanceCheckDialog(
            "MOBILIS",
            ModernTheme.Mobilis,
            "Transfert MOBILIS",
            3000,
            2270,
            "COM5 · actualisé à 21:48",
            () => Task.FromResult<(decimal? Balance, string Error)>((2270m, string.Empty))),
            Path.Combine(directory, "solde-insuffisant.png"));
        Render(new BalanceCheckDialog(
            "DJEZZY",
            ModernTheme.Djezzy,
            "Transfert DJEZZY",
            1000,
            null,
            "téléphone Android",
            null),
            Path.Combine(directory, "solde-inconnu.png"));
        // The SMS text comes from PayerThanksSms.BuildMessage, so the image shows the real message
        // layout. The final callback completes immediately with null.
        Render(new PayerSmsFailureDialog(
            "KARIM BENALI",
            "0661000000",
            "MOBILIS",
            "COM7",
            PayerThanksSms.BuildMessage(
                "TalvoRio",
                "KARIM BENALI",
                2000m,
                new[]
                {
                    ("YACINE BENALI", 2000m)
                },
                new DateTime(2026, 11, 4, 10, 45, 0),
                0m,
                0m),
            "Le modem ne répond pas à la commande AT. Réponse : ",
            () => Task.FromResult<string?>(null)),
            Path.Combine(directory, "sms-payeur-echec.png"));
        Render(AppMessage.Create(
            "Enregistrer un règlement de 2 000,00 DA pour NADIR MANSOURI, réparti sur 1 client(s) ?\r\n\r\nTransmis aux autres applications — MES EXERCICES : 2 000,00 DA",
            "Règlement du payeur",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question),
            Path.Combine(directory, "message-question.png"));
        Render(AppMessage.Create(
            "Sélectionnez un règlement à supprimer.",
            "Supprimer",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning),
            Path.Combine(directory, "message-avertissement.png"));
        Render(AppMessage.Create(
            "Enregistrement impossible : le fichier des règlements est utilisé par une autre application.",
            "Paramètres USSD",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error),
            Path.Combine(directory, "message-erreur.png"));
        Render(new PayerSmsBroadcastDialog(new[] { "RACHID KHELIFI" }),
            Path.Combine(directory, "sms-payeurs.png"));
    }

    /// <summary>
    /// Takes ownership of form and disposes it. StartPosition must be Manual, otherwise the start
    /// position overrides Location and the window would not stay off-screen. The form gets about
    /// 800 ms of pumping (10 × 80 ms) before its client area is drawn to path.
    /// </summary>
    private static void Render(Form form, string path)
    {
        using (form)
        {
            form.ShowInTaskbar = false;
            form.Opacity = 0.01;
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new System.Drawing.Point(-4000, -4000);
            form.Show();
            for (int attempt = 0; attempt < 10; attempt++)
            {
                Application.DoEvents();
                Thread.Sleep(80);
            }
            form.Refresh();
            Application.DoEvents();
            using System.Drawing.Bitmap image = new(form.ClientSize.Width, form.ClientSize.Height);
            Draw(form, image);
            image.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            form.Close();
        }
        // This is printed after disposal, so the line appears only when the PNG was saved without
        // throwing.
        Console.WriteLine("rendu : " + path);
    }

    /// <summary>
    /// Mono's DrawToBitmap paints a control without its children, so each child is painted in turn
    /// at its place, clipped to its parent, the back of the z-order first. Mono keeps the inner
    /// parts of a control (list rows and headers, scroll bars) out of Controls; its internal
    /// GetAllControls lists them too.
    /// </summary>
    private static void Draw(Control form, Bitmap image)
    {
        var getAllControls = typeof(Control.ControlCollection).GetMethod("GetAllControls", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        using var graphics = Graphics.FromImage(image);
        void Paint(Control control, Point at)
        {
            using (var own = new Bitmap(Math.Max(1, control.Width), Math.Max(1, control.Height)))
            {
                control.DrawToBitmap(own, new Rectangle(0, 0, own.Width, own.Height));
                graphics.DrawImage(own, at);
            }
            var state = graphics.Save();
            graphics.IntersectClip(new Rectangle(form.PointToClient(control.PointToScreen(Point.Empty)), control.ClientSize));
            var children = getAllControls?.Invoke(control.Controls, null) as Control[] ?? control.Controls.Cast<Control>().ToArray();
            foreach (var child in children.Reverse().Where(child => child.Visible))
                Paint(child, form.PointToClient(control.PointToScreen(child.Location)));
            graphics.Restore(state);
        }
        Paint(form, Point.Empty);
    }

    /// <summary>
    /// ex may be null when the unhandled object was not an Exception. The log line then has an
    /// empty exception part and the box shows the unknown-error text. The log write is tried first
    /// and any failure is ignored, so the message box is always shown.
    /// </summary>
    private static void LogAndShow(Exception? ex, string source)
    {
        string message = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {source}: {ex}";
        try
        {
            File.AppendAllText(ApplicationDataPaths.GetFilePath("error.log"), message + Environment.NewLine);
        }
        catch
        {
            // Journal optionnel : ne doit pas masquer l'erreur initiale.
        }
        MessageBox.Show(ex?.Message ?? "Erreur inconnue", "RECHARGE MOBILE (test) - " + source, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}

/// <summary>
/// Keeps the dark-theme flag as a one-property JSON object in the application data folder. Every
/// read or write failure is swallowed.
/// </summary>
internal static class ThemeStore
{
    private const string FileName = "modern-ui-theme-talvorio.json";

    private sealed class ThemeSettings
    {
        public bool Dark { get; set; }
    }

    private static string GetPath() => ApplicationDataPaths.GetFilePath(FileName);

    public static bool LoadDark()
    {
        try
        {
            string path = GetPath();
            if (!File.Exists(path))
                return false;
            // Only an explicit true counts. A JSON null, a missing Dark property or a parse error
            // all give the light theme.
            return JsonSerializer.Deserialize<ThemeSettings>(File.ReadAllText(path, System.Text.Encoding.UTF8))?.Dark == true;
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
            string path = GetPath();
            // Each save rewrites the whole file with just the Dark property.
            string json = JsonSerializer.Serialize(new ThemeSettings { Dark = dark }, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json, System.Text.Encoding.UTF8);
        }
        catch
        {
            // Thème optionnel : la fenêtre reste utilisable si la sauvegarde échoue.
        }
    }
}
