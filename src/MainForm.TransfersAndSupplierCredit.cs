/*
 * Handles what follows a USSD or SMS exchange with the modem: turning raw AT replies into readable
 * text, judging whether a transfer failed, recording the operation and an optional payment, and
 * asking operator suppliers for credit by SMS. Transfer results flow from the modem reply through
 * ExtractReadableUssdResponse into HasExplicitTransferFailure, then into SaveSuccessfulOperation
 * and PromptPaymentAfterSuccessfulTransfer, which both find the client by comparing normalised
 * phone numbers against phonebookEntries. The supplier path reads per-operator
 * SupplierCreditSettings objects held inside ussdSettings, changes them in place and persists the
 * whole ussdSettings through UssdSettingsStore.Save. SendSmsAsync drives the serial port with a
 * fixed AT command order and logs only messages the modem confirmed.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Data;
using System.IO.Compression;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.Globalization;
using System.IO.Ports;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace FlexyUSSDWindows;

public partial class MainForm : Form
{
    /// <summary>
    /// Returns the text an operator would read, or a fixed acceptance message when nothing readable
    /// is left. For "+CUSD: 0,\"Solde 100 DA\",15\r\nOK" the quoted body "Solde 100 DA" is returned
    /// after DecodeSmsBodyIfNeeded.
    /// </summary>
    private static string ExtractReadableUssdResponse(string rawResponse)
    {
        if (string.IsNullOrWhiteSpace(rawResponse))
        {
            return "Commande acceptée par le modem.";
        }

        var cusdMatches = Regex.Matches(rawResponse, "\\+CUSD:\\s*\\d+\\s*,\\s*\"(?<body>[^\"]*)\"", RegexOptions.IgnoreCase);
        // Walks the +CUSD matches from last to first, so the latest non-empty body wins when the
        // reply holds several.
        for (var i = cusdMatches.Count - 1; i >= 0; i--)
        {
            var body = cusdMatches[i].Groups["body"].Value.Trim();
            if (!string.IsNullOrWhiteSpace(body))
            {
                return DecodeSmsBodyIfNeeded(body);
            }
        }

        // Without a +CUSD body, the command echo, OK and new-SMS notices are dropped and at most
        // the last four remaining lines are kept.
        var lines = rawResponse
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .Where(line => !string.Equals(line, "OK", StringComparison.OrdinalIgnoreCase))
            .Where(line => !line.StartsWith("AT+", StringComparison.OrdinalIgnoreCase))
            .Where(line => !line.StartsWith("+CMTI:", StringComparison.OrdinalIgnoreCase))
            .TakeLast(4)
            .ToArray();

        if (lines.Length > 0)
        {
            return string.Join(Environment.NewLine, lines);
        }

        return "Commande acceptée par le modem.";
    }

    /// <summary>
    /// Case-insensitive substring search of the readable reply, in French, English and Arabic.
    /// "Solde insuffisant" gives true. An empty reply becomes the acceptance message, which holds
    /// no term, so it gives false.
    /// </summary>
    private static bool HasExplicitTransferFailure(string rawResponse)
    {
        var readableResponse = ExtractReadableUssdResponse(rawResponse);
        var failureTerms = new[]
        {
            "échec", "echec", "échoué", "echoue", "erreur", "error", "impossible", "insuffisant",
            "insufficient", "incorrect", "invalide", "invalid", "refusé", "refuse", "failed",
            "non effectué", "non effectue", "لم تتم", "فشل"
        };

        return failureTerms.Any(term => readableResponse.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    private static bool ContainsSabbaqli(string response)
    {
        // Null or blank input gives false; both spellings are matched regardless of case.
        return !string.IsNullOrWhiteSpace(response) &&
               (response.Contains("sabbaqli", StringComparison.OrdinalIgnoreCase) ||
                response.Contains("sabaqli", StringComparison.OrdinalIgnoreCase));
    }

    private void PromptPaymentAfterSuccessfulTransfer(string phoneNumber, string sentAmount, string selectedOperator)
    {
        // Nothing is shown for an amount that does not parse or is zero or less, so "abc" or "0"
        // ends here silently.
        if (!TryParseTransferAmount(sentAmount, out var amount) || amount <= 0)
        {
            return;
        }

        var comparablePhone = GetComparablePhoneNumber(phoneNumber);
        // The first phonebook entry with any number equal to the normalised phone is taken; client
        // stays null when none matches.
        var client = phonebookEntries.FirstOrDefault(entry =>
            GetClientPhoneNumbers(entry).Any(number => string.Equals(GetComparablePhoneNumber(number), comparablePhone, StringComparison.OrdinalIgnoreCase)));

        var resolvedClient = string.IsNullOrWhiteSpace(client?.Name) ? "CLIENT NON ENREGISTRÉ" : client!.Name;
        using var dialog = new Form
        {
            Text = "État du paiement",
            ClientSize = new Size(500, 205),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false
        };

        var title = new Label
        {
            Left = 18,
            Top = 18,
            Width = 464,
            Height = 26,
            Text = "Le transfert a été confirmé avec succès.",
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            ForeColor = Color.ForestGreen
        };

        var details = new Label
        {
            Left = 18,
            Top = 54,
            Width = 464,
            Height = 58,
            Text = $"Client : {resolvedClient}\r\nTéléphone : {FormatPhoneNumberForDisplay(phoneNumber)}   |   Montant : {amount:N2} DA",
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter
        };

        var question = new Label
        {
            Left = 18,
            Top = 116,
            Width = 464,
            Height = 22,
            Text = "Le client a-t-il payé cette recharge ?",
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter
        };

        var paidButton = new Button
        {
            Left = 48,
            Top = 151,
            Width = 190,
            Height = 36,
            Text = "PAYÉ",
            DialogResult = DialogResult.Yes,
            BackColor = Color.ForestGreen,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };

        var unpaidButton = new Button
        {
            Left = 262,
            Top = 151,
            Width = 190,
            Height = 36,
            Text = "AJOUTER AUX NON PAYÉS",
            DialogResult = DialogResult.No,
            BackColor = Color.Firebrick,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };

        dialog.Controls.Add(title);
        dialog.Controls.Add(details);
        dialog.Controls.Add(question);
        dialog.Controls.Add(paidButton);
        dialog.Controls.Add(unpaidButton);
        // Enter picks PAYÉ and Escape picks the second button, so Escape never records a payment.
        dialog.AcceptButton = paidButton;
        dialog.CancelButton = unpaidButton;

        // Any result other than Yes, including the second button or closing the window, returns
        // without writing anything.
        if (dialog.ShowDialog(this) != DialogResult.Yes)
        {
            return;
        }

        // The whole stored list is loaded, extended by one entry and saved back, so every earlier
        // payment is rewritten with it.
        var entries = PayerPaymentStore.Load();
        entries.Add(new PayerPaymentEntry
        {
            Timestamp = DateTime.Now,
            ClientName = resolvedClient,
            PhoneNumber = phoneNumber,
            Payer = ResolveDeclaredPayerForClient(client),
            PaymentType = "PAIEMENT TRANSFERT",
            Amount = amount,
            Note = $"Paiement automatique après transfert {selectedOperator} confirmé"
        });

        PayerPaymentStore.Save(entries);
    }

    /// <summary>
    /// Accepts digits with at most one decimal part and an optional DA or DZD suffix. "200 DA"
    /// gives 200, while "1 500", "-5" and "1.500,00" are refused and leave amount at 0.
    /// </summary>
    private static bool TryParseTransferAmount(string? value, out decimal amount)
    {
        amount = 0;

        if (string.IsNullOrWhiteSpace(value) ||
            !Regex.IsMatch(value, @"^\s*\d+(?:[\.,]\d+)?\s*(?:DA|DZD)?\s*$", RegexOptions.IgnoreCase))
        {
            return false;
        }

        // The currency suffix is stripped before parsing because decimal.TryParse would reject it.
        var numericValue = Regex.Replace(value, "\\s*(?:DA|DZD)\\s*$", string.Empty, RegexOptions.IgnoreCase).Trim();
        // The one comma or dot allowed above is the decimal mark whatever the system culture, so
        // "150,50" and "150.50" both give 150.50.
        return decimal.TryParse(numericValue.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out amount);
    }
    /// <summary>
    /// Records a sent operation: updates the matched client's last and total sent amounts, saves
    /// the phonebook, then appends an operation entry. A blank phone number records nothing at all.
    /// </summary>
    private void SaveSuccessfulOperation(string phoneNumber, string selectedOperator, string sentAmount, string ussd, string response)
    {
        if (string.IsNullOrWhiteSpace(phoneNumber))
        {
            return;
        }

        var comparablePhoneNumber = GetComparablePhoneNumber(phoneNumber);
        var client = phonebookEntries.FirstOrDefault(entry =>
            GetClientPhoneNumbers(entry).Any(number =>
                string.Equals(GetComparablePhoneNumber(number), comparablePhoneNumber, StringComparison.OrdinalIgnoreCase)));

        if (client is not null)
        {
            client.LastSentAmount = sentAmount;
            client.LastSentDateTime = DateTime.Now;
            // The total grows only by a positive parsed amount; LastSentAmount keeps the raw text
            // even when parsing fails.
            if (TryParseSentAmount(sentAmount, out var amount) && amount > 0)
            {
                client.TotalSentAmount += amount;
            }
            SavePhonebook();
        }

        // The operation is logged even with no matching client, with ClientName and Payer left
        // null.
        ClientOperationStore.Append(new ClientOperationEntry
        {
            Timestamp = DateTime.Now,
            ClientName = client?.Name,
            Payer = client?.Payer,
            PhoneNumber = phoneNumber,
            Operator = selectedOperator,
            SentAmount = sentAmount,
            Ussd = ussd,
            Response = response
        });

        // The list is redrawn only when a client's figures changed above.
        if (client is not null)
        {
            RefreshPhonebookList(phonebookEntries);
        }
    }

    /// <summary>
    /// For each operator with an active supplier, reads the modem balance and, when it is below the
    /// threshold, texts the supplier a request. Example: threshold 1000, request 2000, balance 800
    /// sends the template with {amount}=2000 and {balance}=800, then stamps the time.
    /// </summary>
    private async Task CheckAutomaticCreditRequestsAsync()
    {
        // A call that finds the flag already set returns at once, so two checks never drive the
        // modems together from here.
        if (isAutomaticCreditRequestRunning) return;
        isAutomaticCreditRequestRunning=true;

        try
        {
            foreach (var selectedOperator in new[] { "MOBILIS", "OOREDOO", "DJEZZY" })
            {
                var supplier = GetSupplierCreditSettings(selectedOperator);
                if (!supplier.IsActive || string.IsNullOrWhiteSpace(supplier.SupplierNumber) || supplier.RequestedCreditAmountDzd <= 0) continue;
                // A request sent less than 12 hours ago blocks another one for that operator, even
                // while the balance stays low.
                if (supplier.LastAutomaticRequestAt.HasValue && DateTime.Now - supplier.LastAutomaticRequestAt.Value < TimeSpan.FromHours(12)) continue;
                // Operators served through ADB, without a resolvable serial port, or without a
                // default PIN are skipped, as SMS here goes over a serial port.
                if (UsesAdbForOperator(selectedOperator)) continue;
                if (!TryResolvePortForOperator(selectedOperator, out var portName, out _)) continue;
                var pin = GetDefaultPinForOperator(selectedOperator);
                if (string.IsNullOrWhiteSpace(pin)) continue;

                var balanceText = await TryGetSoldCreditsAsync(portName, selectedOperator, pin);
                if (!TryExtractBalanceAmount(selectedOperator, balanceText, out var balance)) continue;
                // A balance back at or above the threshold clears the stamp, so the next drop
                // below it can trigger a request at once.
                if (balance >= supplier.MinimumBalanceDzd)
                {
                    supplier.LastAutomaticRequestAt = null;
                    UssdSettingsStore.Save(ussdSettings);
                    continue;
                }

                // Amounts are written with invariant culture and at most two decimals, e.g. 2000
                // as "2000" and 800.5 as "800.5".
                var message = (supplier.RequestSmsText ?? string.Empty)
                    .Replace("{amount}", supplier.RequestedCreditAmountDzd.ToString("0.##", CultureInfo.InvariantCulture))
                    .Replace("{operator}", selectedOperator)
                    .Replace("{balance}", balance.ToString("0.##", CultureInfo.InvariantCulture));
                if (string.IsNullOrWhiteSpace(message)) continue;

                // If sending throws, the stamp is not set and the catch below ends the loop, so
                // remaining operators wait for the next check and this one is retried then.
                await SendSmsAsync(portName, supplier.SupplierNumber.Trim(), message, selectedOperator, "Demande crédit automatique");
                supplier.LastAutomaticRequestAt = DateTime.Now;
                UssdSettingsStore.Save(ussdSettings);
            }
        }
        catch
        {
            // Ne jamais perturber le scanner du modem client à cause du fournisseur.
        }
        finally
        {
            isAutomaticCreditRequestRunning=false;
        }
    }

    /// <summary>
    /// Returns the object stored in ussdSettings itself, so changes made to it are kept by the next
    /// UssdSettingsStore.Save(ussdSettings). Any other operator name throws.
    /// </summary>
    private SupplierCreditSettings GetSupplierCreditSettings(string selectedOperator) => selectedOperator switch
    {
        "MOBILIS" => ussdSettings.MobilisSupplierCredit,
        "OOREDOO" => ussdSettings.OoredooSupplierCredit,
        "DJEZZY" => ussdSettings.DjezzySupplierCredit,
        _ => throw new ArgumentOutOfRangeException(nameof(selectedOperator))
    };

    /// <summary>
    /// Returns false for empty text or text containing "unable". Otherwise the amount is taken by
    /// operator-specific rules first, then as the first number followed by DZD, DA or dinar.
    /// </summary>
    private bool TryExtractBalanceAmount(string selectedOperator, string? balanceText, out decimal balance)
    {
        balance=0;
        if(string.IsNullOrWhiteSpace(balanceText)||balanceText.Contains("unable",StringComparison.OrdinalIgnoreCase))return false;
        if(string.Equals(selectedOperator,"MOBILIS",StringComparison.OrdinalIgnoreCase))
        {
            // Finds the label of the configured MOBILIS supplier code; with no match the default
            // entry gives a null label and this step is skipped.
            var supplierLabel=UssdSettingsStore.MobilisFournisseurs.FirstOrDefault(item=>string.Equals(item.Value,ussdSettings.MobilisFournisseurCode,StringComparison.OrdinalIgnoreCase)).Label;
            if(!string.IsNullOrWhiteSpace(supplierLabel))
            {
                // Looks for the amount right after that label, as in "<label> : 1500,50 DA", which
                // gives 1500.50.
                var supplierMatch=Regex.Match(balanceText,"\\b"+Regex.Escape(supplierLabel)+"\\s*(?:est)?\\s*[:=]?\\s*\"?(?<amount>\\d+(?:[\\.,]\\d+)?)\"?\\s*(?:DZD|DA|dinar)",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
                if(TryParseDzd(supplierMatch.Groups["amount"].Value,out balance))return true;
            }
        }
        // The OOREDOO balance text holds only its dinar amounts (ExtractOoredooDinarAmounts), e.g.
        // "3500.00", so the first one is taken.
        if(string.Equals(selectedOperator,"OOREDOO",StringComparison.OrdinalIgnoreCase)&&TryParseDzd(balanceText.Split('|')[0].Trim(),out balance))return true;
        // With no match the group value is empty, TryParseDzd fails and the method returns false.
        var match=Regex.Match(balanceText,"(?<amount>\\d+(?:[\\.,]\\d+)?)\\s*(?:DZD|DA|dinar)",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
        return TryParseDzd(match.Groups["amount"].Value,out balance);
    }

    /// <summary>
    /// Treats a comma as the decimal mark with invariant culture; null becomes empty and fails.
    /// "1500,50" gives 1500.50, while "1,500.00" becomes "1.500.00" and fails.
    /// </summary>
    private static bool TryParseDzd(string? value,out decimal amount)
    {
        return decimal.TryParse((value??string.Empty).Replace(',','.'),NumberStyles.Number,CultureInfo.InvariantCulture,out amount);
    }

    /// <summary>
    /// Edits the three supplier settings in one modal grid and writes them back only on Enregistrer
    /// after validation.
    /// </summary>
    private void ShowSupplierCreditSettingsDialog()
    {
        using var dialog=new Form{Width=900,Height=520,Text="Fournisseurs et demande automatique de crédit",FormBorderStyle=FormBorderStyle.FixedDialog,StartPosition=FormStartPosition.CenterParent,MinimizeBox=false,MaximizeBox=false};
        dialog.Controls.Add(new Label{Left=12,Top=12,Width=860,Height=35,Text="Si le solde est inférieur au seuil, une demande SMS est envoyée une seule fois. Une nouvelle demande est autorisée après retour du solde au-dessus du seuil. Variables : {amount}, {operator}, {balance}."});
        // Each tuple ties a settings object to its row controls so the save loop below can write
        // the values back.
        var rows=new List<(SupplierCreditSettings Settings,CheckBox Active,TextBox Number,NumericUpDown MinBalance,NumericUpDown RequestAmount,TextBox Message)>();
        var y=58;
        foreach(var op in new[]{"MOBILIS","OOREDOO","DJEZZY"})
        {
            var settings=GetSupplierCreditSettings(op);
            dialog.Controls.Add(new Label{Left=12,Top=y+3,Width=75,Text=op});
            var active=new CheckBox{Left=90,Top=y,Width=52,Text="Actif",Checked=settings.IsActive};
            var number=new TextBox{Left=148,Top=y,Width=130,Text=settings.SupplierNumber??string.Empty};SetPlaceholder(number,"N° fournisseur");
            // Stored values are clamped to the control's 1 to 10,000,000 range before assignment,
            // since NumericUpDown throws for a value outside Minimum and Maximum.
            var threshold=new NumericUpDown{Left=285,Top=y,Width=95,Minimum=1,Maximum=10000000,DecimalPlaces=2,Value=Math.Min(10000000,Math.Max(1,settings.MinimumBalanceDzd))};
            // An unset request amount of 0 is shown as 2000; saving then stores the shown value.
            var amount=new NumericUpDown{Left=387,Top=y,Width=95,Minimum=1,Maximum=10000000,DecimalPlaces=2,Value=Math.Min(10000000,Math.Max(1,settings.RequestedCreditAmountDzd==0?2000:settings.RequestedCreditAmountDzd))};
            var message=new TextBox{Left=489,Top=y,Width=385,Height=48,Multiline=true,Text=settings.RequestSmsText??string.Empty};
            dialog.Controls.Add(active);dialog.Controls.Add(number);dialog.Controls.Add(threshold);dialog.Controls.Add(amount);dialog.Controls.Add(message);
            rows.Add((settings,active,number,threshold,amount,message));
            // Each operator row is 92 pixels high, placing rows at 58, 150 and 242, below the
            // column headers at 42.
            y+=92;
        }
        dialog.Controls.Add(new Label{Left=285,Top=42,Width=95,Text="Seuil DA"});dialog.Controls.Add(new Label{Left=387,Top=42,Width=95,Text="Demande DA"});dialog.Controls.Add(new Label{Left=489,Top=42,Width=250,Text="Texte SMS au fournisseur"});
        var ok=new Button{Left=690,Top=410,Width=88,Text="Enregistrer",DialogResult=DialogResult.OK};var cancel=new Button{Left=786,Top=410,Width=88,Text="Annuler",DialogResult=DialogResult.Cancel};
        dialog.Controls.Add(ok);dialog.Controls.Add(cancel);dialog.AcceptButton=ok;dialog.CancelButton=cancel;
        if(dialog.ShowDialog(this)!=DialogResult.OK)return;
        // Every row is checked before any is changed, so a refused save leaves the settings as they were.
        if(rows.Any(row=>row.Active.Checked&&string.IsNullOrWhiteSpace(row.Number.Text))){MessageBox.Show("Chaque fournisseur actif doit avoir un numéro SMS.","Fournisseurs",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
        foreach(var row in rows)
        {
            row.Settings.IsActive=row.Active.Checked;
            row.Settings.SupplierNumber=row.Number.Text.Trim();
            row.Settings.MinimumBalanceDzd=row.MinBalance.Value;
            row.Settings.RequestedCreditAmountDzd=row.RequestAmount.Value;
            row.Settings.RequestSmsText=row.Message.Text.Trim();
        }
        UssdSettingsStore.Save(ussdSettings);
    }

    /// <summary>
    /// Sends one text-mode SMS over a freshly opened serial port on a pool thread. Any step without
    /// the expected reply throws, and the exception reaches the caller.
    /// </summary>
    private async Task SendSmsAsync(string portName, string phoneNumber, string message, string? selectedOperator = null, string messageType = "Manuel")
    {
        await Task.Run(() =>
        {
            using var port = new SerialPort
            {
                PortName = portName,
                BaudRate = 115200,
                Parity = Parity.None,
                DataBits = 8,
                StopBits = StopBits.One,
                Encoding = System.Text.Encoding.ASCII,
                NewLine = "\r",
                ReadTimeout = 20000,
                WriteTimeout = 20000
            };

            port.Open();
            // Stale bytes are dropped so earlier unsolicited output is not read as the reply to
            // AT.
            port.DiscardInBuffer();
            port.DiscardOutBuffer();

            var at = SendAtCommand(port, "AT");
            if (string.IsNullOrEmpty(at) || !at.Contains("OK"))
                throw new InvalidOperationException("Modem did not respond correctly to AT command. Response: " + at);

            // Verbose error reporting makes failures arrive as readable +CME ERROR text inside the
            // exception messages.
            at = SendAtCommand(port, "AT+CMEE=2");
            if (string.IsNullOrEmpty(at) || !at.Contains("OK"))
                throw new InvalidOperationException("Failed to enable error reporting. Response: " + at);

            at = SendAtCommand(port, "AT+CSCS=\"GSM\"");
            if (string.IsNullOrEmpty(at) || !at.Contains("OK"))
                throw new InvalidOperationException("Failed to set character set GSM. Response: " + at);

            at = SendAtCommand(port, "AT+CMGF=1");      // text mode
            if (string.IsNullOrEmpty(at) || !at.Contains("OK"))
                throw new InvalidOperationException("Failed to set SMS text mode. Response: " + at);

            // Quotes and line breaks are removed so the number cannot end the quoted argument or
            // the command early.
            var safePhoneNumber = (phoneNumber ?? string.Empty).Replace("\"", string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty);
            at = SendAtCommand(port, $"AT+CMGS=\"{safePhoneNumber}\"");
            // The ">" prompt means the modem is waiting for the message body.
            if (string.IsNullOrEmpty(at) || !at.Contains(">"))
                throw new InvalidOperationException("Modem did not prompt for SMS text. Response: " + at);

            // Character 26 is Ctrl-Z, which ends the body and asks the modem to send in text mode.
            port.Write(message + char.ConvertFromUtf32(26));

            // wait for +CMGS:<id> and OK
            var resp = WaitForResponse(port, timeoutMs: 30000, expectedToken: "+CMGS:");
            if (string.IsNullOrEmpty(resp))
                // also check plain "OK" if +CMGS isn't present
                resp = port.ReadExisting();

            if (string.IsNullOrEmpty(resp) || !resp.Contains("OK"))
                throw new InvalidOperationException("Failed to send SMS. Response: " + resp);
        });

        // Reached only after the modem confirmed the send, so failed messages are never logged
        // here.
        SentSmsStore.Add(selectedOperator, portName, phoneNumber, message, messageType);
    }

    /// <summary>
    /// Shows the operator's latest USSD text and asks for the next code. Returns the trimmed input,
    /// which may be empty, or null when Stop or the close box is used. Being static, it opens
    /// without an owner window.
    /// </summary>
    private static string? PromptForUssdStep(string title, string responseText, string prompt, string defaultValue)
    {
        using var dialog = new Form
        {
            Width = 640,
            Height = 430,
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false
        };

        var responseLabel = new Label { Left = 12, Top = 12, Width = 600, Text = "Operator response:" };
        var responseBox = new TextBox
        {
            Left = 12,
            Top = 32,
            Width = 600,
            Height = 220,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Text = responseText
        };
        var promptLabel = new Label { Left = 12, Top = 262, Width = 600, Text = prompt };
        var inputBox = new TextBox { Left = 12, Top = 282, Width = 600, Text = defaultValue };

        var okButton = new Button { Text = "Send Code", Left = 437, Width = 85, Top = 320, DialogResult = DialogResult.OK };
        var cancelButton = new Button { Text = "Stop", Left = 527, Width = 85, Top = 320, DialogResult = DialogResult.Cancel };

        dialog.Controls.Add(responseLabel);
        dialog.Controls.Add(responseBox);
        dialog.Controls.Add(promptLabel);
        dialog.Controls.Add(inputBox);
        dialog.Controls.Add(okButton);
        dialog.Controls.Add(cancelButton);
        dialog.AcceptButton = okButton;
        dialog.CancelButton = cancelButton;

        return dialog.ShowDialog() == DialogResult.OK ? inputBox.Text.Trim() : null;
    }
}
