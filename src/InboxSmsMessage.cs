namespace FlexyUSSDWindows;

/// <summary>
/// One SMS read from the SIM by AT+CMGL: its storage index, the rest of the +CMGL header line and
/// the decoded body. The same shape as MobilisSms.InboxMessage of the Modern program.
/// </summary>
public class InboxSmsMessage
{
    public int Index { get; set; }
    public string Header { get; set; }
    public string Body { get; set; }
}
