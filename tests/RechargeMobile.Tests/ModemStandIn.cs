namespace FlexyUSSDWindows.Tests;

using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

/// <summary>
/// Runs the GSM modem stand-in (stubs/modem/modem.py: MOBILIS, OOREDOO and DJEZZY modems on
/// pseudo-terminals) on /dev/ttyUSB numbers of its own, from the given balances, until Dispose.
/// The test process needs LD_PRELOAD=stubs/modem/ptyserial.so (`stubs/modem/start.sh build`).
/// </summary>
internal sealed class ModemStandIn : IDisposable
{
    private static int nextFirst = 20 + Process.GetCurrentProcess().Id % 60 * 3;
    private readonly Process process;

    public ModemStandIn(decimal mobilis = 15000, decimal ooredoo = 3500, decimal djezzy = 2500)
    {
        if (!(Environment.GetEnvironmentVariable("LD_PRELOAD") ?? string.Empty).Contains("ptyserial.so"))
        {
            throw new InvalidOperationException("Mono opens the stand-in's ports only with LD_PRELOAD=stubs/modem/ptyserial.so (stubs/modem/start.sh build).");
        }

        string script = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(SourcePath())!, "..", "..", "stubs", "modem", "modem.py"));
        StatePath = Path.Combine(Path.GetTempPath(), "modem-standin-tests", Guid.NewGuid().ToString("N"), "state.json");
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        var state = new JsonObject();
        foreach (var (name, balance) in new[] { ("MOBILIS", mobilis), ("OOREDOO", ooredoo), ("DJEZZY", djezzy) })
        {
            state[name] = new JsonObject { ["balance"] = balance };
        }

        File.WriteAllText(StatePath, state.ToJsonString());
        // A number already taken (another run's modems) makes the stand-in exit: the next block is tried.
        for (int attempt = 0; ; attempt++)
        {
            int first = Interlocked.Add(ref nextFirst, 3) - 3;
            process = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" --state \"{StatePath}\" --first {first.ToString(CultureInfo.InvariantCulture)}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            })!;
            string? line;
            while ((line = process.StandardOutput.ReadLine()) is not null and not "ready")
            {
                Ports[line.Split(' ')[0]] = line.Split(' ')[1];
            }

            if (line == "ready")
            {
                return;
            }

            process.WaitForExit();
            if (attempt == 10)
            {
                throw new InvalidOperationException("The modem stand-in did not start.");
            }
        }
    }

    public string StatePath { get; }

    private static string SourcePath([CallerFilePath] string path = "") => path;

    /// <summary>Port of each SIM, by operator name (MOBILIS, OOREDOO, DJEZZY).</summary>
    public Dictionary<string, string> Ports { get; } = new();

    /// <summary>Default settings pointed at the three modems.</summary>
    public UssdSettings Settings() => new() { MobilisPort = Ports["MOBILIS"], OoredooPort = Ports["OOREDOO"], DjezzyPort = Ports["DJEZZY"] };

    /// <summary>The SIM's state as the stand-in last wrote it (balance, pin, network, inbox, sent, operations, ...).</summary>
    public JsonNode Sim(string operatorName) => JsonNode.Parse(File.ReadAllText(StatePath))![operatorName]!;

    /// <summary>Changes a SIM's state; the stand-in rereads it before every command.</summary>
    public void Change(string operatorName, Action<JsonObject> change)
    {
        var state = JsonNode.Parse(File.ReadAllText(StatePath))!;
        change(state[operatorName]!.AsObject());
        File.WriteAllText(StatePath + ".new", state.ToJsonString());
        File.Replace(StatePath + ".new", StatePath, null);
    }

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
        foreach (var port in Ports.Values)
        {
            File.Delete(port);
        }
    }
}
