/*
 * Drives a GSM modem over a serial port with text AT commands: it runs USSD sessions, reads and
 * sends SMS, finds which operator each port serves, reads signal strength, and interprets the
 * network's replies. Each serial operation runs on a thread-pool task, builds its own port with
 * OpenPort, opens it, and disposes it at the end, so calls share no port state. The USSD and
 * SMS-sending paths first Require OK for AT, AT+CMEE=2, AT+CSCS and AT+CMGF=1, then issue AT+CUSD
 * or AT+CMGS. SendAtCommand reads until a result line or a '>' prompt. WaitForResponse reads until
 * a complete quoted +CUSD arrives. Text classifiers such as CleanResponse, RequestsConfirmation,
 * RequestsPin and the Sabaqli checks decide whether a menu gets a reply: the digit 1, a PIN or a
 * user choice.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FlexyUSSDWindows.Modern;

/// <summary>
/// Couche d'accès directe au modem GSM en commandes AT : envoi USSD, lecture des SMS,
/// détection des opérateurs et interprétation des réponses.
/// </summary>
internal static class UssdGateway
{
    /// <summary>
    /// Operator keys used by every switch below and matched against AT+COPS output; C# string
    /// switches compare ordinally and case-sensitively, so callers must pass these exact upper-case
    /// values.
    /// </summary>
    public const string Mobilis = "MOBILIS";
    public const string Ooredoo = "OOREDOO";
    public const string Djezzy = "DJEZZY";

    /// <summary>
    /// Holds the three operator keys in a fixed order: Mobilis, Ooredoo, Djezzy.
    /// </summary>
    public static readonly string[] Operators = [Mobilis, Ooredoo, Djezzy];

    /// <summary>
    /// Keeps only the digits, then maps by the first two of them. "06 61..." gives Mobilis, "05..."
    /// gives Ooredoo and "07..." gives Djezzy. A null input is treated as empty and yields null. A
    /// number written with a country code prefix starts with other digits, so it also yields null.
    /// </summary>
    public static string? OperatorFromPhoneNumber(string phoneNumber)
    {
        var digits = new string((phoneNumber ?? string.Empty).Where(char.IsDigit).ToArray());
        return digits switch
        {
            var value when value.StartsWith("06", StringComparison.Ordinal) => Mobilis,
            var value when value.StartsWith("05", StringComparison.Ordinal) => Ooredoo,
            var value when value.StartsWith("07", StringComparison.Ordinal) => Djezzy,
            _ => null
        };
    }

    /// <summary>
    /// Returns a fixed PIN string for each of the three keys, and an empty string for null or any
    /// other value.
    /// </summary>
    public static string DefaultPin(string? selectedOperator) => selectedOperator switch
    {
        Mobilis => "19751",
        Ooredoo => "1975",
        Djezzy => "1975",
        _ => string.Empty
    };

    /// <summary>
    /// ADB is used only when the operator is Djezzy, compared ignoring case, and the DjezzyUseAdb
    /// setting is on. Other operators always go through a serial port.
    /// </summary>
    public static bool UsesAdb(UssdSettings settings, string? selectedOperator)
        => string.Equals(selectedOperator, Djezzy, StringComparison.OrdinalIgnoreCase) && settings.DjezzyUseAdb;

    /// <summary>
    /// For Djezzy with ADB on, this returns the sentinel "ADB (DJEZZY phone)", which SendUssdAsync
    /// recognises and routes to AndroidAdbService instead of opening a COM port. An unknown
    /// operator yields an empty string.
    /// </summary>
    public static string PreferredPort(UssdSettings settings, string? selectedOperator) => selectedOperator switch
    {
        Mobilis => settings.MobilisPort,
        Ooredoo => settings.OoredooPort,
        Djezzy => settings.DjezzyUseAdb ? "ADB (DJEZZY phone)" : settings.DjezzyPort,
        _ => string.Empty
    };

    /// <summary>Construit le code USSD de recharge selon l'opérateur (dans son format exact).</summary>
    public static string? BuildTransferUssd(UssdSettings settings, string selectedOperator, string phoneNumber, string pin, string amount)
    {
        // Each operator reads its own template. Only the Mobilis branch fills {fournisseur}, from
        // MobilisFournisseurCode. An unknown operator, or a blank template, returns null, so
        // callers must check for null before sending.
        return selectedOperator switch
        {
            Mobilis => ApplyTemplate(settings.MobilisRechargeTemplate, phoneNumber, pin, amount, null, settings.MobilisFournisseurCode),
            Ooredoo => ApplyTemplate(settings.OoredooRechargeTemplate, phoneNumber, pin, amount, null, null),
            Djezzy => ApplyTemplate(settings.OperatorCRechargeTemplate, phoneNumber, pin, amount, null, null),
            _ => null
        };
    }

    public static string? BuildBalanceUssd(UssdSettings settings, string selectedOperator, string pin)
    {
        // The balance templates get only the PIN; {phone}, {amount}, {offer} and {fournisseur}
        // become empty strings.
        return selectedOperator switch
        {
            Mobilis => ApplyTemplate(settings.MobilisSoldTemplate, null, pin, null, null),
            Ooredoo => ApplyTemplate(settings.OoredooSoldTemplate, null, pin, null, null),
            Djezzy => ApplyTemplate(settings.DjezzySoldTemplate, null, pin, null, null),
            _ => null
        };
    }

    /// <summary>
    /// Fills placeholders in a template and returns null when the template is null, empty or
    /// whitespace.
    /// </summary>
    public static string? ApplyTemplate(
        string? template,
        string? phone,
        string pin,
        string? amount,
        string? offer,
        string? fournisseur = null)
    {
        if (string.IsNullOrWhiteSpace(template))
        {
            return null;
        }

        // Only the all-lower and all-upper forms of each placeholder are replaced; a mixed form
        // such as {Pin} stays as written. Null values become empty strings, and the result is
        // trimmed. For example, "*610*{PHONE}*{amount}*{pin}#" with phone 0555, amount 100 and pin
        // 1234 becomes "*610*0555*100*1234#".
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
    /// Sends one USSD code and, for confirmation menus, answers "1" once, returning every raw reply
    /// joined with newlines.
    /// </summary>
    public static Task<string> SendUssdAsync(UssdSettings settings, string portName, string ussd, string? operatorName = null)
    {
        // The sentinel from PreferredPort selects the phone over ADB, using the device serial from
        // settings. No serial port is touched on this path.
        if (string.Equals(portName, "ADB (DJEZZY phone)", StringComparison.OrdinalIgnoreCase))
        {
            return Task.Run(() => AndroidAdbService.SendUssd(settings.DjezzyAdbDeviceSerial, ussd));
        }

        return Task.Run(() =>
        {
            // The 10 s timeouts apply only to blocking reads and writes. The reads below use
            // ReadExisting with their own stopwatch loops.
            using var port = OpenPort(portName, 10000);
            port.Open();
            // Clears stale modem output so that earlier unsolicited lines are not taken as the
            // answer to this session.
            port.DiscardInBuffer();
            port.DiscardOutBuffer();
            // Each setup step must answer OK, or an InvalidOperationException carrying the raw
            // reply aborts the session before any USSD is sent.
            Require(SendAtCommand(port, "AT"), "Le modem ne répond pas à la commande AT.");
            Require(SendAtCommand(port, "AT+CMEE=2"), "Impossible d'activer le rapport d'erreurs du modem.");
            Require(SendAtCommand(port, "AT+CSCS=\"GSM\""), "Impossible de fixer le jeu de caractères GSM.");
            Require(SendAtCommand(port, "AT+CMGF=1"), "Impossible de passer le modem en mode texte.");

            // In AT+CUSD=1,"code",15 the 1 enables result codes, and 15 is the data coding scheme
            // used here. AtArgument strips characters that would close the quoted argument.
            var initial = SendAtCommand(port, $"AT+CUSD=1,\"{AtArgument(ussd)}\",15");
            // An empty string means SendAtCommand saw nothing at all within its 5 s window.
            if (string.IsNullOrEmpty(initial))
            {
                throw new InvalidOperationException("Aucune réponse après l'envoi de la commande USSD.");
            }

            // Mobilis uses the wider confirmation check, which also recognises Arabic prompts. It
            // is chosen when the caller names Mobilis, or when no operator is given and the port
            // is the configured Mobilis port.
            return CompleteUssdExchange(
                initial,
                () => WaitForResponse(port, 15000, "+CUSD:"),
                reply => SendAtCommand(port, $"AT+CUSD=1,\"{AtArgument(reply)}\",15"),
                string.Equals(operatorName, Mobilis, StringComparison.OrdinalIgnoreCase)
                || (operatorName is null && string.Equals(portName, settings.MobilisPort, StringComparison.OrdinalIgnoreCase)));
        });
    }

    /// <summary>
    /// Runs a USSD exchange through delegates, so it can work without a real port. It reads until
    /// one full +CUSD reply is present. If that last reply asks for user action and looks like a
    /// confirmation prompt, it sends "1" once and collects the reply. At most one reply is ever
    /// sent.
    /// </summary>
    public static string CompleteUssdExchange(
        string? initial,
        Func<string> readResponse,
        Func<string, string> sendReply,
        bool mobilis)
    {
        // A null initial reply is treated as empty, and the reply is then awaited through
        // readResponse.
        var fullResponse = initial ?? string.Empty;
        // The AT command may return only OK, while the +CUSD text arrives later as an unsolicited
        // line; the wait covers that case.
        if (!HasCompleteCusd(fullResponse))
        {
            fullResponse += Environment.NewLine + readResponse();
        }

        // Only the last +CUSD counts. A status other than 1, such as 0 (no further action) or 2
        // (terminated), ends the exchange here.
        if (!LastCusdRequiresReply(fullResponse))
        {
            return fullResponse;
        }

        // The Mobilis check is a superset of RequestsConfirmation, since it first calls it and
        // then adds Arabic phrasings.
        if (!(mobilis
            ? RequestsMobilisConfirmation(fullResponse)
            : RequestsConfirmation(fullResponse)))
        {
            return fullResponse;
        }

        // A null reply from the delegate is treated as empty, and the digit 1 is the confirmation
        // answer sent to the network.
        var confirmationResponse = sendReply("1") ?? string.Empty;
        fullResponse += Environment.NewLine + confirmationResponse;
        // The check looks only at the confirmation reply, not the accumulated text. The
        // accumulated text already holds a complete +CUSD, which would wrongly end the wait.
        if (!HasCompleteCusd(confirmationResponse))
        {
            fullResponse += Environment.NewLine + readResponse();
        }

        return fullResponse;
    }

    /// <summary>
    /// A +CUSD counts as complete only when it carries a status and a closed quoted text. For
    /// example, '+CUSD: 0,"Solde 200 DA",15' matches, while a bare '+CUSD: 2' does not.
    /// </summary>
    private static bool HasCompleteCusd(string response)
        => Regex.IsMatch(
            response ?? string.Empty,
            "\\+CUSD:\\s*\\d+\\s*,\\s*\"[^\"]*\"",
            RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Status 1 in the +CUSD result means the network waits for further user input.
    /// </summary>
    private static bool LastCusdRequiresReply(string response)
    {
        var matches = Regex.Matches(
            response ?? string.Empty,
            "\\+CUSD:\\s*(?<status>\\d+)\\s*,\\s*\"[^\"]*\"",
            RegexOptions.Singleline | RegexOptions.CultureInvariant);
        // matches[^1] is the most recent reply in the accumulated text. With no match at all the
        // result is false.
        return matches.Count > 0 && matches[^1].Groups["status"].Value == "1";
    }

    /// <summary>
    /// True only while the last +CUSD still waits for input and its text reads as a confirmation
    /// prompt, so a finished session never counts as pending.
    /// </summary>
    public static bool HasPendingMobilisConfirmation(string response)
        => LastCusdRequiresReply(response) && RequestsMobilisConfirmation(response);

    public static bool RequestsMobilisConfirmation(string response)
    {
        if (RequestsConfirmation(response))
        {
            return true;
        }

        // Normalises the cleaned text before matching. Alef with hamza or madda becomes bare alef,
        // and harakat, tatweel and bidirectional marks are removed. Prompts written with or
        // without diacritics then match the same pattern.
        var arabic = Regex.Replace(CleanResponse(response)
            .Replace('\u0623', '\u0627')
            .Replace('\u0625', '\u0627')
            .Replace('\u0622', '\u0627'), "[\\u064B-\\u065F\\u0670\\u0640\\u200E\\u200F\\u202A-\\u202E]", "");
        // Requires one of the listed Arabic confirmation words, an optional verb, an optional
        // separator and then 1 or the Arabic-Indic digit ١ as a whole token. Text that only
        // mentions confirming without the digit does not match.
        return Regex.IsMatch(
            arabic,
            "(?:للتاكيد|تاكيد|للموافقة)\\s*(?:اختر|اختار|اضغط|ادخل|ارسل)?\\s*[:：-]?\\s*[1١]\\b",
            RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Runs a USSD session that may ask for a PIN and then a confirmation, answering each at most
    /// once, and returns all non-empty replies joined with newlines.
    /// </summary>
    public static Task<string> SendOoredooOfferAsync(string portName, string ussd, string pin)
    {
        return Task.Run(() =>
        {
            using var port = OpenPort(portName, 10000);
            port.Open();
            port.DiscardInBuffer();
            port.DiscardOutBuffer();
            Require(SendAtCommand(port, "AT"), "Le modem ne répond pas à la commande AT.");
            Require(SendAtCommand(port, "AT+CMEE=2"), "Impossible d'activer le rapport d'erreurs du modem.");
            Require(SendAtCommand(port, "AT+CSCS=\"GSM\""), "Impossible de fixer le jeu de caractères GSM.");
            Require(SendAtCommand(port, "AT+CMGF=1"), "Impossible de passer le modem en mode texte.");

            var output = new List<string>();
            // The command reply is kept in the output only when it holds more than whitespace.
            var initial = SendAtCommand(port, $"AT+CUSD=1,\"{AtArgument(ussd)}\",15");
            if (!string.IsNullOrWhiteSpace(initial))
            {
                output.Add(initial);
            }

            // The network answer may already have come with the OK of the command.
            var response = HasCompleteCusd(initial) ? initial : WaitForResponse(port, 20000, "+CUSD:");
            // C# string != compares values. When the network text came with the command reply,
            // response equals initial and is not added twice.
            if (response != initial && !string.IsNullOrWhiteSpace(response))
            {
                output.Add(response);
            }

            // The PIN is sent only when the cleaned menu text names a PIN or secret code together
            // with an entry verb.
            if (RequestsPin(response))
            {
                var pinReply = SendAtCommand(port, $"AT+CUSD=1,\"{AtArgument(pin)}\",15");
                if (!string.IsNullOrWhiteSpace(pinReply))
                {
                    output.Add(pinReply);
                }

                // After a PIN reply, response is replaced, so the confirmation check below sees
                // the newest menu. Without a PIN step it sees the first menu.
                response = HasCompleteCusd(pinReply) ? pinReply : WaitForResponse(port, 20000, "+CUSD:");
                if (response != pinReply && !string.IsNullOrWhiteSpace(response))
                {
                    output.Add(response);
                }
            }

            // The digit 1 is sent at most once, whether or not a PIN was asked for first.
            if (RequestsConfirmation(response))
            {
                var confirmReply = SendAtCommand(port, "AT+CUSD=1,\"1\",15");
                if (!string.IsNullOrWhiteSpace(confirmReply))
                {
                    output.Add(confirmReply);
                }

                // When the confirmation reply already carries a complete +CUSD, it is in output,
                // so no further wait is made.
                var finalResponse = HasCompleteCusd(confirmReply) ? string.Empty : WaitForResponse(port, 20000, "+CUSD:");
                if (!string.IsNullOrWhiteSpace(finalResponse))
                {
                    output.Add(finalResponse);
                }
            }

            // Throws only when every step returned blank text. A reply made only of an error line
            // still counts as output.
            if (output.Count == 0)
            {
                throw new InvalidOperationException("Aucune réponse après l'envoi de la commande USSD Ooredoo.");
            }

            return string.Join(Environment.NewLine, output);
        });
    }


    /// <summary>
    /// Runs a credit USSD session. When the menu offers the "1 non / 2 oui" Sabaqli choice, a
    /// callback picks the answer. A final confirmation prompt is then answered with 1.
    /// </summary>
    public static Task<string> SendOoredooSabaqliCreditAsync(string portName, string ussd, Func<string, int>? chooseSabaqliOption)
    {
        return Task.Run(() =>
        {
            using var port = OpenPort(portName, 10000);
            port.Open();
            port.DiscardInBuffer();
            port.DiscardOutBuffer();
            Require(SendAtCommand(port, "AT"), "Le modem ne répond pas à la commande AT.");
            Require(SendAtCommand(port, "AT+CMEE=2"), "Impossible d'activer le rapport d'erreurs du modem.");
            Require(SendAtCommand(port, "AT+CSCS=\"GSM\""), "Impossible de fixer le jeu de caractères GSM.");
            Require(SendAtCommand(port, "AT+CMGF=1"), "Impossible de passer le modem en mode texte.");

            var output = new List<string>();
            var initial = SendAtCommand(port, $"AT+CUSD=1,\"{AtArgument(ussd)}\",15");
            if (!string.IsNullOrWhiteSpace(initial))
            {
                output.Add(initial);
            }

            // The menu may already have come with the OK of the command.
            var response = HasCompleteCusd(initial) ? initial : WaitForResponse(port, 20000, "+CUSD:");
            if (response != initial && !string.IsNullOrWhiteSpace(response))
            {
                output.Add(response);
            }

            // The choice step applies only when the menu mentions Sabaqli and lists both options;
            // otherwise the flow goes straight to the confirmation check.
            if (RequestsSabaqliNonPayment(response))
            {
                // The callback receives the cleaned, decoded menu text. A null callback gives 0,
                // which cancels.
                var choice = chooseSabaqliOption?.Invoke(CleanResponse(response)) ?? 0;
                // Any value other than 1 or 2, including 0 from a declining callback, ends the
                // session.
                if (choice is not (1 or 2))
                {
                    // AT+CUSD=2 closes the open USSD session on the network before the exception
                    // is thrown, so the modem is not left inside the menu.
                    SendAtCommand(port, "AT+CUSD=2");
                    throw new OperationCanceledException("Confirmation Sabaqli annulée par l'utilisateur.");
                }

                var choiceReply = SendAtCommand(port, $"AT+CUSD=1,\"{choice}\",15");
                if (!string.IsNullOrWhiteSpace(choiceReply))
                {
                    output.Add(choiceReply);
                }

                // The result is taken from the choice reply itself when it already carries a
                // complete +CUSD; otherwise the network is awaited for up to 20 s.
                var sabaqliResponse = HasCompleteCusd(choiceReply) ? choiceReply : WaitForResponse(port, 20000, "+CUSD:");
                if (!string.IsNullOrWhiteSpace(sabaqliResponse))
                {
                    if (sabaqliResponse != choiceReply)
                    {
                        output.Add(sabaqliResponse);
                    }

                    // The Sabaqli answer becomes the text checked for a confirmation prompt below.
                    response = sabaqliResponse;
                }
                else
                {
                    // A blank answer after a valid choice is treated as an error and not as a
                    // finished session.
                    throw new InvalidOperationException($"Ooredoo n'a pas répondu après le choix {choice} pour Sabaqli.");
                }
            }

            // The same single confirmation with 1 as in SendOoredooOfferAsync; on this path an
            // empty output list is returned as an empty string, not as an error.
            if (RequestsConfirmation(response))
            {
                var confirmReply = SendAtCommand(port, "AT+CUSD=1,\"1\",15");
                if (!string.IsNullOrWhiteSpace(confirmReply))
                {
                    output.Add(confirmReply);
                }

                var finalResponse = HasCompleteCusd(confirmReply) ? string.Empty : WaitForResponse(port, 20000, "+CUSD:");
                if (!string.IsNullOrWhiteSpace(finalResponse))
                {
                    output.Add(finalResponse);
                }
            }

            return string.Join(Environment.NewLine, output);
        });
    }

    /// <summary>
    /// Both numbered options must appear as whole words, e.g. "1- Non" and "2. Oui", with an
    /// optional separator of -, ., : or ).
    /// </summary>
    private static bool RequestsSabaqliNonPayment(string response)
    {
        var cleaned = CleanResponse(response);
        return ContainsSabaqli(cleaned)
            && Regex.IsMatch(cleaned, "\\b1\\s*[-.:)]?\\s*non\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
            && Regex.IsMatch(cleaned, "\\b2\\s*[-.:)]?\\s*oui\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Needs two matching terms in the cleaned text: "PIN" or "code secret", plus one of "entr",
    /// "saisi" or "tape". For example, "Entrez votre code PIN" matches, while "PIN incorrect" does
    /// not.
    /// </summary>
    private static bool RequestsPin(string response)
    {
        var cleaned = CleanResponse(response);
        return !string.IsNullOrWhiteSpace(cleaned)
            && (cleaned.Contains("PIN", StringComparison.OrdinalIgnoreCase)
                || cleaned.Contains("code secret", StringComparison.OrdinalIgnoreCase))
            && (cleaned.Contains("entr", StringComparison.OrdinalIgnoreCase)
                || cleaned.Contains("saisi", StringComparison.OrdinalIgnoreCase)
                || cleaned.Contains("tape", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Classifies text as a confirmation prompt. Blank or unparseable text is never a confirmation.
    /// </summary>
    private static bool RequestsConfirmation(string response)
    {
        var cleaned = CleanResponse(response);
        if (string.IsNullOrWhiteSpace(cleaned))
        {
            return false;
        }

        // Accepts any of these in the cleaned text: "confirm" as a substring (so it also covers
        // confirmer and confirmation), "valider", "pour accepter", an instruction verb followed by
        // 1, or "1" followed by a separator and oui, confirmer or valider.
        return cleaned.Contains("confirm", StringComparison.OrdinalIgnoreCase)
            || cleaned.Contains("valider", StringComparison.OrdinalIgnoreCase)
            || cleaned.Contains("pour accepter", StringComparison.OrdinalIgnoreCase)
            || Regex.IsMatch(cleaned, "(?:tapez|entrez|répondez|choisissez)\\s*1\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
            || Regex.IsMatch(cleaned, "\\b1\\s*[-.:)]\\s*(?:oui|confirmer|valider)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }


    /// <summary>
    /// Tente de lire le solde depuis le SMS Mobilis recu apres Solde.
    /// Retourne (montant, corpsSms) ; montant null si introuvable.
    /// </summary>
    public static Task<(string? Amount, string? SmsBody)> TryReadMobilisBalanceSmsAsync(
        string portName,
        int attempts = 3,
        int delayMs = 4000)
    {
        // Polls the SIM inbox for a balance SMS. Each attempt reopens the port, and any exception
        // in an attempt is swallowed, so a busy port only costs that attempt.
        return Task.Run(() =>
        {
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                // The delay comes before each read, giving the SMS time to arrive. With the
                // defaults, the last read happens after about 3 × 4 s = 12 s.
                Thread.Sleep(delayMs);
                try
                {
                    using var port = OpenPort(portName, 6000);
                    port.Open();
                    SendAtCommand(port, "AT");
                    SendAtCommand(port, "AT+CMGF=1");
                    SendAtCommand(port, "AT+CSCS=\"GSM\"");
                    // Only unread SMS are listed: a balance SMS of an earlier query was read when
                    // it was listed, and the listing marks the new ones read. The newest match wins.
                    var inbox = SendAtCommand(port, "AT+CMGL=\"REC UNREAD\"");
                    var bodies = ParseInboxBodies(inbox);
                    // Among the unread bodies, the last one that looks like a balance SMS is
                    // taken. Attempts with no match continue to the next poll.
                    var balanceBody = bodies.LastOrDefault(IsMobilisBalanceSms);
                    if (balanceBody is null)
                    {
                        continue;
                    }
                    // The GTS figure is preferred over any other amount in the SMS. For example,
                    // "GTS: 1500,50 DA" yields 1500,50, which becomes "1500.50" below.
                    var gtsMatch = Regex.Match(
                        balanceBody,
                        "\\bGTS\\b\\s*(?:est\\s*)?[:=]?\\s*\"?(\\d+(?:[\\.,]\\d+)?)\"?\\s*(?:DZD|DA)",
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                    // Without a GTS line, the first amount followed by dinar, DA or DZD is used,
                    // or failing that the first number, as ExtractAmount finds it.
                    var amount = gtsMatch.Success
                        ? gtsMatch.Groups[1].Value.Replace(',', '.')
                        : ExtractAmount(balanceBody);
                    return (amount, balanceBody);
                }
                catch
                {
                    // Boucle de polling : on retente apres le delai suivant.
                }
            }

            // Returned when every attempt found no balance SMS or failed.
            return (null, null);
        });
    }

    /// <summary>Attend le SMS Mobilis de confirmation d'une recharge deja validee sur le modem.</summary>
    public static Task<string?> TryWaitMobilisTransferConfirmationAsync(
        string portName,
        string phoneNumber,
        string sentAmount,
        int attempts = 5,
        int delayMs = 4000)
    {
        // Polls the inbox up to five times by default, four seconds apart, and returns the body of
        // the newest unread SMS that matches this transfer, or null.
        return Task.Run(() =>
        {
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                Thread.Sleep(delayMs);
                try
                {
                    using var port = OpenPort(portName, 6000);
                    port.Open();
                    SendAtCommand(port, "AT");
                    SendAtCommand(port, "AT+CMGF=1");
                    SendAtCommand(port, "AT+CSCS=\"GSM\"");
                    // Only unread SMS are listed, so the confirmation of an earlier transfer of the
                    // same amount, read when it was listed, is not taken for this one.
                    var inbox = SendAtCommand(port, "AT+CMGL=\"REC UNREAD\"");
                    var bodies = ParseInboxBodies(inbox);
                    // Among the unread bodies, the last one that matches both phone and amount is
                    // taken.
                    var confirmation = bodies.LastOrDefault(smsBody =>
                        IsExpectedTransferConfirmation(smsBody, phoneNumber, sentAmount));
                    if (confirmation is not null)
                    {
                        return confirmation;
                    }
                }
                catch
                {
                    // Le SMS peut arriver legerement apres la reponse USSD.
                }
            }

            return null;
        });
    }

    /// <summary>
    /// Accepts an SMS only if it mentions "recharg", states "montant de X DA" or "DZD" with X equal
    /// to the sent amount, and contains the recipient's digits.
    /// </summary>
    private static bool IsExpectedTransferConfirmation(string? smsText, string phoneNumber, string sentAmount)
    {
        if (string.IsNullOrWhiteSpace(smsText)
            || !smsText.Contains("recharg", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Compares the amounts as decimals, so "100" and "100,00" are equal. A sent amount that
        // does not parse, or is zero or less, rejects every SMS.
        var expectedAmount = ParseDecimal(sentAmount);
        if (expectedAmount <= 0)
        {
            return false;
        }

        var amountMatch = Regex.Match(
            smsText,
            @"montant\s+de\s+(?<amount>\d+(?:[.,]\d+)?)\s*(?:DZD|DA)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!amountMatch.Success || ParseDecimal(amountMatch.Groups["amount"].Value) != expectedAmount)
        {
            return false;
        }

        // Leading zeros are dropped, so a number written as 0 plus nine digits is searched as the
        // nine digits. This also matches an SMS that shows the number with a country code.
        var expectedPhone = new string((phoneNumber ?? string.Empty).Where(char.IsDigit).ToArray()).TrimStart('0');
        var smsDigits = new string(smsText.Where(char.IsDigit).ToArray());
        // When fewer than 8 digits remain, the phone check is skipped and only the word and the
        // amount decide.
        return expectedPhone.Length < 8 || smsDigits.Contains(expectedPhone, StringComparison.Ordinal);
    }

    /// <summary>
    /// Converts text to a decimal; a blank or unparseable value gives 0.
    /// </summary>
    private static decimal ParseDecimal(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0;
        }

        // Only digits, '.' and ',' are kept, and ',' becomes '.'. For example, "1 500,50 DA"
        // becomes "1500.50", which parses to 1500.50.
        var normalized = new string(value.Where(character => char.IsDigit(character) || character is '.' or ',').ToArray())
            .Replace(',', '.');
        return decimal.TryParse(
            normalized,
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out var amount) ? amount : 0;
    }

    /// <summary>Parse les blocs +CMGL du GSM en corps de SMS.</summary>
    private static List<string> ParseInboxBodies(string cmglResponse)
    {
        // No listing, or a blank one, yields an empty list.
        var bodies = new List<string>();
        if (string.IsNullOrWhiteSpace(cmglResponse))
        {
            return bodies;
        }

        // Splitting on both CR and LF with empty entries removed handles CRLF and bare LF alike,
        // so a body spanning several lines turns into several entries.
        var lines = cmglResponse
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .ToList();

        for (var index = 0; index < lines.Count; index++)
        {
            if (!lines[index].StartsWith("+CMGL:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var bodyBuilder = new StringBuilder();
            var next = index + 1;
            // A body runs from the line after a +CMGL header up to the next header or a final OK
            // or ERROR line. Its lines are rejoined with newlines.
            while (next < lines.Count
                && !lines[next].StartsWith("+CMGL:", StringComparison.OrdinalIgnoreCase)
                && !lines[next].Equals("OK", StringComparison.OrdinalIgnoreCase)
                && !lines[next].Equals("ERROR", StringComparison.OrdinalIgnoreCase))
            {
                if (bodyBuilder.Length > 0)
                {
                    bodyBuilder.AppendLine();
                }

                bodyBuilder.Append(lines[next]);
                next++;
            }

            // Moves the outer loop to the last body line, so the next pass begins at the following
            // header.
            index = next - 1;
            // Each body is decoded on its own, since the SMS may arrive as UCS-2 hex. Bodies that
            // end up blank are skipped.
            var decoded = DecodeIfHex(bodyBuilder.ToString().Trim());
            if (!string.IsNullOrWhiteSpace(decoded))
            {
                bodies.Add(decoded);
            }
        }

        return bodies;
    }

    /// <summary>SMS de solde : "POSTE", "ASSILOU", "GTS" ou "MOBILIS" suivi de ":" ou "=", avec une devise DZD, DA ou دج.</summary>
    private static bool IsMobilisBalanceSms(string? smsBody)
    {
        if (string.IsNullOrWhiteSpace(smsBody))
        {
            return false;
        }

        // Requires one of the four keywords as a whole word, optionally followed by "est", then
        // ':' or '='. For example, "MOBILIS est: 300 DA" matches.
        var hasSource = Regex.IsMatch(
            smsBody,
            "\\b(?:POSTE|ASSILOU|GTS|MOBILIS)\\b\\s*(?:est\\s*)?[:=]",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // The currency check is a plain substring search, so "DA" inside any word also satisfies
        // it.
        var hasCurrency = Regex.IsMatch(
            smsBody,
            "(?:DZD|DA|دج)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return hasSource && hasCurrency;
    }

    /// <summary>Envoie une commande USSD (solde, transfert, etc.) et retourne la réponse complète.</summary>
    public static Task<string> SendMenuCommandAsync(string portName, string ussdCommand)
    {
        // Sends one USSD code and returns the command reply joined with the network's +CUSD text.
        return Task.Run(() =>
        {
            using var port = OpenPort(portName, 10000);
            port.Open();
            port.DiscardInBuffer();
            port.DiscardOutBuffer();
            Require(SendAtCommand(port, "AT"), "Le modem ne répond pas à la commande AT.");
            Require(SendAtCommand(port, "AT+CMEE=2"), "Impossible d'activer le rapport d'erreurs du modem.");
            Require(SendAtCommand(port, "AT+CSCS=\"GSM\""), "Impossible de fixer le jeu de caractères GSM.");
            Require(SendAtCommand(port, "AT+CMGF=1"), "Impossible de passer le modem en mode texte.");
            var initial = SendAtCommand(port, $"AT+CUSD=1,\"{AtArgument(ussdCommand)}\",15");
            // The +CUSD wait runs after the command reply, whatever the command reply held.
            var cusd = WaitForResponse(port, 20000, "+CUSD:");
            if (!string.IsNullOrEmpty(cusd))
            {
                // When both are empty, the call throws below. When only one is present, it is
                // returned alone.
                initial = string.IsNullOrEmpty(initial) ? cusd : initial + Environment.NewLine + cusd;
            }

            if (string.IsNullOrEmpty(initial))
            {
                throw new InvalidOperationException("Aucune réponse après l'envoi de la commande USSD.");
            }

            return initial;
        });
    }

    /// <summary>
    /// Envoie un SMS texte par AT+CMGS (invite « > », corps terminé par Ctrl-Z). Ne journalise
    /// rien : l'appelant enregistre l'envoi. Lève une exception si le modem ne confirme pas.
    /// </summary>
    public static Task SendSmsAsync(string portName, string phoneNumber, string message)
    {
        // The 20 s timeout bounds the blocking write of the body below.
        return Task.Run(() =>
        {
            using var port = OpenPort(portName, 20000);
            port.Open();
            port.DiscardInBuffer();
            port.DiscardOutBuffer();
            Require(SendAtCommand(port, "AT"), "Le modem ne répond pas à la commande AT.");
            Require(SendAtCommand(port, "AT+CMEE=2"), "Impossible d'activer le rapport d'erreurs du modem.");
            Require(SendAtCommand(port, "AT+CSCS=\"GSM\""), "Impossible de fixer le jeu de caractères GSM.");
            Require(SendAtCommand(port, "AT+CMGF=1"), "Impossible de passer le modem en mode texte.");

            // The recipient goes through AtArgument so that a quote or CR in the number cannot end
            // the command early.
            var prompt = SendAtCommand(port, $"AT+CMGS=\"{AtArgument(phoneNumber)}\"");
            if (!prompt.Contains(">", StringComparison.Ordinal))
            {
                throw new InvalidOperationException($"Le modem n'a pas demandé le texte du SMS. Réponse : {prompt}");
            }

            // Ctrl-Z (character 26) ends the body and sends it; the modem answers +CMGS: <ref> and OK.
            port.Write(message + "\u001A");
            // Waits up to 30 s for the +CMGS reference. The network's acceptance can take far
            // longer than the 5 s of SendAtCommand.
            var response = WaitForResponse(port, 30000, "+CMGS:");
            if (string.IsNullOrEmpty(response))
            {
                // When the wait saw nothing, any bytes already buffered are still checked.
                response = port.ReadExisting();
            }

            // Acceptance needs "OK" anywhere in the text; an error reply without it throws with
            // the raw text.
            if (!response.Contains("OK", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Le réseau n'a pas accepté le SMS. Réponse : {response}");
            }
        });
    }

    /// <summary>Liste les ports COM visibles par le système.</summary>
    public static Task<List<string>> ListPortsAsync()
    {
        // Port names are de-duplicated and sorted ignoring case, so "COM3" and "com3" show once.
        return Task.Run(() =>
            SerialPort.GetPortNames()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList());
    }

    /// <summary>
    /// Detecte les operateurs accessibles via les ports serie ouverts.
    /// </summary>
    public static Task<Dictionary<string, string>> DetectOperatorPortsAsync(IEnumerable<string> portNames)
    {
        return Task.Run(() =>
        {
            // Maps each operator to a port, with keys compared ignoring case.
            var detected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var portName in portNames)
            {
                var op = DetectOperatorOnPort(portName);
                // Ports are probed one after another. The first port found for an operator is
                // kept, and later ports reporting the same operator are ignored.
                if (!string.IsNullOrWhiteSpace(op) && !detected.ContainsKey(op))
                {
                    detected[op] = portName;
                }
            }

            return detected;
        });
    }

    /// <summary>
    /// Returns the operator on one port, or null when the port does not answer AT, reports none of
    /// the three names, or cannot be opened.
    /// </summary>
    private static string? DetectOperatorOnPort(string portName)
    {
        try
        {
            using var port = OpenPort(portName, 1500);
            port.Open();
            // A port that does not answer OK to plain AT within 1.5 s is not treated as a modem.
            var at = ReadQuickAtResponse(port, "AT", 1500);
            if (!at.Contains("OK", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // The operator name comes from the AT+COPS? text. The checks run in order Mobilis,
            // Ooredoo, Djezzy, and the first match wins.
            var cops = ReadQuickAtResponse(port, "AT+COPS?", 2500);
            if (cops.Contains(Mobilis, StringComparison.OrdinalIgnoreCase))
            {
                return Mobilis;
            }

            if (cops.Contains(Ooredoo, StringComparison.OrdinalIgnoreCase))
            {
                return Ooredoo;
            }

            // Both spellings "DJEZZY" and "DJAZZY" are accepted as Djezzy.
            if (cops.Contains(Djezzy, StringComparison.OrdinalIgnoreCase)
                || cops.Contains("DJAZZY", StringComparison.OrdinalIgnoreCase))
            {
                return Djezzy;
            }
        }
        catch
        {
            // Port pas AT ou occupé : on retourne null sans bruit.
        }

        return null;
    }

    /// <summary>Lit la force du signal via AT+CSQ. Retourne (bars 0..5, dBm).</summary>
    public static Task<(int Bars, string? Dbm)> GetSignalAsync(string portName)
    {
        // Every failure, including a port that cannot be opened, returns (0, null) instead of
        // throwing.
        return Task.Run(() =>
        {
            try
            {
                using var port = OpenPort(portName, 2000);
                port.Open();
                var response = ReadQuickAtResponse(port, "AT+CSQ", 2500);
                var line = response
                    .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault(l => l.Trim().StartsWith("+CSQ:", StringComparison.Ordinal));
                if (line is null)
                {
                    return (0, null);
                }

                var parts = line.Split(':');
                var values = parts.Length >= 2 ? parts[1].Split(',') : [];
                // The first field of +CSQ is the RSSI index. 99 means not known or not detectable,
                // and is treated like a missing or unparseable value.
                if (values.Length < 1 || !int.TryParse(values[0].Trim(), out var rssi) || rssi == 99)
                {
                    return (0, null);
                }

                // The index is clamped to 0..31 before mapping. For example, 22 falls in the 20–24
                // band and gives 4 bars, and any value under 10 still gives 1 bar.
                var clamped = Math.Clamp(rssi, 0, 31);
                var bars = clamped switch
                {
                    >= 25 => 5,
                    >= 20 => 4,
                    >= 15 => 3,
                    >= 10 => 2,
                    _ => 1
                };
                // Uses the standard index-to-dBm mapping. For example, 22 gives -113 + 44 = -69
                // dBm, and 31 gives -51 dBm.
                var dbm = $"{-113 + 2 * clamped} dBm";
                return (bars, dbm);
            }
            catch
            {
                return (0, null);
            }
        });
    }

    /// <summary>Extrait le premier montant numérique pertinent d'une réponse USSD.</summary>
    public static string? ExtractAmount(string response)
    {
        // Returns the first amount found in a USSD reply as a string, with '.' as the decimal
        // point, or null when none is found.
        if (string.IsNullOrWhiteSpace(response))
        {
            return null;
        }

        var clean = response.Replace(" ", string.Empty);
        // Text that is only eight or more hex characters once spaces are removed returns null, so
        // an undecoded UCS-2 body yields no figures. A long run of plain digits is caught by this
        // check as well.
        if (Regex.IsMatch(clean, @"^[0-9A-Fa-f]{8,}$"))
        {
            return null;
        }

        // An amount directly followed by dinar, DA or DZD wins. For example, "Votre solde est
        // 250,75 DA" gives "250.75".
        var match = Regex.Match(response, @"(\d+(?:[\.,]\d+)?)\s*(?:dinar|DA|DZD)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (match.Success)
        {
            return match.Groups[1].Value.Replace(',', '.');
        }

        // As a fallback, the first number in the text is taken, with at most two decimals, even
        // when it is not a sum of money.
        match = Regex.Match(response, @"(\d+(?:[\.,]\d{1,2})?)", RegexOptions.CultureInvariant);
        return match.Success ? match.Groups[1].Value.Replace(',', '.') : null;
    }

    /// <summary>Décode une chaîne hexadécimale UCS-2 en texte si la chaîne en est une.</summary>
    public static string DecodeIfHex(string rawBody)
    {
        // Blank input is returned unchanged, so callers get back exactly what they passed.
        if (string.IsNullOrWhiteSpace(rawBody))
        {
            return rawBody;
        }

        var clean = rawBody.Replace(" ", string.Empty);
        // The text must be at least 8 hex digits, spaces ignored, with an even count; otherwise it
        // is returned as is.
        if (clean.Length < 8 || clean.Length % 2 != 0)
        {
            return rawBody;
        }

        if (!clean.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
        {
            return rawBody;
        }

        try
        {
            var bytes = new byte[clean.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(clean.Substring(i * 2, 2), 16);
            }

            // Every UCS-2 character needs 2 bytes, so together with the check above the digit
            // count must be a multiple of 4. For example, "00410042" gives 4 bytes, which decode
            // to "AB".
            if (bytes.Length % 2 != 0)
            {
                return rawBody;
            }

            // The bytes are read as UTF-16 big-endian. NULs and whitespace are trimmed from both
            // ends, and an all-blank result falls back to the raw text.
            var decoded = Encoding.BigEndianUnicode.GetString(bytes).Trim('\0', ' ', '\r', '\n', '\t');
            return string.IsNullOrWhiteSpace(decoded) ? rawBody : decoded;
        }
        catch
        {
            return rawBody;
        }
    }

    /// <summary>Extrait le texte utile d'une réponse GSM/CUSD brute et décode l'hex.</summary>
    public static string CleanResponse(string response)
    {
        if (string.IsNullOrWhiteSpace(response))
        {
            return string.Empty;
        }

        // Picks the last +CUSD whose quoted text is not blank. Earlier replies in a multi-step
        // exchange are ignored, so classifiers judge the newest menu.
        var cusdMatches = Regex.Matches(
            response,
            "\\+CUSD:\\s*\\d+\\s*,\\s*\"(?<text>[^\"]*)\"",
            RegexOptions.Singleline | RegexOptions.CultureInvariant);
        for (var index = cusdMatches.Count - 1; index >= 0; index--)
        {
            var text = cusdMatches[index].Groups["text"].Value.Trim();
            if (!string.IsNullOrWhiteSpace(text))
            {
                return DecodeIfHex(text).Trim();
            }
        }

        // With no usable +CUSD text, the remaining lines are kept, minus OK lines and any line
        // starting with "AT", such as the command echo. For example, "AT+CSQ\r\n+CSQ: 20,0\r\nOK"
        // leaves "+CSQ: 20,0".
        var lines = response
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0
                && !line.Equals("OK", StringComparison.OrdinalIgnoreCase)
                && !line.StartsWith("AT", StringComparison.OrdinalIgnoreCase));

        return string.Join(Environment.NewLine, lines).Trim();
    }

    /// <summary>
    /// Blank text counts as failure. So does any FailureTerms entry found ignoring case, including
    /// the Sabaqli names, so a reply mentioning Sabaqli always looks like a failure.
    /// </summary>
    public static bool LooksLikeFailure(string response)
    {
        if (string.IsNullOrWhiteSpace(response))
        {
            return true;
        }

        return FailureTerms.Any(term => response.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Finds Sabaqli in any spelling variant the code lists.
    /// </summary>
    public static bool ContainsSabaqli(string response)
    {
        if (string.IsNullOrWhiteSpace(response))
        {
            return false;
        }

        // Removing everything that is not a letter or a decimal digit makes "Sabaq li" and
        // "sabaq-li" both read "sabaqli", so one search covers spaced and punctuated forms.
        var condensed = Regex.Replace(response, @"[^\p{L}\p{Nd}]", string.Empty);
        return condensed.Contains("sabaqli", StringComparison.OrdinalIgnoreCase)
            || condensed.Contains("sabbaqli", StringComparison.OrdinalIgnoreCase)
            || condensed.Contains("sabqali", StringComparison.OrdinalIgnoreCase)
            || condensed.Contains("sabqli", StringComparison.OrdinalIgnoreCase)
            || condensed.Contains("سبقلي", StringComparison.Ordinal)
            || condensed.Contains("سبّقلي", StringComparison.Ordinal);
    }

    /// <summary>Extrait le montant de la recharge annoncée par Ooredoo/Sabaqli.</summary>
    public static decimal? ExtractSabaqliAmount(string response)
    {
        if (string.IsNullOrWhiteSpace(response))
        {
            return null;
        }

        var decodedResponses = Regex.Matches(
                response,
                "\\+CUSD:\\s*\\d+\\s*,\\s*\"(?<text>[^\"]*)\"",
                RegexOptions.Singleline | RegexOptions.CultureInvariant)
            .Cast<Match>()
            .Select(match => DecodeIfHex(match.Groups["text"].Value))
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .Reverse();

        // The candidates are the +CUSD texts, newest first, then the whole cleaned reply as a last
        // resort.
        var candidates = decodedResponses.ToList();
        candidates.Add(CleanResponse(response));

        // One pattern has the name before the amount and the other has the amount before the name,
        // each allowing up to 100 characters between them. For example, "Sabaqli: 100 DA" and "100
        // DA Sabaqli" both give 100.
        var amountPatterns = new[]
        {
            "(?:sabb?a?qli|sabqali|sabqli|sabaq\\s*li|sabbaq\\s*li|سبقلي|سبّقلي).{0,100}?(?<amount>\\d+(?:[.,]\\d{1,2})?)\\s*(?:DA|DZD|دج)",
            "(?<amount>\\d+(?:[.,]\\d{1,2})?)\\s*(?:DA|DZD|دج).{0,100}?(?:sabb?a?qli|sabqali|sabqli|sabaq\\s*li|sabbaq\\s*li|سبقلي|سبّقلي)"
        };

        // Only candidates that mention Sabaqli are searched, so an amount from an unrelated
        // message is not returned.
        foreach (var candidate in candidates.Where(ContainsSabaqli))
        {
            foreach (var pattern in amountPatterns)
            {
                var match = Regex.Match(
                    candidate,
                    pattern,
                    RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
                // A zero amount, or one that fails to parse, moves on to the next pattern or
                // candidate instead of being returned.
                if (match.Success
                    && decimal.TryParse(
                        match.Groups["amount"].Value.Replace(',', '.'),
                        NumberStyles.Number,
                        CultureInfo.InvariantCulture,
                        out var amount)
                    && amount > 0)
                {
                    return amount;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Failure terms are checked first and override success, so text holding both "succès" and
    /// "erreur" counts as not successful.
    /// </summary>
    public static bool LooksLikeSuccess(string response)
    {
        if (string.IsNullOrWhiteSpace(response) || LooksLikeFailure(response))
        {
            return false;
        }

        return SuccessTerms.Any(term => response.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    // ---- Primitives sur le port série ----

    private static readonly string[] FailureTerms =
    [
        // Français / Latin
        "ERROR", "erreur", "échou", "echou", "échec", "echec", "failed",
        "incorrect", "invalid", "insuffis", "insufficient", "suffisamment",
        "pas assez", "ne peut", "ne pouvez", "impossible", "refus", "rejet",
        "non autoris", "not allowed", "non effectu",
        // Sabaqli (crédit transfert Ooredoo)
        "sabaqli", "sabbaqli", "sabaq li", "sabbaq li", "sabqali", "sabq li",
        "سبقلي", "سبّقلي",
        // Arabe Algérien
        "لم تتم", "فشل", "غير كاف"
    ];

    /// <summary>
    /// Matched as substrings ignoring case; only text not already caught by LooksLikeFailure is
    /// checked against them.
    /// </summary>
    private static readonly string[] SuccessTerms =
    [
        "OK num", "succes", "succès", "réalisé", "realise", "effectué avec",
        "effectue avec", "bien été", "bien ete"
    ];

    /// <summary>
    /// Builds a port at 115200 baud, 8N1, with ASCII encoding and a CR line ending. The port is
    /// returned closed, and callers open and dispose it. ASCII decoding turns any byte above 0x7F
    /// into '?', which is one reason replies in other scripts can only be read when they arrive as
    /// UCS-2 hex.
    /// </summary>
    private static SerialPort OpenPort(string portName, int timeoutMs) => new(portName, 115200, Parity.None, 8, StopBits.One)
    {
        Encoding = Encoding.ASCII,
        NewLine = "\r",
        ReadTimeout = timeoutMs,
        WriteTimeout = timeoutMs
    };

    /// <summary>
    /// A final result line (OK, ERROR, +CME ERROR or +CMS ERROR) alone on its line, so that "ok" or
    /// "error" inside an SMS or a network text does not end a read.
    /// </summary>
    internal const string ResultLine = @"(?m)^(?:OK|ERROR|\+CM[ES] ERROR:.*)\r?\n";

    /// <summary>
    /// Checks only that "OK" appears somewhere, ignoring case; an empty or missing reply throws
    /// with the given message and the raw reply.
    /// </summary>
    private static void Require(string? response, string errorMessage)
    {
        if (string.IsNullOrEmpty(response) || !response.Contains("OK", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"{errorMessage} Réponse : {response}");
        }
    }

    /// <summary>Retire d'un argument AT les caractères qui fermeraient la chaîne ou la commande.</summary>
    private static string AtArgument(string? value)
        => new string((value ?? string.Empty)
            .Where(character => character is not ('"' or '\r' or '\n' or '\u001A' or '\u001B'))
            .ToArray());

    /// <summary>Envoie une commande AT et collecte la réponse jusqu'à OK / ERROR.</summary>
    private static string SendAtCommand(SerialPort port, string command)
    {
        // Opens the port when it is closed, so a caller that forgot to open it still works.
        if (!port.IsOpen)
        {
            port.Open();
        }

        // Clears any pending unsolicited output before the command, so that output is lost and
        // never reaches the returned text.
        port.DiscardInBuffer();
        port.DiscardOutBuffer();
        port.Write(command + "\r");

        var stopwatch = Stopwatch.StartNew();
        var buffer = new StringBuilder();
        // Each command waits at most 5 s. It stops early on an OK or ERROR result line or a ">"
        // prompt. On timeout, whatever has been received so far is returned, possibly an empty
        // string.
        while (stopwatch.ElapsedMilliseconds < 5000)
        {
            var chunk = port.ReadExisting();
            if (!string.IsNullOrEmpty(chunk))
            {
                buffer.Append(chunk);
                var text = buffer.ToString();
                // The buffer is checked after each chunk arrives, because a result line can be
                // split across reads; the regex only matches once its CR or LF has been received.
                if (Regex.IsMatch(text, ResultLine)
                    || text.Contains(">", StringComparison.Ordinal))
                {
                    break;
                }
            }

            Thread.Sleep(100);
        }

        return buffer.ToString();
    }

    /// <summary>Attend un message attendu (par exemple un +CUSD complet) jusqu'au délai indiqué.</summary>
    private static string WaitForResponse(SerialPort port, int timeoutMs, string expectedToken)
    {
        // Unlike SendAtCommand, this sends nothing and does not clear the buffers; it only
        // collects what arrives within timeoutMs and may return an empty string.
        var stopwatch = Stopwatch.StartNew();
        var buffer = new StringBuilder();
        while (stopwatch.ElapsedMilliseconds < timeoutMs)
        {
            try
            {
                var chunk = port.ReadExisting();
                if (!string.IsNullOrEmpty(chunk))
                {
                    buffer.Append(chunk);
                    // For "+CUSD:", the wait ends only when a complete quoted reply is present,
                    // since a bare prefix may arrive before its text. Any other token ends the
                    // wait as soon as it appears.
                    if (expectedToken == "+CUSD:"
                        ? HasCompleteCusd(buffer.ToString())
                        : buffer.ToString().Contains(expectedToken, StringComparison.Ordinal))
                    {
                        break;
                    }
                }
            }
            catch (TimeoutException)
            {
                // normal durant la lecture
            }

            // Polls every 250 ms, so the stop time can exceed timeoutMs by up to one sleep plus
            // one read.
            Thread.Sleep(250);
        }

        return buffer.ToString();
    }

    /// <summary>
    /// A short probe used by operator detection and signal reading. It uses its own timeout instead
    /// of the fixed 5 s of SendAtCommand, and it does not reopen a closed port.
    /// </summary>
    private static string ReadQuickAtResponse(SerialPort port, string command, int timeoutMs)
    {
        port.DiscardInBuffer();
        port.DiscardOutBuffer();
        port.Write(command + "\r");

        var stopwatch = Stopwatch.StartNew();
        var buffer = new StringBuilder();
        while (stopwatch.ElapsedMilliseconds < timeoutMs)
        {
            var chunk = port.ReadExisting();
            if (!string.IsNullOrEmpty(chunk))
            {
                buffer.Append(chunk);
                var text = buffer.ToString();
                // Stops on "OK" or "ERROR" anywhere in the text, ignoring case, not on a result
                // line of its own. This is looser than the ResultLine check in SendAtCommand.
                if (text.Contains("OK", StringComparison.OrdinalIgnoreCase)
                    || text.Contains("ERROR", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
            }

            Thread.Sleep(80);
        }

        return buffer.ToString();
    }
}
