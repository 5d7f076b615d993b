/*
 * Runs the main form's operator actions and keeps its phonebook. The DJEZZY, MOBILIS and OOREDOO
 * send paths follow the same order: readiness check, operator selection, copying the selected
 * client's number into phoneTextBox, reading the PIN and port, filling a USSD template and asking
 * for confirmation. The command then goes through an ADB device or the modem port, and the result
 * is shown in a dialog or passed to the sold-comparison helper. The phonebook code shares
 * phonebookEntries and editingPhonebookIndex with the rest of the form. It also parses import
 * lines into entries and normalizes numbers so that stored numbers can be compared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace FlexyUSSDWindows
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Sends the DJEZZY activation code and shows the operator's reply with any offer lines it
        /// contains. It stops with a warning if the phone or PIN is missing or no port resolves. It
        /// stops silently if the template is empty or the user cancels the confirmation.
        /// </summary>
        private async System.Threading.Tasks.Task SendDjezzyActivationAsync()
        {
            if (!EnsureRechargeActionsReady())
            {
                return;
            }

            SelectOperatorForAction("DJEZZY");
            // A selected phonebook entry overrides whatever was typed: its number is written into
            // phoneTextBox, which is read on the next line.
            var selectedClient = GetSelectedPhonebookEntry();
            if (selectedClient != null)
            {
                SetPhoneFromClient(selectedClient);
            }

            var phone = phoneTextBox.Text.Trim();
            var pin = EnsurePinForOperator("DJEZZY");
            if (string.IsNullOrWhiteSpace(phone) || string.IsNullOrWhiteSpace(pin))
            {
                MessageBox.Show(
                    "Saisissez ou sélectionnez le numéro du client, puis le PIN DJEZZY.",
                    "DJEZZY ACTIV",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // The port is resolved even when the ADB branch is used later, so a port failure
            // blocks both paths; portName is only used by the modem branch.
            if (!TryResolvePortForOperator("DJEZZY", out var portName, out var portError))
            {
                MessageBox.Show(portError, "DJEZZY ACTIV", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Only phone and PIN fill the activation template; the amount and the last two
            // arguments are null.
            var ussd = ApplyTemplate(ussdSettings.DjezzyActivTemplate, phone, pin, null, null, null);
            if (string.IsNullOrWhiteSpace(ussd) || !ConfirmUssdSend(ussd))
            {
                return;
            }

            try
            {
                // The ADB call runs through Task.Run, so the form stays responsive while it waits.
                // The modem branch uses the port resolved above through the menu-command sender.
                var response = UsesAdbForOperator("DJEZZY")
                    ? await System.Threading.Tasks.Task.Run(() => AndroidAdbService.SendUssdAndReadVisibleResponse(ussdSettings.DjezzyAdbDeviceSerial, ussd))
                    : await SendUssdMenuCommandAsync(portName!, ussd);
                ShowOperatorResponseDialog("DJEZZY ACTIV", ussd, response);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Échec de l'activation DJEZZY : " + ex.Message, "DJEZZY ACTIV", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds a modal dialog sized by whether the cleaned reply has offer lines. With offers,
        /// the dialog grows from 385 to 545 pixels, the reply box shrinks from 245 to 150, and an
        /// offer list is added at 257. The close button moves from 330 to 494 so it stays below the
        /// list.
        /// </summary>
        private void ShowOperatorResponseDialog(string title, string ussd, string response)
        {
            var readableResponse = ExtractReadableUssdResponse(response);
            var offers = ExtractDjezzyOfferLines(readableResponse);
            var hasOffers = offers.Count > 0;

            // The using declaration disposes the dialog and its controls once ShowDialog returns.
            using var dialog = new Form
            {
                Text = title + " - Réponse opérateur",
                ClientSize = new System.Drawing.Size(650, hasOffers ? 545 : 385),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false
            };

            dialog.Controls.Add(new Label { Left = 14, Top = 14, Width = 620, Text = "Commande envoyée : " + ussd });
            dialog.Controls.Add(new Label { Left = 14, Top = 46, Width = 620, Text = "Réponse de l'opérateur :" });
            var responseBox = new TextBox
            {
                Left = 14,
                Top = 68,
                Width = 620,
                Height = hasOffers ? 150 : 245,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Text = readableResponse
            };
            dialog.Controls.Add(responseBox);

            var closeTop = 330;
            if (hasOffers)
            {
                dialog.Controls.Add(new Label { Left = 14, Top = 235, Width = 620, Text = "Menu des offres DJEZZY :" });
                var offerList = new ListBox { Left = 14, Top = 257, Width = 620, Height = 220 };
                // ListBox.Items.AddRange takes object[], so the strings are cast first.
                offerList.Items.AddRange(offers.Cast<object>().ToArray());
                dialog.Controls.Add(offerList);
                closeTop = 494;
            }

            var closeButton = new Button { Text = "Fermer", Left = 534, Top = closeTop, Width = 100, DialogResult = DialogResult.OK };
            dialog.Controls.Add(closeButton);
            // Close carries DialogResult.OK and is the accept button, so Enter also closes the
            // dialog.
            dialog.AcceptButton = closeButton;
            dialog.ShowDialog(this);
        }

        /// <summary>
        /// Splits the reply on CR and LF and drops empty pieces. It keeps a trimmed line if it
        /// starts with a 1–3 digit number followed by '.', ')', '-' or ':', or if it contains
        /// "offre" or "forfait" in any case. Case-insensitive duplicates are removed with the first
        /// kept and order preserved. For example, "1. Offre 100", "1. OFFRE 100" and "Bienvenue"
        /// give one line, "1. Offre 100". A line of only spaces trims to "" and is dropped.
        /// </summary>
        private static List<string> ExtractDjezzyOfferLines(string response)
        {
            if (string.IsNullOrWhiteSpace(response))
            {
                return new List<string>();
            }

            return response
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim())
                .Where(line => Regex.IsMatch(line, @"^\d{1,3}\s*[\.\)\-:]\s*.+") || line.Contains("offre", StringComparison.OrdinalIgnoreCase) || line.Contains("forfait", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Sends a DJEZZY transfer from the caller's template, using the phone, amount and PIN,
        /// which are all required. Unlike activation and utility commands, it has no ADB branch,
        /// and the send goes through the comparison helper.
        /// </summary>
        private async System.Threading.Tasks.Task SendDjezzyTransferAsync(string template, string title)
        {
            if (!EnsureRechargeActionsReady())
            {
                return;
            }

            SelectOperatorForAction("DJEZZY");
            var selectedClient = GetSelectedPhonebookEntry();
            if (selectedClient != null)
            {
                SetPhoneFromClient(selectedClient);
            }

            var phone = phoneTextBox.Text.Trim();
            var amount = amountTextBox.Text.Trim();
            var pin = EnsurePinForOperator("DJEZZY");
            if (string.IsNullOrWhiteSpace(phone) || string.IsNullOrWhiteSpace(amount) || string.IsNullOrWhiteSpace(pin))
            {
                MessageBox.Show("Saisissez le numéro, le montant et le PIN DJEZZY.", title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!TryResolvePortForOperator("DJEZZY", out var portName, out var portError))
            {
                MessageBox.Show(portError, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var ussd = ApplyTemplate(template, phone, pin, amount, null, null);
            if (string.IsNullOrWhiteSpace(ussd) || !ConfirmUssdSend(ussd))
            {
                return;
            }

            try
            {
                // The send is passed as a delegate, so ExecuteOperationWithSoldComparisonAsync
                // decides when it runs. It always uses SendUssdAsync on the resolved modem port.
                await ExecuteOperationWithSoldComparisonAsync(
                    portName!,
                    "DJEZZY",
                    pin,
                    () => SendUssdAsync(portName!, ussd),
                    title,
                    ussd,
                    phone,
                    amount);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Échec de la commande DJEZZY : " + ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Sends a DJEZZY command that needs no client: there is no phone or amount, and the
        /// template gets a null phone. The port is resolved before the PIN is read. The PIN itself
        /// is not checked for emptiness here, so only an empty template result stops the send.
        /// </summary>
        private async System.Threading.Tasks.Task SendDjezzyUtilityAsync(string template, string title)
        {
            if (!EnsureRechargeActionsReady())
            {
                return;
            }

            SelectOperatorForAction("DJEZZY");
            if (!TryResolvePortForOperator("DJEZZY", out var portName, out var portError))
            {
                MessageBox.Show(portError, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var pin = EnsurePinForOperator("DJEZZY");
            var ussd = ApplyTemplate(template, null, pin, null, null, null);
            if (string.IsNullOrWhiteSpace(ussd) || !ConfirmUssdSend(ussd))
            {
                return;
            }

            try
            {
                var response = UsesAdbForOperator("DJEZZY")
                    ? await System.Threading.Tasks.Task.Run(() => AndroidAdbService.SendUssdAndReadVisibleResponse(ussdSettings.DjezzyAdbDeviceSerial, ussd))
                    : await SendUssdAsync(portName, ussd);
                // The reply is cleaned and shown in a plain message box without extracting offers.
                MessageBox.Show(title + "\r\n\r\n" + ExtractReadableUssdResponse(response), "DJEZZY", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Échec de la commande DJEZZY : " + ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async void refreshAllSoldToolStripMenuItem_Click(object? sender, EventArgs e)
        {
            await RefreshAllOperatorSoldButtonsAsync();
        }

        private async void refreshMobilisSoldToolStripMenuItem_Click(object? sender, EventArgs e)
        {
            await RefreshOperatorSoldButtonAsync("MOBILIS", showMessageOnError: true);
        }

        private async void refreshOoredooSoldToolStripMenuItem_Click(object? sender, EventArgs e)
        {
            await RefreshOperatorSoldButtonAsync("OOREDOO", showMessageOnError: true);
        }

        private void exitToolStripMenuItem_Click(object? sender, EventArgs e)
        {
            Close();
        }

        private void aboutToolStripMenuItem_Click(object? sender, EventArgs e)
        {
            // ProductVersion comes from the running assembly's version information.
            var version = Application.ProductVersion;
            MessageBox.Show(
                "RECHARGE MOBILE\r\nVersion : " + version + "\r\nManage contacts, send USSD, and send SMS via modem.",
                "About",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Adds or updates a contact from the three text boxes; phone and name are required and
        /// payer may be empty. The typed phone becomes the primary number and the first entry of
        /// PhoneNumbers. Afterwards the list is refreshed, saved and the payer suggestions rebuilt,
        /// in that order, and the inputs are cleared.
        /// </summary>
        private void addPhonebookButton_Click(object? sender, EventArgs e)
        {
            var phone = phoneTextBox.Text.Trim();
            if (string.IsNullOrEmpty(phone))
            {
                MessageBox.Show("Enter a phone number.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var name = nameTextBox.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("Enter a contact name.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var payer = payerTextBox.Text.Trim();
            var entry = new PhonebookEntry
            {
                Name = name,
                Payer = payer,
                PhoneNumber = phone,
                PhoneNumbers = new List<string> { phone }
            };

            // Index -1 means no edit is in progress; the upper bound guards against an index that
            // no longer fits the list.
            if (editingPhonebookIndex >= 0 && editingPhonebookIndex < phonebookEntries.Count)
            {
                // Editing replaces the whole entry object, so the send history and the flags are
                // copied over by hand; without this, saving an edit would reset them.
                entry.LastSentAmount = phonebookEntries[editingPhonebookIndex].LastSentAmount;
                entry.LastSentDateTime = phonebookEntries[editingPhonebookIndex].LastSentDateTime;
                entry.TotalSentAmount = phonebookEntries[editingPhonebookIndex].TotalSentAmount;
                entry.IsPayer = phonebookEntries[editingPhonebookIndex].IsPayer;
                entry.RechargeFeeExempt = phonebookEntries[editingPhonebookIndex].RechargeFeeExempt;
                // The old entry's other numbers are appended after the new phone unless they
                // compare equal to it. GetComparablePhoneNumber makes "+213661234567" match
                // "0661234567", so changing the format of the primary number does not leave a
                // duplicate.
                entry.PhoneNumbers.AddRange(GetClientPhoneNumbers(phonebookEntries[editingPhonebookIndex])
                    .Where(number => !string.Equals(GetComparablePhoneNumber(number), GetComparablePhoneNumber(phone), StringComparison.OrdinalIgnoreCase)));
                phonebookEntries[editingPhonebookIndex] = entry;
                // Resets edit mode and restores the button label, so the next click appends
                // instead of replacing.
                editingPhonebookIndex = -1;
                addPhonebookButton.Text = "Add";
            }
            else
            {
                phonebookEntries.Add(entry);
            }
            RefreshPhonebookList(phonebookEntries);
            SavePhonebook();
            RefreshDeclaredPayerSuggestions();

            nameTextBox.Clear();
            payerTextBox.Clear();
            phoneTextBox.Clear();
        }

        /// <summary>
        /// Parses one import line, trying three forms in order. First come "Name:"/"Mobile:"
        /// fields. Next comes a name and phone split at the first ';', '|', ',' or tab. Last is a
        /// bare ten-digit phone named "Imported " plus the number. Blank lines and lines starting
        /// with "#" or "//" are rejected.
        /// </summary>
        private static bool TryParseDatPhonebookLine(string line, out PhonebookEntry? entry)
        {
            entry = null;
            if (string.IsNullOrWhiteSpace(line))
            {
                return false;
            }

            var trimmed = line.Trim();
            if (trimmed.StartsWith("#", StringComparison.Ordinal) || trimmed.StartsWith("//", StringComparison.Ordinal))
            {
                return false;
            }

            // The structured form is cut where its Mobile field starts, so each anchored field
            // pattern reads its own part, e.g. "Name: ALI; Mobile: 0661234567".
            var fields = Regex.Match(trimmed, @"^(?<name>.*?)[\s;|,]*(?<mobile>\bMobile\s*[:=].*)$", RegexOptions.IgnoreCase);
            if (TryExtractDatFieldValue(fields.Groups["name"].Value, "Name", out var nameValue)
                && TryExtractDatFieldValue(fields.Groups["mobile"].Value, "Mobile", out var mobileValue)
                && TryCreateDatEntryFromFields(nameValue, mobileValue, out var structuredEntry)
                && structuredEntry is not null)
            {
                entry = structuredEntry;
                return true;
            }

            // Only the first occurrence of each separator is tried; a separator at the start or
            // end is skipped. The right side is tested for a phone first: "ALI;0661234567" and
            // "0661234567;ALI" both give name ALI, and "ALI;0661234567;x" still finds the number
            // on the right.
            foreach (var separator in new[] { ';', '|', ',', '\t' })
            {
                var separatorIndex = trimmed.IndexOf(separator);
                if (separatorIndex <= 0 || separatorIndex >= trimmed.Length - 1)
                {
                    continue;
                }

                var left = trimmed.Substring(0, separatorIndex).Trim();
                var right = trimmed.Substring(separatorIndex + 1).Trim();

                if (TryExtractTenDigitPhone(right, out var rightPhone) && !string.IsNullOrWhiteSpace(left))
                {
                    entry = new PhonebookEntry
                    {
                        Name = left,
                        PhoneNumber = rightPhone
                    };
                    return true;
                }

                if (TryExtractTenDigitPhone(left, out var leftPhone) && !string.IsNullOrWhiteSpace(right))
                {
                    entry = new PhonebookEntry
                    {
                        Name = right,
                        PhoneNumber = leftPhone
                    };
                    return true;
                }
            }

            if (!TryExtractTenDigitPhone(trimmed, out var onlyPhone))
            {
                return false;
            }

            entry = new PhonebookEntry
            {
                Name = "Imported " + onlyPhone,
                PhoneNumber = onlyPhone
            };
            return true;
        }

        /// <summary>
        /// Succeeds only if the trimmed name is non-blank and the mobile text holds a ten-digit
        /// run.
        /// </summary>
        private static bool TryCreateDatEntryFromFields(string? nameValue, string? mobileValue, out PhonebookEntry? entry)
        {
            entry = null;
            var customerName = nameValue?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(customerName))
            {
                return false;
            }

            if (!TryExtractTenDigitPhone(mobileValue, out var phone))
            {
                return false;
            }

            entry = new PhonebookEntry
            {
                Name = customerName,
                PhoneNumber = phone
            };
            return true;
        }

        /// <summary>
        /// The field name is escaped, so it is matched literally and case-insensitively. It must
        /// open the text, optionally after whitespace, and be followed by ':' or '='. The trimmed
        /// remainder is returned: "Name = ALI" gives "ALI", and "Name:" succeeds with an empty
        /// value.
        /// </summary>
        private static bool TryExtractDatFieldValue(string text, string fieldName, out string value)
        {
            value = string.Empty;
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(fieldName))
            {
                return false;
            }

            var match = Regex.Match(text, @"^\s*" + Regex.Escape(fieldName) + @"\s*[:=]\s*(.*)$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return false;
            }

            value = match.Groups[1].Value.Trim();
            return true;
        }

        /// <summary>
        /// Takes the first run of exactly ten digits not touching other digits. "tel 0661234567."
        /// gives 0661234567. "213661234567" fails because its digits run to twelve, and "0661 23 45
        /// 67" fails because the spaces break the run.
        /// </summary>
        private static bool TryExtractTenDigitPhone(string? value, out string phone)
        {
            phone = string.Empty;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var match = Regex.Match(value, @"(?<!\d)(\d{10})(?!\d)");
            if (!match.Success)
            {
                return false;
            }

            phone = match.Groups[1].Value;
            return true;
        }

        /// <summary>
        /// The length test counts a kept leading '+', so "+12345" passes and "12345" does not.
        /// </summary>
        private static bool LooksLikePhoneNumber(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var normalized = NormalizePhoneNumber(value);

            return normalized.Length >= 6;
        }

        /// <summary>
        /// Keeps only digits and re-adds '+' if the trimmed input started with one; text with no
        /// digits gives "". Example: "+213 661-23-45-67" becomes "+213661234567".
        /// </summary>
        private static string NormalizePhoneNumber(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var trimmed = value.Trim();
            var hasLeadingPlus = trimmed.StartsWith("+", StringComparison.Ordinal);
            var digitsOnly = new string(trimmed.Where(char.IsDigit).ToArray());
            if (string.IsNullOrEmpty(digitsOnly))
            {
                return string.Empty;
            }

            return hasLeadingPlus ? "+" + digitsOnly : digitsOnly;
        }

        /// <summary>
        /// Drops any '+' and rewrites a 12-digit number starting with 213 into local form:
        /// "+213661234567" gives "0661234567". Other lengths pass through digits-only.
        /// </summary>
        private static string GetComparablePhoneNumber(string? value)
        {
            var normalized = NormalizePhoneNumber(value ?? string.Empty).TrimStart('+');
            if (normalized.Length == 12 && normalized.StartsWith("213", StringComparison.Ordinal))
            {
                return "0" + normalized.Substring(3);
            }

            return normalized;
        }

        /// <summary>
        /// Only a normalized 10-digit number starting with '0' is grouped 4-2-2-2, so "0661234567"
        /// shows as "0661 23 45 67". Anything else, including a '+'-prefixed number, is returned
        /// exactly as passed, without normalization.
        /// </summary>
        private static string FormatPhoneNumberForDisplay(string? value)
        {
            var normalized = NormalizePhoneNumber(value ?? string.Empty);
            if (normalized.Length != 10 || normalized[0] != '0')
            {
                return value ?? string.Empty;
            }

            return $"{normalized[..4]} {normalized.Substring(4, 2)} {normalized.Substring(6, 2)} {normalized.Substring(8, 2)}";
        }

        /// <summary>
        /// Returns the primary number followed by PhoneNumbers, with blanks skipped and each one
        /// normalized. Duplicates are removed after normalization, so "0661 23 45 67" and
        /// "0661234567" merge, while "+213661234567" and "0661234567" stay separate. A null client
        /// gives an empty list.
        /// </summary>
        private static List<string> GetClientPhoneNumbers(PhonebookEntry? client)
        {
            if (client == null)
            {
                return new List<string>();
            }

            return new[] { client.PhoneNumber }
                .Concat(client.PhoneNumbers ?? new List<string>())
                .Where(number => !string.IsNullOrWhiteSpace(number))
                .Select(NormalizePhoneNumber)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Writes the whole phonebookEntries list as indented UTF-8 JSON into a timestamped file
        /// and returns its path. The reason is reduced to letters, digits and hyphens: "before
        /// import!" becomes "beforeimport", and a reason left empty becomes "backup". Two calls
        /// with the same reason within one second produce the same name, and File.WriteAllText
        /// overwrites the first.
        /// </summary>
        private string CreatePhonebookBackup(string reason)
        {
            var backupDir = GetPhonebookBackupDirectory();
            Directory.CreateDirectory(backupDir);
            var safeReason = string.IsNullOrWhiteSpace(reason)
                ? "backup"
                : new string(reason.Where(ch => char.IsLetterOrDigit(ch) || ch == '-').ToArray());
            if (string.IsNullOrWhiteSpace(safeReason))
            {
                safeReason = "backup";
            }

            var fileName = $"phonebook-{DateTime.Now:yyyyMMdd-HHmmss}-{safeReason}.json";
            var backupPath = Path.Combine(backupDir, fileName);
            var json = JsonSerializer.Serialize(phonebookEntries, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(backupPath, json, System.Text.Encoding.UTF8);
            return backupPath;
        }

        private static string GetPhonebookBackupDirectory()
        {
            return Path.Combine(ApplicationDataPaths.GetDataDirectory(), "phonebook-backups");
        }

        private async void mobilisSoldButton_Click(object? sender, EventArgs e)
        {
            await RefreshOperatorSoldButtonAsync("MOBILIS", showMessageOnError: true);
        }

        private async void ooredooSoldButton_Click(object? sender, EventArgs e)
        {
            await RefreshOperatorSoldButtonAsync("OOREDOO", showMessageOnError: true);
        }

        /// <summary>
        /// Opens a resizable dialog of OOREDOO offer buttons in four groups. Each offer pairs a
        /// label with the number passed to ActivateOoredooOfferAsync. The "Offre libre" button
        /// carries no number and calls ActivateOoredooFreeOfferAsync instead.
        /// </summary>
        private void ooredooActivButton_Click(object? sender, EventArgs e)
        {
            if (!EnsureRechargeActionsReady())
            {
                return;
            }

            SelectOperatorForAction("OOREDOO");
            (string Title, (string Text, int Offer)[] Offers)[] groups =
            {
                (
                    "OOREDOO CLASSIC",
                    new[]
                    {
                        ("Classic 1000", 18),
                        ("Classic 2000", 19),
                        ("Maxy Hadra 1000", 15)
                    }),
                (
                    "OOREDOO 500",
                    new[]
                    {
                        ("Ooredoo 500", 39),
                        ("Ooredoo 1000", 8),
                        ("Ooredoo 1500", 10),
                        ("Ooredoo 2000", 9),
                        ("Ooredoo 2500", 32)
                    }),
                (
                    "OOREDOO DIMA",
                    new[]
                    {
                        ("Dima 1200", 8),
                        ("Dima 1500", 10),
                        ("Dima 2000", 9),
                        ("Dima 2500", 17),
                        ("Dima 500 (15J)", 27),
                        ("Dima 750 (14J)", 1)
                    }),
                (
                    "OOREDOO GOLD",
                    new[]
                    {
                        ("Gold 1000", 8),
                        ("Gold 1500", 10),
                        ("Gold 2000", 9),
                        ("Gold 2500", 32)
                    })
            };

            using var dialog = new Form
            {
                ClientSize = new System.Drawing.Size(920, 640),
                MinimumSize = new System.Drawing.Size(800, 560),
                Text = "OOREDOO ACTIV",
                FormBorderStyle = FormBorderStyle.Sizable,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = true
            };
            var title = new Label
            {
                Dock = DockStyle.Top,
                Height = 56,
                Text = "OOREDOO ACTIV",
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Bold)
            };
            var groupsLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12),
                ColumnCount = 2,
                RowCount = 2
            };
            groupsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            groupsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            groupsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            groupsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

            // Groups go into a 2×2 grid in row-major order: index 0 at (0,0), 1 at (1,0), 2 at
            // (0,1) and 3 at (1,1), which exactly fills the four cells.
            for (var groupIndex = 0; groupIndex < groups.Length; groupIndex++)
            {
                var group = groups[groupIndex];
                var groupBox = new GroupBox
                {
                    Dock = DockStyle.Fill,
                    Margin = new Padding(8),
                    Padding = new Padding(10),
                    Text = group.Title,
                    Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold)
                };
                // Only the "OOREDOO 500" group gets the three bundle buttons, the free-offer button
                // and a three-column grid.
                var isOoredoo500Group = string.Equals(group.Title, "OOREDOO 500", StringComparison.Ordinal);
                // Offers are widened to int? so the free-offer button can be stored in the same
                // list with a null number.
                var buttonItems = group.Offers
                    .Select(offer => (Text: offer.Text, Offer: (int?)offer.Offer))
                    .ToList();
                if (isOoredoo500Group)
                {
                    buttonItems.Add(("500 x6 - 2500 DA", 40));
                    buttonItems.Add(("500 x9 - 3500 DA", 41));
                    buttonItems.Add(("500 x12 - 4500 DA", 42));
                    buttonItems.Add(("Offre libre", null));
                }
                var columns = isOoredoo500Group ? 3 : 2;
                // Ceiling division: OOREDOO 500 has 5 + 4 = 9 buttons, giving 3 rows of 3. CLASSIC
                // has 3 buttons, giving (3 + 1) / 2 = 2 rows of 2, and DIMA's 6 buttons give 3
                // rows.
                var rows = (buttonItems.Count + columns - 1) / columns;
                var grid = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    Padding = new Padding(8),
                    ColumnCount = columns,
                    RowCount = rows
                };
                for (var column = 0; column < columns; column++)
                {
                    grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / columns));
                }
                for (var row = 0; row < rows; row++)
                {
                    grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F / rows));
                }

                for (var itemIndex = 0; itemIndex < buttonItems.Count; itemIndex++)
                {
                    var offer = buttonItems[itemIndex];
                    var offerButton = new Button
                    {
                        Dock = DockStyle.Fill,
                        Margin = new Padding(6),
                        Text = offer.Text,
                        Font = new System.Drawing.Font("Segoe UI", isOoredoo500Group ? 9F : 10F),
                        UseVisualStyleBackColor = true
                    };
                    // offer and offerButton are declared inside the loop, so each handler captures
                    // its own pair. The button is disabled while the activation runs, which blocks
                    // repeat clicks, and the finally block re-enables it even when the activation
                    // throws.
                    offerButton.Click += async (_, _) =>
                    {
                        offerButton.Enabled = false;
                        try
                        {
                            if (offer.Offer.HasValue)
                            {
                                await ActivateOoredooOfferAsync(offer.Offer.Value, offer.Text);
                            }
                            else
                            {
                                await ActivateOoredooFreeOfferAsync();
                            }
                        }
                        finally
                        {
                            offerButton.Enabled = true;
                        }
                    };
                    // Cells are filled row by row: item 4 in a 3-column grid lands at column 1,
                    // row 1.
                    grid.Controls.Add(offerButton, itemIndex % columns, itemIndex / columns);
                }

                groupBox.Controls.Add(grid);
                groupsLayout.Controls.Add(groupBox, groupIndex % 2, groupIndex / 2);
            }

            // The Fill layout is added before the Top title. WinForms docks in reverse z-order, so
            // the title takes its strip first and the grid fills the rest; adding them the other
            // way round would place the grid under the title.
            dialog.Controls.Add(groupsLayout);
            dialog.Controls.Add(title);
            dialog.ShowDialog(this);
        }

        private async void mobilisFactureButton_Click(object? sender, EventArgs e)
        {
            await SendMobilisTemplateUssdAsync(ussdSettings.MobilisRechargeTemplate, "MOBILIS FACTURE sent");
        }

        private async void mobilisActivButton_Click(object? sender, EventArgs e)
        {
            await SendMobilisTemplateUssdAsync(ussdSettings.MobilisActivTemplate, "MOBILIS ACTIV sent");
        }

        /// <summary>
        /// Sends a MOBILIS template with phone, PIN, amount and the configured fournisseur code.
        /// Unlike the DJEZZY paths, it reads the operator and port from the combo boxes and
        /// requires all four inputs. It checks the port against the operator, and an unconfigured
        /// template shows an error instead of returning silently.
        /// </summary>
        private async System.Threading.Tasks.Task SendMobilisTemplateUssdAsync(string template, string successTitle)
        {
            if (!EnsureRechargeActionsReady())
            {
                return;
            }

            SelectOperatorForAction("MOBILIS");
            // The operator name is read from the combo box after SelectOperatorForAction, and that
            // text is used for the PIN lookup and the port check.
            var operatorName = operatorComboBox.Text;
            var pin = EnsurePinForOperator(operatorName);

            var selectedClient = GetSelectedPhonebookEntry();
            if (selectedClient != null)
            {
                SetPhoneFromClient(selectedClient);
            }

            var portName = portComboBox.Text;
            var phone = phoneTextBox.Text.Trim();
            var amount = amountTextBox.Text.Trim();

            if (string.IsNullOrEmpty(portName) || string.IsNullOrEmpty(phone) || string.IsNullOrEmpty(amount) || string.IsNullOrEmpty(pin))
            {
                MessageBox.Show("Please select a port and enter phone number, PIN, and amount.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!EnsurePortMatchesOperator(operatorName))
            {
                return;
            }

            // The port is read again after EnsurePortMatchesOperator, so the send uses whatever
            // the combo box holds once that check returns.
            portName = portComboBox.Text;
            var ussd = ApplyTemplate(template, phone, pin, amount, null, ussdSettings.MobilisFournisseurCode);
            if (string.IsNullOrEmpty(ussd))
            {
                MessageBox.Show("Mobilis command is not configured.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (!ConfirmUssdSend(ussd))
            {
                return;
            }

            try
            {
                await ExecuteOperationWithSoldComparisonAsync(
                    portName,
                    operatorName,
                    pin,
                    () => SendUssdAsync(portName, ussd),
                    successTitle,
                    ussd,
                    phone,
                    amount);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to send USSD: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
