/*
 * Reads the modem's SIM inbox over a serial port with AT commands, turns the +CMGL text listing
 * into messages, archives them and then deletes them from the SIM. FetchBalanceAsync first clears
 * the inbox and remembers what was there. It then sends the balance USSD code and polls the inbox,
 * joining new balance fragments until both a credit label and a GTS amount are present.
 * WaitTransferConfirmationAsync polls the same way for a recharge SMS that matches the sent amount
 * and number. The two waits share Gate, so only one runs at a time.
 */
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;

namespace FlexyUSSDWindows.Modern;

internal static class MobilisSms
{
    /// <summary>
    /// Single slot: a second balance or confirmation wait blocks until the first one releases it in
    /// its finally block.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public sealed class InboxMessage
    {
        /// <summary>
        /// Storage index taken from the +CMGL header; 0 when the header carries no number, and such
        /// messages are never deleted one by one.
        /// </summary>
        public int Index;
        public string? Header;
        public string? Body;
    }

    public sealed class BalanceResult
    {
        /// <summary>
        /// Null when no GTS amount is found or the parsed amount is not above zero.
        /// </summary>
        public decimal? Gts;
        public string? Details;
        /// <summary>
        /// The joined fragment text the result was built from, one fragment per line.
        /// </summary>
        public string? RawSms;
    }

