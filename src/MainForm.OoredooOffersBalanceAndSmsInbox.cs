/*
 * Drives USSD and SMS work on a serial modem for the main form: browsing and buying offers from
 * the paged *585* menu, quick-amount and offer-number recharges, balance ("sold") checks, and
 * moving the SIM inbox into an archive. The offers path reads up to five menu pages, turns their
 * numbered lines into buttons, and replays the whole menu walk from the root for each purchase,
 * since a button only keeps its page index and option code. The "MOBILIS" balance check sends a
 * USSD and then polls the SIM inbox, gathering new balance SMS fragments until a complete message
 * is assembled; the other operators use the USSD reply directly. Inbox access is serialized by
 * smsInboxOperationGate, and work on the "MOBILIS" inbox also takes mobilisSoldCheckGate first,
 * always in that order, so the timer's archiving cannot delete messages while a balance check is
 * polling. Each inbox read lists every SIM message with AT commands, archives the batch, then
 * deletes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace FlexyUSSDWindows;

public partial class MainForm : Form
{
    /// <summary>
    /// Reads the root *585* menu, then always asks for two more pages with "0", then keeps sending
    /// "0" while the last reply still advertises more pages, stopping at five replies. For example,
    /// if the third reply contains "plus" and a 0, a fourth page is read; if the fourth does too, a
    /// fifth; the cap ends the loop there.
    /// </summary>
    private async void ooredooOffersButton_Click(object? sender, EventArgs e)
    {
        if (!EnsureRechargeActionsReady())
        {
            return;
        }

        SelectOperatorForAction("OOREDOO");

        var selectedOperator = operatorComboBox.Text;
        // A selected phonebook entry overwrites the phone field before the field is read, so the
        // contact wins over typed text.
        var selectedPhonebookEntry = GetSelectedPhonebookEntry();
        if (selectedPhonebookEntry != null)
        {
            SetPhoneFromClient(selectedPhonebookEntry);
        }
        var portName = portComboBox.Text;
        var phoneNumber = phoneTextBox.Text.Trim();
        var pin = EnsurePinForOperator(selectedOperator);
        if (string.IsNullOrEmpty(portName) || string.IsNullOrEmpty(phoneNumber) || string.IsNullOrEmpty(pin))
        {
            MessageBox.Show(
                "Please select a port and choose a phone (or select a phonebook contact). PIN is auto-filled for Ooredoo.",
                "Validation",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        if (!EnsurePortMatchesOperator(selectedOperator))
        {
            return;
        }

        // The port is read again after the operator check, so the command goes to whatever the
        // combo box shows once that check returns.
        portName = portComboBox.Text;
        var ussd = $"*585*{phoneNumber}*{pin}#";

        try
        {
            var menus = new List<string>();
            menus.Add(await SendUssdMenuCommandAsync(portName, ussd));
            menus.Add(await SendUssdMenuCommandAsync(portName, "0"));
            menus.Add(await SendUssdMenuCommandAsync(portName, "0"));
            // menus[^1] is the newest reply; only that page decides whether another "0" is sent.
            while (menus.Count < 5 && HasOoredooMorePages(menus[^1]))
            {
                menus.Add(await SendUssdMenuCommandAsync(portName, "0"));
            }

            ShowOoredoo585MenusDialog(portName, phoneNumber, pin, ussd, menus);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Failed to send Ooredoo *585# command: {ex.Message}",
                "Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Builds a modal grid: the first three menus sit side by side in row 0, and menus 4 and 5 each
    /// span all three columns in rows 1 and 2. Every option button resends the full path through
    /// SendOoredoo585OfferAsync, so nothing depends on the USSD session that produced these menus.
    /// </summary>
    private void ShowOoredoo585MenusDialog(string portName, string phoneNumber, string pin, string rootUssd, IReadOnlyList<string> menus)
    {
        using var dialog = new Form { ClientSize = new System.Drawing.Size(1180, 680), Text = "OOREDOO *585# - Offres", MinimumSize = new System.Drawing.Size(960, 600), FormBorderStyle = FormBorderStyle.Sizable, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false };
        var status = new Label { Dock = DockStyle.Bottom, Height = 36, Padding = new Padding(12, 8, 12, 0), Text = "Choisissez une offre. L'application relance son menu, sélectionne son numéro puis confirme automatiquement par 1." };
        // Row count follows the number of pages: five menus give 3 rows, four give 2, three or
        // fewer give 1.
        var offersLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(8),
            ColumnCount = 3,
            RowCount = menus.Count > 4 ? 3 : menus.Count > 3 ? 2 : 1
        };
        for (var column = 0; column < 3; column++)
        {
            offersLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 3));
        }
        if (offersLayout.RowCount == 1)
        {
            offersLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        }
        else
        {
            // With several rows, the top row is fixed at 230 and the first full-width row at 160;
            // a third row takes the remaining height.
            offersLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 230));
            offersLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 160));
            if (offersLayout.RowCount == 3)
            {
                offersLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            }
        }
        // Shared by every button in the dialog, so one send disables the offers of all menus and
        // two purchases cannot overlap on the port.
        var allOfferButtons = new List<Button>();

        for (var menuIndex = 0; menuIndex < menus.Count; menuIndex++)
        {
            // A copy is needed because a for-loop variable is shared by every closure; without it
            // each click handler would see the final menuIndex.
            var pageNumber = menuIndex;
            // The "(0 = Plus)" suffix uses the same more-pages test as the paging loop in the
            // click handler.
            var sectionGroup = new GroupBox { Dock = DockStyle.Fill, Text = $"Menu {menuIndex + 1}{(HasOoredooMorePages(menus[menuIndex]) ? " (0 = Plus)" : string.Empty)}", Margin = new Padding(4), Padding = new Padding(7), Font = new System.Drawing.Font("Segoe UI", 10, System.Drawing.FontStyle.Bold) };
            var options = ParseOoredoo585Options(menuIndex < menus.Count ? menus[menuIndex] : string.Empty);
            // Menus 1 to 3 share a row, so they get two option columns; the full-width menus 4 and
            // 5 get three.
            var columns = menuIndex >= 3 ? 3 : 2;
            // Ceiling division with at least one row. Example: 7 options in 2 columns give (7 + 1)
            // / 2 = 4 rows, and the grid is 4 * 36 + 8 = 152 high.
            var rows = Math.Max(1, (options.Count + columns - 1) / columns);
            var optionsGrid = new TableLayoutPanel { Dock = DockStyle.Top, Height = rows * 36 + 8, Padding = new Padding(4), ColumnCount = columns, RowCount = rows };
            for (var column = 0; column < columns; column++)
            {
                optionsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
            }
            for (var row = 0; row < rows; row++)
            {
                optionsGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            }

            // The placeholder label spans every column of the single row that the minimum of 1
            // guarantees.
            if (options.Count == 0)
            {
                var noOffer = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Text = "Aucune offre détectée pour ce menu." };
                optionsGrid.Controls.Add(noOffer, 0, 0);
                optionsGrid.SetColumnSpan(noOffer, columns);
            }
            else
            {
                for (var optionIndex = 0; optionIndex < options.Count; optionIndex++)
                {
                    var currentOption = options[optionIndex];
                    var menuButton = new Button { Dock = DockStyle.Fill, Margin = new Padding(3), Text = $"{currentOption.code} - {currentOption.label}", Font = new System.Drawing.Font("Segoe UI", 8.5f), UseVisualStyleBackColor = true };
                    menuButton.Click += async (_, _) =>
                    {
                        // Buttons stay disabled for the whole replayed sequence and come back in
                        // the finally block, even when the send throws.
                        allOfferButtons.ForEach(button => button.Enabled = false);
                        status.Text = $"Envoi de l'offre {currentOption.code} depuis le Menu {pageNumber + 1}...";
                        try
                        {
                            var response = await SendOoredoo585OfferAsync(portName, rootUssd, pageNumber, currentOption.code);
                            // The log task is discarded rather than awaited, so the reply box
                            // appears without waiting for logging; Montant and Commande carry
                            // fixed "offer:" and "585,copy" markers instead of an amount.
                            _ = SaveUssdApiLogAsync(new UssdApiRequest
                            {
                                Pays = ussdSettings.ApiOrderPays,
                                Wilaya = ussdSettings.ApiOrderWilaya,
                                Partner_Code = ussdSettings.ApiOrderPartnerCode,
                                Epay_username = ussdSettings.ApiOrderUsername,
                                Epay_password = ussdSettings.ApiOrderPassword,
                                Phone_Number = phoneNumber,
                                Montant = "offer:" + currentOption.code,
                                Type = "OOREDOO",
                                NomProduit = "Ooredoo 585 offer " + currentOption.code,
                                Commande = "585,copy",
                            }, response);
                            MessageBox.Show(response, $"Ooredoo offer - Menu {pageNumber + 1} / {currentOption.code}", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        catch (Exception exception)
                        {
                            status.Text = "Échec : " + exception.Message;
                            MessageBox.Show($"Impossible d'envoyer l'offre {currentOption.code}: {exception.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        finally
                        {
                            allOfferButtons.ForEach(button => button.Enabled = true);
                        }
                    };
                    allOfferButtons.Add(menuButton);
                    // Options fill the grid row by row. Example: option index 5 in 2 columns lands
                    // in column 1, row 2.
                    optionsGrid.Controls.Add(menuButton, optionIndex % columns, optionIndex / columns);
                }
            }
            sectionGroup.Controls.Add(optionsGrid);
            // Example: menuIndex 3 goes to row 1, column 0, and menuIndex 4 to row 2; both then
            // span all three columns.
            var sectionRow = menuIndex >= 3 ? menuIndex - 2 : 0;
            var sectionColumn = menuIndex >= 3 ? 0 : menuIndex;
            offersLayout.Controls.Add(sectionGroup, sectionColumn, sectionRow);
            if (menuIndex >= 3)
            {
                offersLayout.SetColumnSpan(sectionGroup, 3);
            }
        }
        dialog.Controls.Add(offersLayout);
        dialog.Controls.Add(status);
        // ShowDialog blocks until the dialog closes, and the using declaration disposes it
        // afterwards.
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Keeps lines of the readable reply that start with one to three digits, a separator "-", "."
    /// or ":", then a label. Example: "3 - Label" gives ("3", "Label"). Lines whose code is all
    /// zeros, such as "0: Plus", are skipped because 0 is the paging key, and a four-digit code
    /// does not match because the separator must follow at most three digits.
    /// </summary>
    private static List<(string code, string label)> ParseOoredoo585Options(string response)
    {
        var options = new List<(string code, string label)>();
        foreach (var line in ExtractReadableUssdResponse(response).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = line.Trim();
            var match = Regex.Match(trimmed, @"^(?<code>\d{1,3})\s*[-.:]\s*(?<label>.+)$");
            if (!match.Success)
            {
                continue;
            }
            var code = match.Groups["code"].Value;
            var label = match.Groups["label"].Value.Trim();
            if (code.All(character => character == '0') || string.IsNullOrWhiteSpace(label))
            {
                continue;
            }
            options.Add((code, label));
        }
        return options;
    }

    /// <summary>
    /// In effect true when "plus" appears in any case together with any '0' character anywhere in
    /// the reply, even on different lines; a null reply counts as empty.
    /// </summary>
    private static bool HasOoredooMorePages(string response)
    {
        var text = response ?? string.Empty;
        return text.Contains("plus", StringComparison.OrdinalIgnoreCase) && (text.Contains("0", StringComparison.Ordinal) || text.Contains("00", StringComparison.Ordinal));
    }

    /// <summary>
    /// Replays the menu walk: the root string, one "0" per page before the wanted one, the option
    /// code, then "1" to confirm. Example: pageIndex 2 with code "4" sends root, "0", "0", "4",
    /// "1". Every reply is returned, joined by blank lines, so the message box shows the whole
    /// exchange.
    /// </summary>
    private async System.Threading.Tasks.Task<string> SendOoredoo585OfferAsync(string portName, string rootUssd, int pageIndex, string optionCode)
    {
        var replies = new List<string> { await SendUssdMenuCommandAsync(portName, rootUssd) };
        for (var page = 0; page < pageIndex; page++)
        {
            replies.Add(await SendUssdMenuCommandAsync(portName, "0"));
        }
        replies.Add(await SendUssdMenuCommandAsync(portName, optionCode));
        replies.Add(await SendUssdMenuCommandAsync(portName, "1"));
        return string.Join("\r\n\r\n", replies);
    }


    /// <summary>
    /// Each button only supplies its amount; operator, PIN and port are worked out in
    /// SendQuickAmountTransferAsync.
    /// </summary>
    private async void ooredoo1000Button_Click(object? sender, EventArgs e) => await SendQuickAmountTransferAsync("1000");
    private async void ooredoo1500Button_Click(object? sender, EventArgs e) => await SendQuickAmountTransferAsync("1500");
    private async void ooredoo2000Button_Click(object? sender, EventArgs e) => await SendQuickAmountTransferAsync("2000");
    private async void ooredoo2500Button_Click(object? sender, EventArgs e) => await SendQuickAmountTransferAsync("2500");
    private async void ooredoo500Button_Click(object? sender, EventArgs e) => await SendQuickAmountTransferAsync("500");
    private async void ooredoo1200Button_Click(object? sender, EventArgs e) => await SendQuickAmountTransferAsync("1200");

    /// <summary>
    /// The operator is chosen from the phone prefix, not from the combo box: "05" gives "OOREDOO",
    /// "06" gives "MOBILIS", and any other number is rejected before anything is sent. Unlike the
    /// offers paths, the phone field is used as typed and no phonebook entry is applied.
    /// </summary>
    private async System.Threading.Tasks.Task SendQuickAmountTransferAsync(string amount)
    {
        if (!EnsureRechargeActionsReady())
        {
            return;
        }

        var phoneNumber = phoneTextBox.Text.Trim();
        var selectedOperator = phoneNumber.StartsWith("05", StringComparison.Ordinal) ? "OOREDOO" :
            phoneNumber.StartsWith("06", StringComparison.Ordinal) ? "MOBILIS" :
            null;
        if (selectedOperator == null)
        {
            MessageBox.Show("Saisissez un numéro OOREDOO (05...) ou MOBILIS (06...) avant de choisir un montant.", "Recharge rapide", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        SelectOperatorForAction(selectedOperator);
        var pin = EnsurePinForOperator(selectedOperator);
        if (string.IsNullOrWhiteSpace(pin))
        {
            MessageBox.Show("Le PIN de cet opérateur n'est pas configuré.", "Recharge rapide", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The port comes from the operator resolution rather than the combo box; on failure the
        // message it returns is shown as is.
        if (!TryResolvePortForOperator(selectedOperator, out var portName, out var portMessage))
        {
            MessageBox.Show(portMessage, "Recharge rapide", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The "MOBILIS" form places the configured MobilisFournisseurCode between the phone and
        // the amount; the "OOREDOO" form has no such field.
        var ussd = selectedOperator == "OOREDOO"
            ? $"*580*{phoneNumber}*{amount}*{pin}#"
            : $"*630*{phoneNumber}*{ussdSettings.MobilisFournisseurCode}*{amount}*{pin}#";
        if (!ConfirmUssdSend(ussd))
        {
            return;
        }

        try
        {
            // The send is passed in as a delegate, so ExecuteOperationWithSoldComparisonAsync
            // decides when it runs, with the amount given for its report.
            await ExecuteOperationWithSoldComparisonAsync(portName, selectedOperator, pin, () => SendUssdWithOptionalConfirmAsync(portName, ussd, true), $"Recharge rapide {selectedOperator} {amount} DA envoyée", ussd, phoneNumber, amount);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Échec de la recharge rapide : {ex.Message}", "Recharge rapide", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private System.Threading.Tasks.Task ActivateOoredooOfferAsync(int offerNumber, string offerLabel)
    {
        // Invariant culture keeps the number as plain ASCII digits whatever the UI culture.
        return ActivateOoredooOfferAsync(offerNumber.ToString(CultureInfo.InvariantCulture), offerLabel);
    }

    private async System.Threading.Tasks.Task ActivateOoredooFreeOfferAsync()
    {
        // A blank or cancelled prompt ends the action without a message.
        var offerNumber = PromptForText("Ooredoo offre libre", "Saisissez le numéro de l'offre :", string.Empty);
        if (string.IsNullOrWhiteSpace(offerNumber))
        {
            return;
        }

        if (!Regex.IsMatch(offerNumber.Trim(), @"^\d+$"))
        {
            MessageBox.Show("Le numéro de l'offre doit contenir uniquement des chiffres.", "Ooredoo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The trimmed digits are both the offer number sent and part of the label shown.
        await ActivateOoredooOfferAsync(offerNumber.Trim(), "Offre libre " + offerNumber.Trim());
    }

    /// <summary>
    /// Applies the same validation as the offers button, then fills the offer number into
    /// OoredooOfferTemplate; a declined confirmation returns without sending.
    /// </summary>
    private async System.Threading.Tasks.Task ActivateOoredooOfferAsync(string offerNumber, string offerLabel)
    {
        SelectOperatorForAction("OOREDOO");

        var selectedOperator = operatorComboBox.Text;
        var portName = portComboBox.Text;
        var selectedPhonebookEntry = GetSelectedPhonebookEntry();
        if (selectedPhonebookEntry != null)
        {
            SetPhoneFromClient(selectedPhonebookEntry);
        }
        var phoneNumber = phoneTextBox.Text.Trim();
        var pin = EnsurePinForOperator(selectedOperator);
        if (string.IsNullOrEmpty(portName) || string.IsNullOrEmpty(phoneNumber) || string.IsNullOrEmpty(pin))
        {
            MessageBox.Show(
                "Please select a port and choose a phone (or select a phonebook contact). PIN is auto-filled for Ooredoo.",
                "Validation",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        if (!EnsurePortMatchesOperator(selectedOperator))
        {
            return;
        }

        portName = portComboBox.Text;
        var ussd = ApplyTemplate(
            ussdSettings.OoredooOfferTemplate,
            phoneNumber,
            pin,
            null,
            offerNumber);
        if (!ConfirmUssdSend(ussd))
        {
            return;
        }

        try
        {
            await ExecuteOperationWithSoldComparisonAsync(portName, selectedOperator, pin, () => SendUssdWithOptionalConfirmAsync(portName, ussd, true), $"Offer {offerLabel} activation sent", ussd, phoneNumber, offerLabel);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Failed to activate Ooredoo offer {offerLabel}: {ex.Message}",
                "Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Only these three exact uppercase names have a template; anything else returns null, which
    /// callers treat as unsupported.
    /// </summary>
    private string? BuildSoldCreditsCheckUssd(string selectedOperator, string pin)
    {
        return selectedOperator switch
        {
            "MOBILIS" => ApplyTemplate(ussdSettings.MobilisSoldTemplate, null, pin, null, null),
            "OOREDOO" => ApplyTemplate(ussdSettings.OoredooSoldTemplate, null, pin, null, null),
            "DJEZZY" => ApplyTemplate(ussdSettings.DjezzySoldTemplate, null, pin, null, null),
            _ => null
        };
    }

    /// <summary>
    /// Errors come back as message text instead of exceptions, so callers can display whatever
    /// string returns. "MOBILIS" is read from the SMS inbox, an ADB operator from the device
    /// screen, and the others from the USSD reply.
    /// </summary>
    private async System.Threading.Tasks.Task<string?> TryGetSoldCreditsAsync(string portName, string selectedOperator, string pin)
    {
        if (string.Equals(selectedOperator, "MOBILIS", StringComparison.OrdinalIgnoreCase))
        {
            return await TryGetMobilisSoldFromSmsAsync(portName, pin);
        }

        var soldCheckUssd = BuildSoldCreditsCheckUssd(selectedOperator, pin);
        if (string.IsNullOrWhiteSpace(soldCheckUssd))
        {
            return "Not supported for this operator.";
        }

        try
        {
            if (UsesAdbForOperator(selectedOperator))
            {
                // The ADB call runs on the thread pool; it uses the DjezzyAdbDeviceSerial setting,
                // and portName is not used on this path.
                return await System.Threading.Tasks.Task.Run(() => AndroidAdbService.SendUssdAndReadVisibleResponse(ussdSettings.DjezzyAdbDeviceSerial, soldCheckUssd));
            }
            var response = await SendUssdMenuCommandAsync(portName, soldCheckUssd);
            // For "OOREDOO" only the dinar amounts pulled from the reply are returned; other
            // operators get the raw reply.
            return string.Equals(selectedOperator, "OOREDOO", StringComparison.OrdinalIgnoreCase)
                ? ExtractOoredooDinarAmounts(response)
                : response;
        }
        catch (Exception ex)
        {
            return "Unable to retrieve sold credits: " + ex.Message;
        }
    }

    private async System.Threading.Tasks.Task<string?> TryGetMobilisSoldFromSmsAsync(string portName, string pin)
    {
        // Only one balance check runs at a time, and holding this gate also makes the timer's
        // archiving of this inbox wait until polling ends.
        await mobilisSoldCheckGate.WaitAsync();
        try
        {
            return await TryGetMobilisSoldFromSmsCoreAsync(portName, pin);
        }
        finally
        {
            mobilisSoldCheckGate.Release();
        }
    }

    /// <summary>
    /// Empties the inbox first, remembering those messages, then sends the balance USSD and polls
    /// every 3 seconds, up to 30 times, for new messages. Fragments are appended in arrival order,
    /// one per line, until IsCompleteMobilisBalanceSms accepts the joined text, which is then
    /// parsed.
    /// </summary>
    private async System.Threading.Tasks.Task<string?> TryGetMobilisSoldFromSmsCoreAsync(string portName, string pin)
    {
        var soldCheckUssd = BuildSoldCreditsCheckUssd("MOBILIS", pin);
        if (string.IsNullOrWhiteSpace(soldCheckUssd))
        {
            return "Mobilis sold command is not configured.";
        }

        try
        {
            var existingMessages = await ArchiveAndDeleteInboxSmsAsync(portName, "MOBILIS");
            // Messages already on the SIM before the request are marked seen, so an older balance
            // SMS cannot be taken for the new answer.
            var seenMessages = new HashSet<string>(existingMessages.Select(GetInboxSmsIdentity), StringComparer.Ordinal);

            await SendUssdMenuCommandAsync(portName, soldCheckUssd);

            var balanceFragments = new StringBuilder();
            for (var attempt = 0; attempt < 30; attempt++)
            {
                // The delay comes before each read, including the first, giving the network time
                // to deliver the reply.
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(3));

                var newMessages = await ArchiveAndDeleteInboxSmsAsync(portName, "MOBILIS");
                // Add runs before the fragment test, so every new message is marked seen; a
                // message still listed after a partial deletion is never appended twice.
                foreach (var message in newMessages.Where(message => seenMessages.Add(GetInboxSmsIdentity(message)) && IsMobilisBalanceFragment(message.Body)))
                {
                    if (balanceFragments.Length > 0)
                    {
                        balanceFragments.AppendLine();
                    }
                    balanceFragments.Append(message.Body.Trim());
                }

                var candidate = balanceFragments.ToString();
                if (IsCompleteMobilisBalanceSms(candidate))
                {
                    return ExtractMobilisSoldDetails(candidate);
                }
            }

            // Reached after all 30 polls, about 90 seconds of waiting plus read time, without a
            // complete message.
            return "Unable to retrieve sold from SMS inbox.";
        }
        catch (Exception ex)
        {
            return "Unable to retrieve sold credits: " + ex.Message;
        }
    }

    private async System.Threading.Tasks.Task<List<InboxSmsMessage>> ArchiveAndDeleteInboxSmsAsync(string portName, string selectedOperator)
    {
        await smsInboxOperationGate.WaitAsync();
        try
        {
            // Serial I/O blocks, so it runs on the thread pool while the gate keeps other inbox
            // operations out.
            return await System.Threading.Tasks.Task.Run(() => ArchiveAndDeleteInboxSms(portName, selectedOperator));
        }
        finally
        {
            smsInboxOperationGate.Release();
        }
    }

    /// <summary>
    /// Opens its own port for each call and disposes it on return. An empty inbox is returned
    /// without archiving or deleting; otherwise messages are archived before deletion, so an
    /// archive failure leaves them on the SIM.
    /// </summary>
    private List<InboxSmsMessage> ArchiveAndDeleteInboxSms(string portName, string selectedOperator)
    {
        using var port = OpenSmsPort(portName);
        var raw = ReadInboxSmsRaw(port);
        var messages = ParseInboxSmsMessages(raw);
        if (messages.Count == 0)
        {
            return messages;
        }

        SmsArchiveStore.Archive(selectedOperator, portName, messages.Select(sms => (sms.Index, sms.Header, sms.Body)));
        DeleteInboxSms(port, messages);
        return messages;
    }

    private async System.Threading.Tasks.Task<List<InboxSmsMessage>> ArchiveAndDeleteInboxForOperatorAsync(string portName, string selectedOperator)
    {
        if (!string.Equals(selectedOperator, "MOBILIS", StringComparison.OrdinalIgnoreCase))
        {
            return await ArchiveAndDeleteInboxSmsAsync(portName, selectedOperator);
        }

        // Only the "MOBILIS" inbox waits on the balance-check gate, so it cannot empty the inbox
        // under a running check.
        await mobilisSoldCheckGate.WaitAsync();
        try
        {
            return await ArchiveAndDeleteInboxSmsAsync(portName, selectedOperator);
        }
        finally
        {
            mobilisSoldCheckGate.Release();
        }
    }

    /// <summary>
    /// Returns how many messages were archived: 0 when no port resolves for the operator or the
    /// inbox holds fewer than 20 messages. Example: 19 messages return 0 and stay on the SIM; 20
    /// are archived, deleted and 20 is returned. Gates are released in reverse order of
    /// acquisition.
    /// </summary>
    private async System.Threading.Tasks.Task<int> ArchiveSmsWhenInboxIsFullAsync(string selectedOperator)
    {
        if (!TryResolvePortForOperator(selectedOperator, out var portName, out _))
        {
            return 0;
        }

        var locksMobilisCheck = string.Equals(selectedOperator, "MOBILIS", StringComparison.OrdinalIgnoreCase);
        if (locksMobilisCheck)
        {
            await mobilisSoldCheckGate.WaitAsync();
        }

        await smsInboxOperationGate.WaitAsync();
        try
        {
            return await System.Threading.Tasks.Task.Run(() =>
            {
                using var port = OpenSmsPort(portName);
                var raw = ReadInboxSmsRaw(port);
                var messages = ParseInboxSmsMessages(raw);
                if (messages.Count < 20)
                {
                    return 0;
                }

                SmsArchiveStore.Archive(selectedOperator, portName, messages.Select(sms => (sms.Index, sms.Header, sms.Body)));
                DeleteInboxSms(port, messages);
                return messages.Count;
            });
        }
        finally
        {
            smsInboxOperationGate.Release();
            if (locksMobilisCheck)
            {
                mobilisSoldCheckGate.Release();
            }
        }
    }

    private async void smsArchiveMonitorTimer_Tick(object? sender, EventArgs e)
    {
        // The async void handler returns to the timer at its first await, so the flag stops a new
        // tick from starting while the previous one still runs.
        if (isSmsArchiveMonitorRunning)
        {
            return;
        }
        isSmsArchiveMonitorRunning = true;
        try
        {
            SmsArchiveStore.PurgeExpired();
            // Operators run one after another on the same tick; an exception for "MOBILIS" goes to
            // the silent catch and skips "OOREDOO" until the next tick.
            await ArchiveSmsWhenInboxIsFullAsync("MOBILIS");
            await ArchiveSmsWhenInboxIsFullAsync("OOREDOO");
        }
        catch
        {
            // Keep automatic archiving silent; a temporarily unavailable modem must not interrupt normal application use.
        }
        finally
        {
            isSmsArchiveMonitorRunning = false;
        }
    }

    /// <summary>
    /// The caller owns the returned port and must dispose it. Both buffers are emptied after
    /// opening, so stale bytes are not mixed into the first command's reply.
    /// </summary>
    private static SerialPort OpenSmsPort(string portName)
    {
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

    /// <summary>
    /// Deletes one index at a time, from highest to lowest, with AT+CMGD flag 0, skipping indexes
    /// of zero or below. Example: for indexes 3, 2 and 1, if 2 fails then 1 is not tried and the
    /// clear-read fallback runs; if that also fails, both responses go into the exception.
    /// </summary>
    private void DeleteInboxSms(SerialPort port, IEnumerable<InboxSmsMessage> messages)
    {
        string? individualDeletionResponse = null;
        foreach (var message in messages.OrderByDescending(message => message.Index))
        {
            if (message.Index <= 0)
            {
                continue;
            }

            var response = SendAtCommand(port, $"AT+CMGD={message.Index},0");
            // The first failed deletion stops the loop. The code then falls back to clearing the
            // read messages.
            if (string.IsNullOrEmpty(response) || !response.Contains("OK", StringComparison.OrdinalIgnoreCase))
            {
                individualDeletionResponse = response;
                break;
            }
        }

        // Null here means every individual deletion answered OK, or there was nothing to delete.
        if (individualDeletionResponse == null)
        {
            return;
        }

        // Delete flag 1 removes every read message: the listing marked the listed ones read, so a
        // message that arrived after it stays on the SIM.
        var clearResponse = SendAtCommand(port, "AT+CMGD=1,1");
        if (!string.IsNullOrEmpty(clearResponse) && clearResponse.Contains("OK", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        throw new InvalidOperationException(
            $"Failed to delete SMS from the SIM. Individual deletion response: {individualDeletionResponse}. " +
            $"Clear-all response: {clearResponse}");
    }

    /// <summary>
    /// Each setup step must answer with "OK" or the read stops with an exception naming that step.
    /// Text mode comes before listing because the "ALL" status string is the text-mode form of
    /// AT+CMGL, and AT+CPMS points reading, writing and receiving at SIM storage, so the listed
    /// indexes are SIM indexes that AT+CMGD can delete.
    /// </summary>
    private string ReadInboxSmsRaw(SerialPort port)
    {
        var at = SendAtCommand(port, "AT");
        if (string.IsNullOrEmpty(at) || !at.Contains("OK"))
        {
            throw new InvalidOperationException("Modem did not respond to AT command. Response: " + at);
        }

        // Extended errors explain storage or command-format failures instead of returning an empty list.
        at = SendAtCommand(port, "AT+CMEE=2");
        if (string.IsNullOrEmpty(at) || !at.Contains("OK"))
        {
            throw new InvalidOperationException("Failed to enable modem error reporting. Response: " + at);
        }

        at = SendAtCommand(port, "AT+CSCS=\"GSM\"");
        if (string.IsNullOrEmpty(at) || !at.Contains("OK"))
        {
            throw new InvalidOperationException("Failed to set character set GSM. Response: " + at);
        }

        at = SendAtCommand(port, "AT+CMGF=1");
        if (string.IsNullOrEmpty(at) || !at.Contains("OK"))
        {
            throw new InvalidOperationException("Failed to set text mode on the modem. Response: " + at);
        }

        at = SendAtCommand(port, "AT+CPMS=\"SM\",\"SM\",\"SM\"");
        if (string.IsNullOrEmpty(at) || !at.Contains("OK"))
        {
            throw new InvalidOperationException("Failed to select SIM SMS storage. Response: " + at);
        }

        // A long listing may still be arriving when SendAtCommand returns; without the final "OK"
        // the code waits for it and appends the rest.
        var raw = SendAtCommand(port, "AT+CMGL=\"ALL\"");
        if (!raw.Contains("OK", StringComparison.OrdinalIgnoreCase))
        {
            var remainder = WaitForResponse(port, 6000, "OK");
            if (!string.IsNullOrEmpty(remainder))
            {
                raw += "\r\n" + remainder;
            }
        }

        return raw;
    }
}
