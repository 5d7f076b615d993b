/*
 * Logs each sent SMS as one entry in a JSON list in the application data folder, trimming the list
 * to the last twelve months on every write. One lock serializes all reads and writes within the
 * process. Saves go to a temporary file that then replaces the old one.
 */
namespace FlexyUSSDWindows;

using System.Text.Json;

public class SentSmsMessage
{
    public DateTime SentAt { get; set; }
    public string Operator { get; set; }
    public string PortName { get; set; }
    public string Recipient { get; set; }
    public string Body { get; set; }
    public string Type { get; set; }
}

internal static class SentSmsStore
{
    private const string FileName = "sent-sms-history.json";
    /// <summary>
    /// Add and Load share this lock, so Add's read, append and rewrite cannot interleave with
    /// another thread's.
    /// </summary>
    private static readonly object syncRoot = new();

    public static void Add(string selectedOperator, string portName, string recipient, string body, string type)
    {
        lock (syncRoot)
        {
            // The SMS has already gone: an unreadable history is kept as it is, without this line,
            // rather than reported as a failed send or replaced by this one entry.
            List<SentSmsMessage> messages;
            try { messages = LoadUnsafe(); }
            catch { return; }
            // Null arguments are stored as empty strings, and a null type is stored as "Manuel".
            messages.Add(new SentSmsMessage
            {
                SentAt = DateTime.Now,
                Operator = selectedOperator ?? string.Empty,
                PortName = portName ?? string.Empty,
                Recipient = recipient ?? string.Empty,
                Body = body ?? string.Empty,
                Type = type ?? "Manuel"
            });

            // Entries older than twelve months before now are dropped here, so the file is pruned
            // only when something is sent.
            SaveUnsafe(messages.Where(message => message.SentAt >= DateTime.Now.AddMonths(-12)).ToList());
        }
    }

    public static List<SentSmsMessage> Load()
    {
        lock (syncRoot)
        {
            // Results come back newest first. An unreadable file throws out of Load rather than
            // returning an empty list.
            return LoadUnsafe().OrderByDescending(message => message.SentAt).ToList();
        }
    }

    /// <summary>
    /// Callers must hold syncRoot; an unreadable file throws, so no Add overwrites it with only the
    /// new entry.
    /// </summary>
    private static List<SentSmsMessage> LoadUnsafe()
    {
        var path = ApplicationDataPaths.GetFilePath(FileName);
        if (!File.Exists(path))
        {
            return new List<SentSmsMessage>();
        }

        try
        {
            var json = File.ReadAllText(path, System.Text.Encoding.UTF8);
            return JsonSerializer.Deserialize<List<SentSmsMessage>>(json) ?? new List<SentSmsMessage>();
        }
        catch
        {
            throw new InvalidOperationException("The sent SMS history cannot be read: " + path);
        }
    }

    private static void SaveUnsafe(List<SentSmsMessage> messages)
    {
        var path = ApplicationDataPaths.GetFilePath(FileName);
        var json = JsonSerializer.Serialize(messages, new JsonSerializerOptions { WriteIndented = true });
        var tempPath = path + ".tmp";
        // Writing the temp file first means a failed write leaves the previous history whole; Move
        // with overwrite then swaps the new file in.
        File.WriteAllText(tempPath, json, System.Text.Encoding.UTF8);
        File.Move(tempPath, path, true);
    }
}