    public static async Task<BalanceResult?> FetchBalanceAsync(
        string portName,
        string soldUssd,
        Action<string>? progress = null,
        int attempts = 30,
        int delayMs = 3000)
    {
        await Gate.WaitAsync();
        try
        {
            // Clears what is already on the SIM before the USSD is sent. If the inbox can't be
            // read at all, the exception leaves this method and no code is sent.
            var existing = await Task.Run(() => ArchiveAndDeleteInbox(portName));
            // Messages found before the request are seeded here, so copies left behind by a failed
            // delete are not taken for the reply.
            var seen = new HashSet<string>(existing.Select(Identity), StringComparer.Ordinal);
            await UssdGateway.SendMenuCommandAsync(portName, soldUssd);
            // Fragments build up across attempts, because the balance can arrive as several SMS
            // over more than one poll.
            var fragments = new StringBuilder();
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                await Task.Delay(delayMs);
                progress?.Invoke($"Solde MOBILIS : attente du SMS ({attempt + 1}/{attempts})…");
                List<InboxMessage> messages;
                try
                {
                    messages = await Task.Run(() => ArchiveAndDeleteInbox(portName));
                }
                catch
                {
                    // A failed read costs only this attempt; the loop waits again and retries.
                    continue;
                }

                foreach (var message in messages)
                {
                    var identity = Identity(message);
                    // Add returns false for an identity already seen, so a message listed again on
                    // a later poll is not appended twice.
                    if (!seen.Add(identity) || !IsBalanceFragment(message.Body))
                        continue;
                    if (fragments.Length > 0)
                        fragments.AppendLine();
                    fragments.Append(message.Body!.Trim());
                }

                var combined = fragments.ToString();
                // For example, "POSTE: 200 DA" on one poll and "GTS: 1500 DA" on the next make the
                // joined text complete on the second poll.
                if (IsCompleteBalance(combined))
                {
                    return new BalanceResult
                    {
                        Gts = ExtractGts(combined),
                        Details = ExtractDetails(combined),
                        RawSms = combined
                    };
                }
            }

            // When the attempts run out, whatever partial text arrived is still returned. Null
            // means no balance fragment arrived at all.
            var partial = fragments.ToString();
            return string.IsNullOrWhiteSpace(partial)
                ? null
                : new BalanceResult { Gts = ExtractGts(partial), Details = ExtractDetails(partial), RawSms = partial };
        }
        finally
        {
            Gate.Release();
        }
    }

    public static async Task<string?> WaitTransferConfirmationAsync(
        string portName,
        string phoneNumber,
        string sentAmount,
        Action<string>? progress = null,
        int attempts = 20,
        int delayMs = 3000)
    {
        await Gate.WaitAsync();
        try
        {
            // No inbox snapshot is taken before polling here; each poll's messages are archived
            // and deleted whether they match or not.
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                await Task.Delay(delayMs);
                progress?.Invoke($"Confirmation MOBILIS : attente du SMS ({attempt + 1}/{attempts})…");
                List<InboxMessage> messages;
                try
                {
                    messages = await Task.Run(() => ArchiveAndDeleteInbox(portName));
                }
                catch
                {
                    continue;
                }

                var confirmation = messages
                    .Select(message => message.Body)
                    .LastOrDefault(body => IsExpectedConfirmation(body, phoneNumber, sentAmount));
                if (confirmation is not null)
                    return confirmation.Trim();
            }

            return null;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Opens the port, lists every SMS, archives them and deletes them, then returns the parsed
    /// list either way. Deletion happens only after archiving succeeds.
    /// </summary>
    public static List<InboxMessage> ArchiveAndDeleteInbox(string portName)
    {
        using var port = OpenPort(portName);

        var messages = ParseMessages(ReadInboxRaw(port));
        if (messages.Count == 0)
            return messages;

        try
        {
            SmsArchiveStore.Archive("MOBILIS", portName,
                messages.Select(sms => (sms.Index, sms.Header!, sms.Body!)));
        }
        catch
        {
            // If archiving fails, the messages are returned but left on the SIM, so nothing is
            // lost before it is stored.
            return messages;
        }

        DeleteMessages(port, messages);
        return messages;
    }

    private static SerialPort OpenPort(string portName)
    {
        // Fixed link settings: 115200 baud, 8N1, ASCII text, carriage-return line ends and 10 s
        // read and write timeouts. Both buffers are cleared so stale modem output is not read as a
        // reply.
        var port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One)
        {
            Encoding = Encoding.ASCII,
            NewLine = "\r",
            ReadTimeout = 10000,
            WriteTimeout = 10000
        };
        port.Open();
        port.DiscardInBuffer();
        port.DiscardOutBuffer();
        return port;
    }

    private static string ReadInboxRaw(SerialPort port)
    {
        // Each setup command must reply with text containing OK, or Require throws and the listing
        // is never sent. Text mode and GSM charset make +CMGL return a readable listing.
        Require(Send(port, "AT"), "Le modem ne répond pas à la commande AT.");
        Require(Send(port, "AT+CMEE=2"), "Impossible d'activer le rapport d'erreurs du modem.");
        Require(Send(port, "AT+CSCS=\"GSM\""), "Impossible de fixer le jeu de caractères GSM.");
        Require(Send(port, "AT+CMGF=1"), "Impossible de passer le modem en mode texte.");
        Require(Send(port, "AT+CPMS=\"SM\",\"SM\",\"SM\""), "Impossible de sélectionner la mémoire SIM.");
        // A long listing may outlast Send's 6 s window, so the rest is read until its result line.
        var raw = Send(port, "AT+CMGL=\"ALL\"");
        if (!Regex.IsMatch(raw, UssdGateway.ResultLine))
        {
            var remainder = Wait(port, 6000, UssdGateway.ResultLine);
            if (!string.IsNullOrEmpty(remainder))
                raw += Environment.NewLine + remainder;
        }

        return raw;
    }

    private static void DeleteMessages(SerialPort port, IEnumerable<InboxMessage> messages)
    {
        string? failure = null;
        // Highest index first; the descending order is kept for the whole pass.
        foreach (var message in messages.OrderByDescending(message => message.Index))
        {
            // Index 0 marks a header whose number could not be parsed.
            if (message.Index <= 0)
                continue;
            var response = Send(port, $"AT+CMGD={message.Index},0");
            if (string.IsNullOrEmpty(response) || !response.Contains("OK", StringComparison.OrdinalIgnoreCase))
            {
                failure = response;
                break;
            }
        }

        if (failure is null)
            return;

        // After the first failed delete, falls back to deleting every read message in SIM storage,
        // which the listing marked read; unread ones that came since stay. Its reply is not checked.
        Send(port, "AT+CMGD=1,1");
    }

    /// <summary>
    /// Turns a +CMGL listing into messages. For example, "+CMGL: 3,…", then "Votre Balance", then
    /// "GTS: 10 DA", then "OK" gives one message with index 3 and a two-line body.
    /// </summary>
    public static List<InboxMessage> ParseMessages(string cmglResponse)
    {
        var messages = new List<InboxMessage>();
        if (string.IsNullOrWhiteSpace(cmglResponse))
            return messages;

        var lines = cmglResponse.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .ToList();

        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            if (!line.StartsWith("+CMGL:", StringComparison.OrdinalIgnoreCase))
                continue;

            var header = line;
            var bodyBuffer = new StringBuilder();
            var cursor = i + 1;
            // A body runs until the next header or a bare OK or ERROR line, so multi-line bodies
            // stay together.
            while (cursor < lines.Count
                   && !lines[cursor].StartsWith("+CMGL:", StringComparison.OrdinalIgnoreCase)
                   && !lines[cursor].Equals("OK", StringComparison.OrdinalIgnoreCase)
                   && !lines[cursor].Equals("ERROR", StringComparison.OrdinalIgnoreCase))
            {
                if (bodyBuffer.Length > 0)
                    bodyBuffer.AppendLine();
                bodyBuffer.Append(lines[cursor]);
                cursor++;
            }

            // Resumes the outer loop at the line that stopped the body, so that line is checked as
            // a possible next header.
            i = cursor - 1;
            messages.Add(new InboxMessage
            {
                Index = ParseIndex(header),
                Header = header,
                Body = UssdGateway.DecodeIfHex(bodyBuffer.ToString().Trim())
            });
        }

        return messages;
    }

    private static int ParseIndex(string? header)
    {
        // Captures the first number after "+CMGL:"; "+CMGL: 12,\"REC READ\"" gives 12.
        var match = Regex.Match(header ?? string.Empty, @"\+CMGL:\s*(?<index>\d+)", RegexOptions.IgnoreCase);
        return match.Success && int.TryParse(match.Groups["index"].Value, out var index) ? index : 0;
    }

    /// <summary>
    /// "REC UNREAD" and "REC READ" both become "REC", so a message listed once as unread and later
    /// as read has one identity. The trimmed body follows after a newline.
    /// </summary>
    public static string Identity(InboxMessage? message)
        => Regex.Replace(message?.Header ?? string.Empty, @"REC\s+(?:UN)?READ", "REC", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
           + "\n" + (message?.Body ?? string.Empty).Trim();

    /// <summary>
    /// Loose test for one piece of the balance reply: "Votre Balance", or a known label followed by
    /// ":" or "=".
    /// </summary>
    public static bool IsBalanceFragment(string? smsBody)
    {
        if (string.IsNullOrWhiteSpace(smsBody))
            return false;

        return smsBody.Contains("Votre Balance", StringComparison.OrdinalIgnoreCase)
               || Regex.IsMatch(
                   smsBody,
                   LabelPattern,
                   RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    public static bool IsCompleteBalance(string? smsBody)
    {
        if (string.IsNullOrWhiteSpace(smsBody))
            return false;

        var hasCredit = Regex.IsMatch(
            smsBody,
            LabelPattern,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // The GTS amount needs a DZD, DA or Arabic dinar suffix; the colon and quotes are
        // optional. "GTS est 1500 DA" and "GTS: \"1500,5\" DA" both match.
        var hasGts = Regex.IsMatch(
            smsBody,
            @"\bGTS\b\s*(?:est\s*)?[:=]?\s*""?\d+(?:[\.,]\d+)?""?\s*(?:DZD|DA|دج)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        return hasCredit && hasGts;
    }

    /// <summary>
    /// A label counts only when ":" or "=" follows it, optionally after "est".
    /// </summary>
    private const string LabelPattern = @"\b(?:POSTE|ASSILOU|GTS|MOBILIS)\b\s*(?:est\s*)?[:=]";

    public static decimal? ExtractGts(string? smsBody)
    {
        var match = Regex.Match(
            smsBody ?? string.Empty,
            @"\bGTS\b\s*(?:est\s*)?[:=]?\s*""?(?<amount>\d+(?:[\.,]\d+)?)""?\s*(?:DZD|DA|دج)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success)
            return null;

        // The captured digits may use "," or "." as the separator; ModernUi.ParseAmount reads
        // them.
        var amount = ModernUi.ParseAmount(match.Groups["amount"].Value);
        return amount > 0 ? amount : null;
    }

    public static string ExtractDetails(string? smsBody)
    {
        if (string.IsNullOrWhiteSpace(smsBody))
            return string.Empty;

        // Each label is tried once in this order, and only its first match in the body becomes a
        // row.
        var labels = new[] { "POSTE", "ASSILOU", "A", "GTS", "MOBILIS" };
        var rows = new List<string>();
        foreach (var label in labels)
        {
            var match = Regex.Match(
                smsBody,
                @"\b" + Regex.Escape(label) + @"\b\s*(?:est\s*)?[:=]?\s*""?(\d+(?:[\.,]\d+)?)""?\s*(?:DZD|DA|دج)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success)
                continue;
            var amount = ModernUi.ParseAmount(match.Groups[1].Value);
            rows.Add($"{label} : {ModernUi.MoneyDa(amount)}");
        }

        // With no labelled amount found, the whole trimmed SMS is shown as the details.
        return rows.Count == 0 ? smsBody.Trim() : string.Join(Environment.NewLine, rows);
    }

    /// <summary>
    /// Accepts a recharge SMS only when its "montant de N DA" amount equals sentAmount as read by
    /// ModernUi.TryParseStrictAmount. When the number is long enough, its digits must also appear
    /// in the SMS.
    /// </summary>
    public static bool IsExpectedConfirmation(string? smsText, string phoneNumber, string sentAmount)
    {
        if (string.IsNullOrWhiteSpace(smsText)
            || !smsText.Contains("recharg", StringComparison.OrdinalIgnoreCase)
            || !ModernUi.TryParseStrictAmount(sentAmount, out var expectedAmount))
        {
            return false;
        }

        var amountMatch = Regex.Match(
            smsText,
            @"montant\s+de\s+(?<amount>\d+(?:[.,]\d+)?)\s*(?:DZD|DA)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!amountMatch.Success)
            return false;

        var confirmedAmount = ModernUi.ParseAmount(amountMatch.Groups["amount"].Value);
        if (confirmedAmount != expectedAmount)
            return false;

        // Leading zeros are trimmed from ModernUi.Digits(phoneNumber). If fewer than 8 characters
        // remain, the number check is skipped and the amount alone decides.
        var expectedNumber = ModernUi.Digits(phoneNumber).TrimStart('0');
        var smsDigits = ModernUi.Digits(smsText);
        return expectedNumber.Length < 8
               || smsDigits.Contains(expectedNumber, StringComparison.Ordinal);
    }

    private static void Require(string response, string message)
    {
        // OK anywhere in the reply, in any case, counts as success; the thrown message carries the
        // raw reply.
        if (string.IsNullOrEmpty(response) || !response.Contains("OK", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(message + " Réponse : " + response);
    }

    private static string Send(SerialPort port, string command)
    {
        // Clearing first keeps a late reply to an earlier command from being read as this one's
        // result.
        port.DiscardInBuffer();
        port.DiscardOutBuffer();
        port.Write(command + "\r");

        var watch = Stopwatch.StartNew();
        var sb = new StringBuilder();
        // Stops at the first OK or ERROR result line or after 6 s; on timeout it returns whatever
        // partial text arrived.
        while (watch.ElapsedMilliseconds < 6000)
        {
            var chunk = port.ReadExisting();
            if (!string.IsNullOrEmpty(chunk))
            {
                sb.Append(chunk);
                // Only a whole result line ends the read, not "ok" inside an SMS body.
                if (Regex.IsMatch(sb.ToString(), UssdGateway.ResultLine))
                {
                    break;
                }
            }
            Thread.Sleep(80);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Reads until the accumulated text matches pattern or timeoutMs passes, then returns what
    /// arrived, which may be empty.
    /// </summary>
    private static string Wait(SerialPort port, int timeoutMs, string pattern)
    {
        var watch = Stopwatch.StartNew();
        var sb = new StringBuilder();
        while (watch.ElapsedMilliseconds < timeoutMs)
        {
            try
            {
                // A TimeoutException from a read is swallowed, and polling goes on until the time
                // limit.
                var chunk = port.ReadExisting();
                if (!string.IsNullOrEmpty(chunk))
                {
                    sb.Append(chunk);
                    if (Regex.IsMatch(sb.ToString(), pattern))
                        break;
                }
            }
            catch (TimeoutException)
            {
            }

            Thread.Sleep(150);
        }

        return sb.ToString();
    }
}
