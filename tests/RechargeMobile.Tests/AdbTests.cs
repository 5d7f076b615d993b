/*
 * Sends a transfer and a balance request through adb, looks up the connected phone, and reads the
 * reply off the phone's screen. Each result is checked against the balance the stub keeps in its
 * JSON state file, whose path is passed in ADB_STUB_STATE.
 */
namespace FlexyUSSDWindows.Tests;

using System.Text.Json;
using FlexyUSSDWindows.Modern;

/// <summary>
/// DJEZZY through an Android phone, against the adb stand-in (stubs/adb, put first on PATH);
/// each test starts from the stand-in's default state (one phone, 50000 DA, PIN 1975).
/// </summary>
public class AdbTests
{
    private static readonly string StatePath = Path.Combine(Path.GetTempPath(), "adb-tests-state.json");

    public AdbTests()
    {
        var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        // Climbs parent folders from the test output folder until one holds stubs/adb/adb.
        while (!File.Exists(Path.Combine(folder.FullName, "stubs", "adb", "adb")))
        {
            folder = folder.Parent!;
        }

        string stubs = Path.Combine(folder.FullName, "stubs", "adb");
        string path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // Each test builds a new instance, so the stub folder is put in front only when it is not
        // already first; otherwise PATH would grow with every test.
        if (!path.StartsWith(stubs + Path.PathSeparator, StringComparison.Ordinal))
        {
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        }

        Environment.SetEnvironmentVariable("ADB_STUB_STATE", StatePath);
        // Deleting the state file before each test lets the stub start again from its default
        // phone, balance and PIN.
        File.Delete(StatePath);
    }

    private static int Balance() => JsonDocument.Parse(File.ReadAllText(StatePath)).RootElement.GetProperty("balance").GetInt32();

    /// <summary>
    /// Builds a transfer of 500 to 0770123456 with adb turned on for this operator, then sends it
    /// through the port that PreferredPort picks, using the PIN given.
    /// </summary>
    private static Task<string> SendDjezzyTransferAsync(string pin)
    {
        var settings = new UssdSettings { DjezzyUseAdb = true };
        string ussd = UssdGateway.BuildTransferUssd(settings, UssdGateway.Djezzy, "0770123456", pin, "500")!;
        return UssdGateway.SendUssdAsync(settings, UssdGateway.PreferredPort(settings, UssdGateway.Djezzy), ussd, UssdGateway.Djezzy);
    }

    [Fact]
    public void FindsThePhoneFromAnEmptySerial()
    {
        Assert.True(AndroidAdbService.TryGetConnectedDevice("", out string serial, out _));
        Assert.Equal("R58N40DJZ01", serial);
    }

    [Fact]
    public void AbsentPhoneGivesAReadableReason()
    {
        // The state written here sets only connected to false, so the lookup must fail and give a
        // reason a user can read.
        File.WriteAllText(StatePath, "{\"connected\": false}");
        Assert.False(AndroidAdbService.TryGetConnectedDevice(null, out _, out string reason));
        Assert.Contains("Aucun téléphone Android", reason);
    }

    [Fact]
    public async Task DjezzyTransferThroughThePhoneDebitsItsBalance()
    {
        string reply = await SendDjezzyTransferAsync("1975");
        Assert.True(UssdGateway.LooksLikeSuccess(UssdGateway.CleanResponse(reply)), reply);
        // 50000 to start, less the 500 sent, leaves 49500.
        Assert.Equal(49500, Balance());
    }

    [Fact]
    public void DjezzyBalanceIsReadFromTheScreen()
    {
        File.WriteAllText(StatePath, "{\"balance\": 12500}");
        string ussd = UssdGateway.BuildBalanceUssd(new UssdSettings(), UssdGateway.Djezzy, "1975")!;
        // The reply comes from what the phone's screen shows, and ExtractAmount must find in it
        // the 12500 written into the state.
        Assert.Equal("12500", UssdGateway.ExtractAmount(AndroidAdbService.SendUssdAndReadVisibleResponse("", ussd)));
    }

    [Fact]
    public async Task WrongPinIsAFailureAndKeepsTheBalance()
    {
        string reply = await SendDjezzyTransferAsync("0000");
        Assert.True(UssdGateway.LooksLikeFailure(UssdGateway.CleanResponse(reply)), reply);
        // A refused PIN leaves the default 50000 untouched.
        Assert.Equal(50000, Balance());
    }
}
