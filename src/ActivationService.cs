namespace FlexyUSSDWindows;

using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

/// <summary>
/// The licence check both programs run before their first window. It asks the licence server at
/// the LicenceServer appSetting (host:port) of the program's .config file, made from App.config,
/// whether this workstation is activated: over TCP it sends the line
/// "ACTIVATION &lt;workstation&gt;" and reads one line back, "ACTIVE &lt;workstation&gt;" or
/// "REFUSE &lt;workstation&gt;". Only the first, for this very workstation, lets the program
/// start; a refusal, any other answer or no answer is shown in a message box and gives false.
/// </summary>
public static class ActivationService
{
    private const int TimeoutMilliseconds = 5000;

    public static bool EnsureActivated()
    {
        var workstation = Environment.MachineName;
        string? server = null;
        string? answer = null;
        try
        {
            server = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile)
                .Descendants("appSettings").Elements("add")
                .FirstOrDefault(setting => (string?)setting.Attribute("key") == "LicenceServer")?.Attribute("value")?.Value;
            var separator = server!.LastIndexOf(':');
            using var client = new TcpClient { ReceiveTimeout = TimeoutMilliseconds, SendTimeout = TimeoutMilliseconds };
            if (!client.ConnectAsync(server.Substring(0, separator), int.Parse(server.Substring(separator + 1))).Wait(TimeoutMilliseconds))
            {
                throw new TimeoutException();
            }

            var stream = client.GetStream();
            var request = Encoding.UTF8.GetBytes("ACTIVATION " + workstation + "\n");
            stream.Write(request, 0, request.Length);
            answer = new StreamReader(stream, Encoding.UTF8).ReadLine();
        }
        catch
        {
        }

        if (answer == "ACTIVE " + workstation)
        {
            return true;
        }

        MessageBox.Show(
            answer == "REFUSE " + workstation
                ? $"Le poste {workstation} n'est pas activé : le serveur de licences a refusé son activation."
                : $"Le serveur de licences ({server ?? "non configuré"}) ne répond pas : l'activation du poste {workstation} ne peut pas être vérifiée.",
            "RECHARGE MOBILE - Licence",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
        return false;
    }
}
