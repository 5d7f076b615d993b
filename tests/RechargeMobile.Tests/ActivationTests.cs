/*
 * Runs the licence check against a Python licence server started on the address given in this
 * process's config file. It checks three things: EnsureActivated returns false on a refusal, the
 * message box it shows names the refusal and this machine, and the server logs a REFUSE line for
 * this machine.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace FlexyUSSDWindows.Tests;

public class ActivationTests
{
    [Fact]
    public void LicenceServerRefusalIsShownAndStopsTheProgram()
    {
        // The stand-in listens where this process's .config (the program's App.config) points.
        using var server = Process.Start(new ProcessStartInfo("python3", $"\"{StandInScript()}\" \"{AppDomain.CurrentDomain.SetupInformation.ConfigurationFile}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
        try
        {
            // Reading the first output line blocks until the server reports it is listening, so
            // the check below never runs before the server is ready.
            Assert.Contains("écoute", server.StandardOutput.ReadLine());
            string? shown = null;
            // The message box is read (Mono keeps its text in msgbox_text) and closed from a timer
            // that its own modal loop runs.
            using var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (_, _) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().ToList())
                {
                    shown = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box) as string ?? box.Text;
                    box.Close();
                }
            };
            timer.Start();

            // EnsureActivated shows its message box modally, so it returns only after the timer
            // has read the box and closed it; by then shown holds its text.
            Assert.False(ActivationService.EnsureActivated());
            Assert.Contains("refusé", shown);
            Assert.Contains(Environment.MachineName, shown);
        }
        finally
        {
            if (!server.HasExited) server.Kill();
        }

        // ReadToEnd finishes once the killed server's output is closed, so it holds every line the
        // server printed, including the refusal it logged.
        Assert.Contains("REFUSE " + Environment.MachineName, server.StandardOutput.ReadToEnd());
    }

    private static string StandInScript([CallerFilePath] string here = "")
        => Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "stubs", "licence-server", "licence_server.py");
}
