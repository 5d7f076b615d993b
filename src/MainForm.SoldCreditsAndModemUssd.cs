/*
 * Reads modem replies and SMS to show operator balances, and sends USSD transfers over a serial
 * GSM modem or, for DJEZZY when configured, through an Android phone over ADB. A refresh resolves
 * the port for the operator, queries the balance and writes the shortened text to the operator
 * button and, for the selected operator, to the lower sold label. A transfer records the old
 * balance, sends the USSD, stops on a failure or an unanswered confirmation, then finds the new
 * balance and saves the operation. For MOBILIS the old balance comes from
 * `lastKnownSoldByOperator` when present, and the new one is computed from the confirmation SMS
 * and the sent amount rather than queried. Serial sends open the port, initialise the modem with a
 * fixed sequence of AT commands and then wait for the asynchronous +CUSD notification.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FlexyUSSDWindows;

public partial class MainForm : Form
{
    /// <summary>
    /// Splits an AT+CMGL listing into messages: each "+CMGL:" header line starts a message, and the
    /// lines that follow, up to the next header, "OK" or "ERROR", form its body. Returns an empty
    /// list for null or blank input.
    /// </summary>
    private static List<InboxSmsMessage> ParseInboxSmsMessages(string cmglResponse)
    {
        var messages = new List<InboxSmsMessage>();
        if (string.IsNullOrWhiteSpace(cmglResponse))
        {
            return messages;
        }

        // GSM modems may emit `\n` (LF) as the only newline when replying to +CMGL.
        var lines = cmglResponse
            .Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .ToList();

        for (int i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            // Lines before the first header, such as an echoed command, are skipped.
            if (!line.StartsWith("+CMGL:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var bodyBuilder = new System.Text.StringBuilder();
            int cursor = i + 1;
            for (; cursor < lines.Count; cursor++)
            {
                var raw = lines[cursor];
                if (raw.StartsWith("+CMGL:", StringComparison.OrdinalIgnoreCase)
                    || raw.Equals("OK", StringComparison.OrdinalIgnoreCase)
                    || raw.Equals("ERROR", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                if (bodyBuilder.Length > 0)
                {
                    bodyBuilder.AppendLine();
                }
                bodyBuilder.Append(raw);
            }

            // Moves the outer index to the last body line so the loop's increment lands on the
            // line that ended the body, which may be the next header and must not be skipped.
            i = cursor - 1;
            var rawBody = DecodeSmsBodyIfNeeded(bodyBuilder.ToString().Trim());
            // For `+CMGL: 3,"REC UNREAD","+213...",,"date"` the payload is `3,"REC UNREAD",...`,
            // which gives Index 3 and a Header holding everything after the first comma. With no
            // comma, or a non-numeric index, Index is 0 and Header is the whole payload.
            var payload = line.Substring(6).Trim();
            var commaIndex = payload.IndexOf(',');
            int.TryParse(commaIndex >= 0 ? payload.Substring(0, commaIndex).Trim() : "0", out int index);
            var header = commaIndex >= 0 ? payload.Substring(commaIndex + 1).Trim() : payload;
            messages.Add(new InboxSmsMessage
            {
                Index = index,
                Header = header,
                Body = rawBody
            });
        }

        return messages;
    }

    /// <summary>
    /// Turns a body sent as hex UCS-2 text into readable text and returns the input unchanged
    /// whenever it doesn't look like hex or decodes to nothing. Spaces are removed before testing,
    /// and at least 8 hex digits in an even count are needed.
    /// </summary>
    private static string DecodeSmsBodyIfNeeded(string rawBody)
    {
        if (string.IsNullOrWhiteSpace(rawBody))
        {
            return rawBody;
        }

        var cleaned = rawBody.Replace(" ", string.Empty);
        if (cleaned.Length < 8 || cleaned.Length % 2 != 0)
        {
            return rawBody;
        }

        // Any body made only of hex digits passes, including a purely numeric one of even length.
        foreach (var ch in cleaned)
        {
            bool isHex = (ch >= '0' && ch <= '9') ||
                         (ch >= 'a' && ch <= 'f') ||
                         (ch >= 'A' && ch <= 'F');
            if (!isHex)
            {
                return rawBody;
            }
        }

        try
        {
            byte[] bytes = new byte[cleaned.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(cleaned.Substring(i * 2, 2), 16);
            }

            // UTF-16 needs two bytes per character, so a byte count that is odd, for example 10
            // hex digits giving 5 bytes, is left as raw text. For example "00480069" becomes the
            // bytes 00 48 00 69 and decodes big-endian to "Hi".
            if (bytes.Length % 2 != 0)
            {
                return rawBody;
            }

            var decoded = Encoding.BigEndianUnicode.GetString(bytes).Trim('\0', ' ', '\r', '\n', '\t');
            return string.IsNullOrWhiteSpace(decoded) ? rawBody : decoded;
        }
        catch
        {
            return rawBody;
        }
    }

    /// <summary>
    /// Builds one "WALLET: amount DZD" line for each of the five wallet names, in fixed order, from
    /// a MOBILIS balance SMS. If no wallet has an amount, the original SMS is returned.
    /// </summary>
    private static string ExtractMobilisSoldDetails(string smsBody)
    {
        if (string.IsNullOrWhiteSpace(smsBody))
        {
            return "N/A";
        }

        var wallets = new[] { "POSTE", "ASSILOU", "A", "GTS", "MOBILIS" };
        var details = new List<string>();
        foreach (var wallet in wallets)
        {
            // The wallet name must stand as a whole word, optionally followed by "est", ":" or
            // "=", and an amount that may be quoted and must be followed by a currency marker.
            // "GTS: 1500,5 DA" yields "1500,5", written as "GTS: 1500.5 DZD".
            var pattern = $@"\b{Regex.Escape(wallet)}\b\s*(?:est\s*)?[:=]?\s*""?(\d+(?:[\.,]\d+)?)""?\s*(?:DZD|DA|دج)";
            var match = Regex.Match(smsBody, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (match.Success)
            {
                var amount = match.Groups[1].Value.Replace(',', '.').Trim();
                details.Add($"{wallet}: {amount} DZD");
            }
            else
            {
                details.Add($"{wallet}: N/A");
            }
        }

        var result = string.Join("\r\n", details);
        // Wallets without a match add "N/A" lines that contain no "DZD", so the result contains
        // "DZD" only when at least one wallet matched.
        return result.Contains("DZD", StringComparison.OrdinalIgnoreCase) ? result : smsBody;
    }

    /// <summary>
    /// A full balance SMS needs both a wallet label with ":" or "=" and a currency marker somewhere
    /// in the text. The short name "A" is not one of the wallet labels checked here.
    /// </summary>
    private static bool IsMobilisBalanceSms(string smsBody)
    {
        if (string.IsNullOrWhiteSpace(smsBody))
        {
            return false;
        }

        var hasWalletBalance = Regex.IsMatch(
            smsBody,
            @"\b(?:POSTE|ASSILOU|GTS|MOBILIS)\b\s*(?:est\s*)?[:=]",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        var hasCurrencyAmount = Regex.IsMatch(
            smsBody,
            @"(?:DZD|DA|دج)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        return hasWalletBalance && hasCurrencyAmount;
    }

    /// <summary>
    /// Weaker test than IsMobilisBalanceSms: a "Votre Balance" phrase or a wallet label alone is
    /// enough, with no currency needed, so it also matches one part of a multipart SMS.
    /// </summary>
    private static bool IsMobilisBalanceFragment(string smsBody)
    {
        if (string.IsNullOrWhiteSpace(smsBody))
        {
            return false;
        }

        return (smsBody.Contains("Votre Balance", StringComparison.OrdinalIgnoreCase) ||
                Regex.IsMatch(smsBody, @"\b(?:POSTE|ASSILOU|GTS|MOBILIS)\b\s*(?:est\s*)?[:=]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
    }

    /// <summary>
    /// Makes a key from header and trimmed body in which "REC UNREAD" and "REC READ" both become
    /// "REC". The same stored message therefore gives the same key before and after it has been
    /// read. A null message gives a key of only a newline.
    /// </summary>
    private static string GetInboxSmsIdentity(InboxSmsMessage message)
    {
        var header = Regex.Replace(message?.Header ?? string.Empty, @"REC\s+(?:UN)?READ", "REC", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return $"{header}\n{(message?.Body ?? string.Empty).Trim()}";
    }

    /// <summary>
    /// Counts a balance as complete only when the GTS wallet itself carries an amount with a
    /// currency. RefreshOperatorSoldButtonAsync uses this before caching a MOBILIS balance.
    /// </summary>
    private static bool IsCompleteMobilisBalanceSms(string smsBody)
    {
        return IsMobilisBalanceSms(smsBody) &&
               Regex.IsMatch(
                   smsBody,
                   @"\bGTS\b\s*(?:est\s*)?[:=]?\s*""?\d+(?:[\.,]\d+)?""?\s*(?:DZD|DA|دج)",
                   RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Collects each number followed by "dinar" (which also matches "dinars"), with a comma
    /// replaced by a dot and duplicates dropped in first-seen order. For example "10 dinar ... 5,5
    /// dinars ... 10 dinar" gives "10 | 5.5". Text without any such amount is returned unchanged.
    /// </summary>
    private static string ExtractOoredooDinarAmounts(string ussdResponse)
    {
        if (string.IsNullOrWhiteSpace(ussdResponse))
        {
            return "N/A";
        }

        var amountMatches = Regex.Matches(ussdResponse, @"(\d+(?:[\.,]\d+)?)\s*dinar", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (amountMatches.Count == 0)
        {
            return ussdResponse;
        }

        var values = new List<string>();
        foreach (Match m in amountMatches)
        {
            var amountText = m.Groups[1].Value.Replace(',', '.').Trim();
            if (!values.Contains(amountText, StringComparer.Ordinal))
            {
                values.Add(amountText);
            }
        }

        return values.Count == 0 ? ussdResponse : string.Join(" | ", values);
    }

    /// <summary>
    /// Updates only the lower sold label for the operator chosen in the dropdown. A missing
    /// operator or PIN, or a port that can't be resolved, is shown as text instead of querying.
    /// </summary>
    private async Task RefreshSoldCreditsAsync()
    {
        var selectedOperator = operatorComboBox.Text;
        var pin = EnsurePinForOperator(selectedOperator);
        if (string.IsNullOrWhiteSpace(selectedOperator) || string.IsNullOrWhiteSpace(pin))
        {
            soldCreditsLabel.Text = "Sold credits: N/A";
            return;
        }

        if (!TryResolvePortForOperator(selectedOperator, out var selectedPort, out var portError))
        {
            soldCreditsLabel.Text = $"Sold credits ({selectedOperator}): {portError}";
            return;
        }

        // Shown while the awaited query runs, and then replaced by the shortened response.
        soldCreditsLabel.Text = "Sold credits: checking...";
        var statusResponse = await TryGetSoldCreditsAsync(selectedPort, selectedOperator, pin);
        var soldDisplay = BuildSoldCreditsDisplayText(statusResponse);
        soldCreditsLabel.Text = $"Sold credits ({selectedOperator}): {soldDisplay}";
    }

    /// <summary>
    /// Matches operator names exactly and case-sensitively. Any other name gives null, which makes
    /// TryResolvePortForOperator fall back to the dropdown port.
    /// </summary>
    private string GetPreferredPortForOperator(string selectedOperator)
    {
        return selectedOperator switch
        {
            "MOBILIS" => ussdSettings.MobilisPort,
            "OOREDOO" => ussdSettings.OoredooPort,
            "DJEZZY" => ussdSettings.DjezzyPort,
            _ => null
        };
    }

    /// <summary>
    /// ADB is used only for DJEZZY, compared without case, and only when the setting enables it.
    /// </summary>
    private bool UsesAdbForOperator(string selectedOperator)
    {
        return string.Equals(selectedOperator ?? string.Empty, "DJEZZY", StringComparison.OrdinalIgnoreCase) &&
               ussdSettings.DjezzyUseAdb;
    }

    /// <summary>
    /// Chooses where to send commands, in this order: the ADB phone for DJEZZY when enabled, the
    /// configured port for the operator if the system lists it, and then the dropdown port, but
    /// only when the operator is the one currently selected. Otherwise it returns false with "port
    /// not found", or with the ADB error.
    /// </summary>
    private bool TryResolvePortForOperator(string selectedOperator, out string portName, out string error)
    {
        portName = null;
        error = null;

        if (UsesAdbForOperator(selectedOperator))
        {
            if (AndroidAdbService.TryGetConnectedDevice(ussdSettings.DjezzyAdbDeviceSerial, out _, out error))
            {
                // This text is a marker, not a real port: SendUssdAsync compares against the same
                // string to route to ADB, so the two must stay identical.
                portName = "ADB (DJEZZY phone)";
                return true;
            }
            return false;
        }

        var availablePorts = SerialPort.GetPortNames();
        var preferredPort = GetPreferredPortForOperator(selectedOperator);
        if (!string.IsNullOrWhiteSpace(preferredPort) &&
            availablePorts.Contains(preferredPort, StringComparer.OrdinalIgnoreCase))
        {
            portName = preferredPort;
            return true;
        }

        var selectedUiPort = portComboBox.Text;
        if (string.Equals(operatorComboBox.Text, selectedOperator, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(selectedUiPort) &&
            availablePorts.Contains(selectedUiPort, StringComparer.OrdinalIgnoreCase))
        {
            // Operator/port selection can be changed live in the dropdown before STORE.
            portName = selectedUiPort;
            return true;
        }

        error = "port not found";
        return false;
    }

    /// <summary>
    /// Runs the three checks one after another, each finishing before the next starts.
    /// </summary>
    private async Task RefreshAllOperatorSoldButtonsAsync()
    {
        await RefreshOperatorSoldButtonAsync("MOBILIS");
        await RefreshOperatorSoldButtonAsync("OOREDOO");
        await RefreshOperatorSoldButtonAsync("DJEZZY");
    }

    /// <summary>
    /// Refreshes one operator's button using its default PIN. Failures are written onto the button
    /// and, when asked, also shown in a message box.
    /// </summary>
    private async Task RefreshOperatorSoldButtonAsync(string selectedOperator, bool showMessageOnError = false)
    {
        SetOperatorSoldButtonText(selectedOperator, "checking...");
        var pin = GetDefaultPinForOperator(selectedOperator);
        if (string.IsNullOrWhiteSpace(pin))
        {
            SetOperatorSoldButtonText(selectedOperator, "PIN not set");
            return;
        }

        if (!TryResolvePortForOperator(selectedOperator, out var selectedPort, out var portError))
        {
            SetOperatorSoldButtonText(selectedOperator, portError);
            if (showMessageOnError)
            {
                MessageBox.Show($"{selectedOperator} sold check failed: {portError}", "Sold Check", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return;
        }

        var statusResponse = await TryGetSoldCreditsAsync(selectedPort, selectedOperator, pin);
        var soldDisplay = BuildSoldCreditsDisplayText(statusResponse);
        // Only a MOBILIS response with a GTS amount is cached.
        // ExecuteOperationWithSoldComparisonAsync then reads this cache as the balance before a
        // transfer instead of querying again.
        if (string.Equals(selectedOperator, "MOBILIS", StringComparison.OrdinalIgnoreCase) && IsCompleteMobilisBalanceSms(statusResponse))
        {
            lastKnownSoldByOperator[selectedOperator] = statusResponse;
        }
        SetOperatorSoldButtonText(selectedOperator, soldDisplay);

        // Mirror into the lower sold bar only when that operator is currently selected.
        if (string.Equals(operatorComboBox.Text, selectedOperator, StringComparison.OrdinalIgnoreCase))
        {
            soldCreditsLabel.Text = $"Sold credits ({selectedOperator}): {soldDisplay}";
        }

        // Depends on the shortened display starting with "Unable" when the query fails, so a
        // failure text worded differently shows no box.
        if (showMessageOnError && soldDisplay.StartsWith("Unable", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show($"{selectedOperator} sold check failed:\r\n{statusResponse}", "Sold Check", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Writes the value onto the matching button, with a different formatting rule for each
    /// operator. Names other than the three operators change nothing.
    /// </summary>
    private void SetOperatorSoldButtonText(string selectedOperator, string displayValue)
    {
        if (string.Equals(selectedOperator, "MOBILIS", StringComparison.OrdinalIgnoreCase))
        {
            // The MOBILIS button shows only the GTS amount, so interim texts such as "checking..."
            // or an error appear as "N/A".
            mobilisSoldButton.Text = $"MOBILIS GTS: {ExtractMobilisGtsAmount(displayValue)}";
            return;
        }

        if (string.Equals(selectedOperator, "OOREDOO", StringComparison.OrdinalIgnoreCase))
        {
            ooredooSoldButton.Text = $"OOREDOO: {displayValue}";
            return;
        }

        if (string.Equals(selectedOperator, "DJEZZY", StringComparison.OrdinalIgnoreCase) && djezzySoldButton is not null)
        {
            djezzySoldButton.Text = $"DJEZZY: {ExtractDjezzyDinarAmount(displayValue)}";
            return;
        }
    }

    /// <summary>
    /// Finds amounts followed by a dinar or currency marker in the readable part of the response
    /// and keeps the last one. For example "Solde 1 500 DA" becomes "1500 DA".
    /// </summary>
    private static string ExtractDjezzyDinarAmount(string rawResponse)
    {
        if (string.IsNullOrWhiteSpace(rawResponse))
        {
            return "N/A";
        }

        var readable = ExtractReadableUssdResponse(rawResponse);

        // The lookbehind stops a match from starting inside a longer number. Grouped thousands
        // separated by a space or dot are tried first, and then a plain number with optional
        // decimals. For "12,50 DA" the grouped form fails on the comma, so the second form takes
        // "12,50", giving "12.50 DA".
        var matches = Regex.Matches(
            readable,
            @"(?<!\d)(\d{1,3}(?:[ .]\d{3})*|\d+(?:[.,]\d+)?)\s*(?:DA|DZD|DINARS?|DINAR|دج)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        if (matches.Count == 0)
        {
            return "N/A";
        }

        var candidate = matches[^1].Groups[1].Value.Replace(" ", string.Empty).Replace(',', '.').Trim();
        return $"{candidate} DA";
    }

    /// <summary>
    /// Reads the GTS value only from text in the "GTS: n DZD" shape that ExtractMobilisSoldDetails
    /// produces. Any other text gives "N/A".
    /// </summary>
    private static string ExtractMobilisGtsAmount(string displayValue)
    {
        if (string.IsNullOrWhiteSpace(displayValue))
        {
            return "N/A";
        }

        var match = Regex.Match(
            displayValue,
            @"GTS\s*:\s*(\d+(?:[\.,]\d+)?)\s*DZD",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        if (!match.Success)
        {
            return "N/A";
        }

        return $"{match.Groups[1].Value.Replace(',', '.').Trim()} DZD";
    }

    /// <summary>
    /// Shortens a balance response to one line. Wallet lists are kept whole with newlines replaced
    /// by " | ", and a +CUSD reply is reduced to its quoted text. Otherwise the first non-empty
    /// line is used, and empty input gives "N/A".
    /// </summary>
    private static string BuildSoldCreditsDisplayText(string responseText)
    {
        if (string.IsNullOrWhiteSpace(responseText))
        {
            return "N/A";
        }

        var compactResponse = responseText.Replace("\r\n", " | ").Replace("\n", " | ").Trim();
        // The GTS label is not tested, but every wallet list built by ExtractMobilisSoldDetails
        // also contains the POSTE, ASSILOU and MOBILIS lines.
        var hasWalletDetails = compactResponse.Contains("POSTE:", StringComparison.OrdinalIgnoreCase) ||
                               compactResponse.Contains("ASSILOU:", StringComparison.OrdinalIgnoreCase) ||
                               compactResponse.Contains("MOBILIS:", StringComparison.OrdinalIgnoreCase);
        if (hasWalletDetails)
        {
            return compactResponse;
        }

        // Try to display the raw response (remove +CUSD formatting if present)
        var lines = responseText
            .Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrEmpty(x))
            .ToList();

        // Look for CUSD response lines
        var cusdLine = lines.FirstOrDefault(x => x.StartsWith("+CUSD:", StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrEmpty(cusdLine))
        {
            // Extract the actual response from quotes if present
            var firstQuoteIndex = cusdLine.IndexOf('"');
            // For `+CUSD: 0,"Solde 100 DA",15` the text between the first two quotes, "Solde 100
            // DA", is returned. With fewer than two quotes the whole +CUSD line is returned.
            if (firstQuoteIndex >= 0)
            {
                var secondQuoteIndex = cusdLine.IndexOf('"', firstQuoteIndex + 1);
                if (secondQuoteIndex > firstQuoteIndex)
                {
                    return cusdLine.Substring(firstQuoteIndex + 1, secondQuoteIndex - firstQuoteIndex - 1);
                }
            }
            return cusdLine;
        }

        // Fallback: return the first non-empty line
        return lines.FirstOrDefault() ?? "N/A";
    }

    /// <summary>
    /// Runs one transfer through `executeOperation` and reports the balance before and after. Every
    /// exit path that counts as success saves the operation, while failure or missing confirmation
    /// returns with nothing saved.
    /// </summary>
    private async Task ExecuteOperationWithSoldComparisonAsync(
        string portName,
        string selectedOperator,
        string pin,
        Func<Task<string>> executeOperation,
        string title,
        string ussd,
        string phoneNumber,
        string sentAmount)
    {
        // On the ADB path no balance can be read, so the response is saved and shown straight away
        // without a comparison.
        if (UsesAdbForOperator(selectedOperator))
        {
            var adbResponse = await executeOperation();
            soldCreditsLabel.Text = $"Sold credits ({selectedOperator}): Available on the Android phone screen";
            SaveSuccessfulOperation(phoneNumber, selectedOperator, sentAmount, ussd, adbResponse);
            MessageBox.Show(
                $"{title}\r\nUSSD: {ussd}\r\n\r\n{adbResponse}\r\n\r\nThe USSD result and balance are shown on the Android phone.",
                "Success",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        var isMobilis = string.Equals(selectedOperator, "MOBILIS", StringComparison.OrdinalIgnoreCase);
        // For MOBILIS a cached balance is preferred, for example one set by the previous transfer.
        // Only without a cache is the modem queried.
        var oldSold = isMobilis && lastKnownSoldByOperator.TryGetValue("MOBILIS", out var mobilisCachedSold)
            ? mobilisCachedSold
            : await TryGetSoldCreditsAsync(portName, selectedOperator, pin);

        // Empty the inbox before the transfer; a pre-existing balance SMS could otherwise be parsed as the transfer result.
        if (isMobilis)
        {
            await ArchiveAndDeleteInboxSmsAsync(portName, "MOBILIS");
        }

        var operationResponse = await executeOperation();

        // A Sabbaqli customer only triggers a warning; the transfer still counts as sent and is
        // saved unless a confirmation is left unanswered (checked below).
        if (string.Equals(selectedOperator, "OOREDOO", StringComparison.OrdinalIgnoreCase) &&
            ContainsSabbaqli(operationResponse))
        {
            operationResponse = operationResponse + "\r\n\r\nAVERTISSEMENT : le client possède Sabbaqli. La recharge envoyée reste enregistrée.";
        }

        // An explicit failure reply, or a last reply that still waits for a confirmation (status 1),
        // stops here, before any balance change or saving.
        if (HasExplicitTransferFailure(operationResponse) || Regex.IsMatch(operationResponse, "\\+CUSD:\\s*1\\s*,\\s*\"[^\"]*confir[^\"]*\"(?![\\s\\S]*\\+CUSD:)", RegexOptions.IgnoreCase))
        {
            MessageBox.Show(
                "Le transfert n'a pas été confirmé par l'opérateur.\r\n\r\n" +
                ExtractReadableUssdResponse(operationResponse),
                "Transfert non confirmé",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        string newSold;
        if (isMobilis)
        {
            // A transfer counts as done only once an SMS naming the same amount, and the phone
            // number when it has 8 or more digits, arrives within the polling window.
            var confirmationSms = await WaitForMobilisTransferConfirmationAsync(portName, phoneNumber, sentAmount);
            if (string.IsNullOrWhiteSpace(confirmationSms))
            {
                MessageBox.Show(
                    "Le SMS Mobilis confirmant le montant envoyé n'a pas été reçu. " +
                    "Le solde n'a pas été modifié et l'opération n'a pas été enregistrée.",
                    "Confirmation Mobilis non reçue",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            operationResponse += "\r\n\r\nSMS Mobilis :\r\n" + confirmationSms;
            // The new balance is computed from the old one, and caching it makes the next transfer
            // start from this value. For example GTS 1500 minus 200 gives "GTS: 1300.00 DZD".
            newSold = CalculateMobilisSoldAfterTransfer(oldSold, sentAmount);
            lastKnownSoldByOperator["MOBILIS"] = newSold;
            SetOperatorSoldButtonText("MOBILIS", BuildSoldCreditsDisplayText(newSold));
        }
        else
        {
            // Other operators are queried again, and the button refresh that follows runs a second
            // query of its own.
            newSold = await TryGetSoldCreditsAsync(portName, selectedOperator, pin);
            await RefreshOperatorSoldButtonAsync(selectedOperator);
        }

        soldCreditsLabel.Text = $"Sold credits ({selectedOperator}): {BuildSoldCreditsDisplayText(newSold)}";

        // Save the successful operation FIRST (before showing complex confirmation)
        SaveSuccessfulOperation(phoneNumber, selectedOperator, sentAmount, ussd, operationResponse);

        // Then show transfer confirmation with old/new sold comparison
        ShowSuccessfulTransferConfirmation(phoneNumber, sentAmount, selectedOperator, operationResponse, oldSold, newSold);
    }

    /// <summary>
    /// Polls the inbox 10 times, 1.5 seconds apart, so it waits about 15 seconds in total. Bodies
    /// from every poll are appended and never reset, so a confirmation split over several SMS can
    /// match once all parts have arrived. It returns the gathered text on a match and null
    /// otherwise.
    /// </summary>
    private async Task<string> WaitForMobilisTransferConfirmationAsync(string portName, string phoneNumber, string sentAmount)
    {
        var fragments = new System.Text.StringBuilder();

        for (int attempt = 0; attempt < 10; attempt++)
        {
            await Task.Delay(1500);
            // The messages are deleted on each read, so keeping the fragments is the only way
            // earlier parts stay available.
            var messages = await ArchiveAndDeleteInboxSmsAsync(portName, "MOBILIS");
            foreach (var sms in messages)
            {
                if (fragments.Length > 0)
                {
                    fragments.AppendLine();
                }
                fragments.Append(sms.Body?.Trim());
            }

            var smsText = fragments.ToString();
            if (IsExpectedMobilisTransferConfirmation(smsText, phoneNumber, sentAmount))
            {
                return smsText;
            }
        }

        return null;
    }

    /// <summary>
    /// Accepts the SMS text only if it mentions "recharg" and contains "montant de X DA" or "DZD",
    /// where X equals the sent amount as a decimal. As a result "200" matches "200.00", but it does
    /// not match "2000".
    /// </summary>
    private static bool IsExpectedMobilisTransferConfirmation(string smsText, string phoneNumber, string sentAmount)
    {
        if (string.IsNullOrWhiteSpace(smsText) ||
            !smsText.Contains("recharg", StringComparison.OrdinalIgnoreCase) ||
            !TryParseTransferAmount(sentAmount, out var expectedAmount))
        {
            return false;
        }

        var amountMatch = Regex.Match(
            smsText,
            @"montant\s+de\s+(?<amount>\d+(?:[.,]\d+)?)\s*(?:DZD|DA)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        if (!amountMatch.Success ||
            !decimal.TryParse(amountMatch.Groups["amount"].Value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var confirmedAmount) ||
            confirmedAmount != expectedAmount)
        {
            return false;
        }

        // Leading zeros are dropped before the search, so "0661 23 45 67" becomes "661234567" and
        // must appear within the SMS digits. That matches both a local number and one with a
        // country-code prefix. Numbers with fewer than 8 digits skip this check.
        var expectedNumber = new string((phoneNumber ?? string.Empty).Where(char.IsDigit).ToArray()).TrimStart('0');
        var smsDigits = new string(smsText.Where(char.IsDigit).ToArray());
        return expectedNumber.Length < 8 || smsDigits.Contains(expectedNumber, StringComparison.Ordinal);
    }

    /// <summary>
    /// Subtracts the sent amount from the GTS value and floors the result at 0. The old text is
    /// returned unchanged when the amount or the GTS value can't be parsed.
    /// </summary>
    private static string CalculateMobilisSoldAfterTransfer(string oldSold, string sentAmount)
    {
        if (!TryParseTransferAmount(sentAmount, out var transferredAmount))
        {
            return oldSold;
        }

        const string gtsPattern = @"(?<prefix>GTS\s*:\s*)(?<value>\d+(?:[.,]\d+)?)(?<suffix>\s*DZD)";
        var match = Regex.Match(oldSold ?? string.Empty, gtsPattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success ||
            !decimal.TryParse(match.Groups["value"].Value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var oldGts))
        {
            return oldSold;
        }

        var calculatedBalance = Math.Max(0, oldGts - transferredAmount);
        // Rewrites every GTS occurrence with the same value in two-decimal invariant format, and
        // keeps the original label and currency spacing.
        return Regex.Replace(
            oldSold,
            gtsPattern,
            gtsMatch => gtsMatch.Groups["prefix"].Value +
                              calculatedBalance.ToString("0.00", CultureInfo.InvariantCulture) +
                              gtsMatch.Groups["suffix"].Value,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Operator names must match exactly. DJEZZY uses the OperatorCRechargeTemplate setting, only
    /// MOBILIS fills the fournisseur placeholder, and an unknown operator gives null.
    /// </summary>
    private string BuildUssdString(string selectedOperator, string phoneNumber, string pin, string amount)
    {
        return selectedOperator switch
        {
            "MOBILIS" => ApplyTemplate(ussdSettings.MobilisRechargeTemplate, phoneNumber, pin, amount, null, ussdSettings.MobilisFournisseurCode),
            "OOREDOO" => ApplyTemplate(ussdSettings.OoredooRechargeTemplate, phoneNumber, pin, amount, null),
            "DJEZZY" => ApplyTemplate(ussdSettings.OperatorCRechargeTemplate, phoneNumber, pin, amount, null),
            _ => null
        };
    }

    /// <summary>
    /// Replaces only the all-lowercase and all-uppercase forms of each placeholder, so "{Phone}"
    /// stays literal. Null values become empty. For example "*610*{phone}*{amount}*{pin}#" with
    /// 0661234567, 200 and 1234 gives "*610*0661234567*200*1234#". A blank template returns null.
    /// </summary>
    private static string ApplyTemplate(string template, string phone, string pin, string amount, string offer, string fournisseur = null)
    {
        if (string.IsNullOrWhiteSpace(template))
        {
            return null;
        }

        return template
            .Replace("{phone}", phone ?? string.Empty)
            .Replace("{PHONE}", phone ?? string.Empty)
            .Replace("{pin}", pin ?? string.Empty)
            .Replace("{PIN}", pin ?? string.Empty)
            .Replace("{amount}", amount ?? string.Empty)
            .Replace("{AMOUNT}", amount ?? string.Empty)
            .Replace("{offer}", offer ?? string.Empty)
            .Replace("{OFFER}", offer ?? string.Empty)
            .Replace("{fournisseur}", fournisseur ?? string.Empty)
            .Replace("{FOURNISSEUR}", fournisseur ?? string.Empty)
            .Trim();
    }

    /// <summary>
    /// Sends one USSD and returns the modem text. A failed initialisation step throws inside the
    /// task, so it surfaces to whoever awaits the result. The ADB marker port is handed to
    /// AndroidAdbService instead of a serial port.
    /// </summary>
    private Task<string> SendUssdAsync(string portName, string ussd)
    {
        if (string.Equals(portName, "ADB (DJEZZY phone)", StringComparison.OrdinalIgnoreCase))
        {
            return Task.Run(() => AndroidAdbService.SendUssd(ussdSettings.DjezzyAdbDeviceSerial, ussd));
        }

        return Task.Run(() =>
        {
            using var serial = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One)
            {
                Encoding = Encoding.ASCII,
                NewLine = "\r",
                ReadTimeout = 10000,
                WriteTimeout = 10000
            };

            // Buffered bytes left from earlier sessions are discarded, so stale notifications
            // can't be read as this reply.
            serial.Open();
            serial.DiscardInBuffer();
            serial.DiscardOutBuffer();

            // Send AT command and check response
            var result = SendAtCommand(serial, "AT");
            if (string.IsNullOrEmpty(result) || !result.Contains("OK"))
            {
                throw new InvalidOperationException($"Modem did not respond correctly to AT command. Response: {result}");
            }

            // Enable detailed error reporting so the GUI shows meaningful AT error codes
            var errResult = SendAtCommand(serial, "AT+CMEE=2");
            if (string.IsNullOrEmpty(errResult) || !errResult.Contains("OK"))
            {
                throw new InvalidOperationException($"Failed to enable modem error reporting. Response: {errResult}");
            }

            // Switch character set to GSM to match operator payloads
            var cscsResult = SendAtCommand(serial, "AT+CSCS=\"GSM\"");
            if (string.IsNullOrEmpty(cscsResult) || !cscsResult.Contains("OK"))
            {
                throw new InvalidOperationException($"Failed to set character set GSM. Response: {cscsResult}");
            }

            // Set text mode
            var cmgfResult = SendAtCommand(serial, "AT+CMGF=1");
            if (string.IsNullOrEmpty(cmgfResult) || !cmgfResult.Contains("OK"))
            {
                throw new InvalidOperationException($"Failed to set text mode on the modem. Response: {cmgfResult}");
            }

            // Keep quotes and line breaks out of the AT command line
            var safeUssd = (ussd ?? string.Empty).Replace("\"", string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty);

            // Send USSD command WITHOUT waiting for inline response (command just returns OK immediately)
            var cusdResponse = SendAtCommand(serial, $"AT+CUSD=1,\"{safeUssd}\",15");
            if (string.IsNullOrEmpty(cusdResponse))
            {
                throw new InvalidOperationException($"No response received after sending USSD.");
            }
            result = cusdResponse;

            // Wait for USSD response asynchronously from urgent notification (up to 15 seconds)
            var urgentNotification = WaitForResponse(serial, 15000, "+CUSD:");
            // Without a notification within 15 seconds, only the acknowledgement is returned.
            if (!string.IsNullOrEmpty(urgentNotification))
            {
                result = result + "\r\n" + urgentNotification;

                // Some operators (notably certain transfer services) return a Yes/No prompt (+CUSD: 1,"1. Yes 2. No ...").
                // Only a reply that waits for an answer (status 1) and offers "1", yes or a confirmation gets "1" as the follow-up.
                if (Regex.IsMatch(urgentNotification, "\\+CUSD:\\s*1\\s*,\\s*\"[^\"]*(?:1|yes|confir)", RegexOptions.IgnoreCase))
                {
                    // Send confirmation reply '1' to proceed
                    var confirmResp = SendAtCommand(serial, "AT+CUSD=1,\"1\",15");
                    result = result + "\r\n" + confirmResp;

                    // Wait for final confirmation response
                    var finalNotification = WaitForResponse(serial, 15000, "+CUSD:");
                    if (!string.IsNullOrEmpty(finalNotification))
                    {
                        result = result + "\r\n" + finalNotification;
                    }
                }
            }

            return result;
        });
    }

    /// <summary>
    /// Sends a menu or balance USSD over serial only, with the same initialisation as
    /// SendUssdAsync. It waits up to 20 seconds for the +CUSD notification and never answers
    /// prompts.
    /// </summary>
    private Task<string> SendUssdMenuCommandAsync(string portName, string ussdCommand)
    {
        return Task.Run(() =>
        {
            using var serial = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One)
            {
                Encoding = Encoding.ASCII,
                NewLine = "\r",
                ReadTimeout = 10000,
                WriteTimeout = 10000
            };

            serial.Open();
            serial.DiscardInBuffer();
            serial.DiscardOutBuffer();

            // Initialize modem
            var result = SendAtCommand(serial, "AT");
            if (string.IsNullOrEmpty(result) || !result.Contains("OK"))
            {
                throw new InvalidOperationException($"Modem did not respond to AT command. Response: {result}");
            }

            var errResult = SendAtCommand(serial, "AT+CMEE=2");
            if (string.IsNullOrEmpty(errResult) || !errResult.Contains("OK"))
            {
                throw new InvalidOperationException($"Failed to enable modem error reporting. Response: {errResult}");
            }

            var cscsInit = SendAtCommand(serial, "AT+CSCS=\"GSM\"");
            if (string.IsNullOrEmpty(cscsInit) || !cscsInit.Contains("OK"))
            {
                throw new InvalidOperationException($"Failed to set character set GSM. Response: {cscsInit}");
            }

            var cmgfResult = SendAtCommand(serial, "AT+CMGF=1");
            if (string.IsNullOrEmpty(cmgfResult) || !cmgfResult.Contains("OK"))
            {
                throw new InvalidOperationException($"Failed to set text mode on the modem. Response: {cmgfResult}");
            }

            // Keep quotes and line breaks out of the AT command line
            var safeCommand = (ussdCommand ?? string.Empty).Replace("\"", string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty);

            // Send USSD menu navigation command (works like *511 or *123*2#)
            var cusdResponse = SendAtCommand(serial, $"AT+CUSD=1,\"{safeCommand}\",15");
            // The acknowledgement and the notification are joined when both exist. The command
            // fails only when both are empty, so an acknowledgement alone is still returned.
            var cusdNotification = WaitForResponse(serial, 20000, "+CUSD:");
            if (!string.IsNullOrEmpty(cusdNotification))
            {
                if (string.IsNullOrEmpty(cusdResponse))
                {
                    cusdResponse = cusdNotification;
                }
                else
                {
                    cusdResponse = cusdResponse + "\r\n" + cusdNotification;
                }
            }

            if (string.IsNullOrEmpty(cusdResponse))
            {
                throw new InvalidOperationException("No response received after sending USSD command.");
            }

            return cusdResponse;
        });
    }
}
