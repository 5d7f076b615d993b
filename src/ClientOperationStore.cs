/*
 * Keeps a log of client operations as an indented UTF-8 JSON array in a file under the application
 * data folder. Load returns whatever list is stored, or an empty one. Append reads the file, adds
 * one entry and rewrites the whole file, so each append costs a full read and write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FlexyUSSDWindows;

/// <summary>
/// One record per operation. SentAmount is kept as text, and only ServiceFeeDzd is numeric.
/// </summary>
public class ClientOperationEntry
{
    public DateTime Timestamp { get; set; }
    public string? ClientName { get; set; }
    public string? Payer { get; set; }
    public string? PhoneNumber { get; set; }
    public string? Operator { get; set; }
    public string? SentAmount { get; set; }
    public string? OfferLabel { get; set; }
    public decimal ServiceFeeDzd { get; set; }
    public string? Ussd { get; set; }
    public string? Response { get; set; }
}

public static class ClientOperationStore
{
    private const string OperationsFileName = "client-operations.json";

    private static string GetOperationsPath() => ApplicationDataPaths.GetFilePath(OperationsFileName);

    public static List<ClientOperationEntry> Load()
    {
        var path = GetOperationsPath();
        // A missing file means nothing has been recorded yet, so an empty list is returned instead
        // of an error.
        if (!File.Exists(path))
            return new List<ClientOperationEntry>();
        try
        {
            var json = File.ReadAllText(path, System.Text.Encoding.UTF8);
            // A file containing JSON null deserializes to null, which becomes an empty list.
            return JsonSerializer.Deserialize<List<ClientOperationEntry>>(json) ?? new List<ClientOperationEntry>();
        }
        catch
        {
            // Any read or parse failure also yields an empty list, so callers cannot tell a
            // corrupt file from an empty log.
            return new List<ClientOperationEntry>();
        }
    }

    public static void Append(ClientOperationEntry entry)
    {
        // Append rewrites the whole file, so it reads it without Load's fallback: an unreadable or
        // corrupt file throws here instead of being overwritten with only the new entry.
        var path = GetOperationsPath();
        var list = File.Exists(path)
            ? JsonSerializer.Deserialize<List<ClientOperationEntry>>(File.ReadAllText(path, System.Text.Encoding.UTF8)) ?? new List<ClientOperationEntry>()
            : new List<ClientOperationEntry>();
        list.Add(entry);
        // Default naming writes PascalCase properties, which Load's default case-sensitive options
        // read back unchanged.
        var json = JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(path, json, System.Text.Encoding.UTF8);
    }
}
