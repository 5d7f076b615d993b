using System.Text;
using System.Text.Json;

namespace FlexyUSSDWindows;

// The phonebook list and its buttons, the client SMS dialog, the transfer confirmation, the
// *585# order log and the SIM helpers the other parts call.
public partial class MainForm : Form
{
    private void LoadPhonebook()
    {
        phonebookEntries.Clear();
        phonebookEntries.AddRange(PhonebookStore.Load());
        RefreshPhonebookList(phonebookEntries);
    }

    private void SavePhonebook()
    {
        PhonebookStore.Save(phonebookEntries);
    }

    /// <summary>
    /// Rebuilds the phonebook list by name, keeping only the clients whose name or one of whose
    /// numbers contains the search text. Each row's Tag is its entry; the selected client stays
    /// selected.
    /// </summary>
    private void RefreshPhonebookList(List<PhonebookEntry> entries)
    {
        var selected = GetSelectedPhonebookEntry();
        var search = searchPhonebookTextBox.Text.Trim();
        var operations = ClientOperationStore.Load();
        var payments = PayerPaymentStore.Load();
        phonebookListBox.BeginUpdate();
        phonebookListBox.Items.Clear();
        foreach (var entry in entries
            .Where(entry => search.Length == 0
                || (entry.Name ?? string.Empty).Contains(search, StringComparison.CurrentCultureIgnoreCase)
                || GetClientPhoneNumbers(entry).Any(number => number.Contains(search, StringComparison.Ordinal)))
            .OrderBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var item = new ListViewItem(entry.Name ?? string.Empty) { Tag = entry, Selected = ReferenceEquals(entry, selected) };
            item.SubItems.Add(string.Join(" | ", GetClientPhoneNumbers(entry).Select(FormatPhoneNumberForDisplay)));
            item.SubItems.Add(entry.LastSentAmount ?? string.Empty);
            item.SubItems.Add($"{entry.TotalSentAmount:N2} DA");
            item.SubItems.Add($"{CalculateClientOutstandingBalance(entry, operations, payments):N2} DA");
            phonebookListBox.Items.Add(item);
        }
        phonebookListBox.EndUpdate();
    }

    /// <summary>
    /// Shares the list's inner width among the five columns (name 30 %, numbers 26 %, last amount
    /// 14 %, total and outstanding 15 % each).
    /// </summary>
    private void AutoAdjustPhonebookColumns()
    {
        if (isAdjustingPhonebookColumns)
        {
            return;
        }

        isAdjustingPhonebookColumns = true;
        try
        {
            var width = phonebookListBox.ClientSize.Width - SystemInformation.VerticalScrollBarWidth;
            var shares = new[] { 30, 26, 14, 15, 15 };
            for (var index = 0; index < phonebookListBox.Columns.Count && index < shares.Length; index++)
            {
                phonebookListBox.Columns[index].Width = Math.Max(50, width * shares[index] / 100);
            }
        }
        finally
        {
            isAdjustingPhonebookColumns = false;
        }
    }

    private PhonebookEntry? GetSelectedPhonebookEntry()
    {
        return phonebookListBox.SelectedItems.Count > 0 ? phonebookListBox.SelectedItems[0].Tag as PhonebookEntry : null;
    }

    /// <summary>
    /// Puts the client's first number in the phone box, which also selects its operator.
    /// </summary>
    private void SetPhoneFromClient(PhonebookEntry client)
    {
        phoneTextBox.Text = GetClientPhoneNumbers(client).FirstOrDefault() ?? client.PhoneNumber ?? string.Empty;
    }

    /// <summary>
    /// Splits on commas and keeps each number that looks like a phone number once, normalized;
    /// e.g. "0661 23 45 67, x, 0661234567" gives ["0661234567"].
    /// </summary>
    private static List<string> ParsePhoneNumberList(string commaSeparated)
    {
        return (commaSeparated ?? string.Empty)
            .Split(',')
            .Where(LooksLikePhoneNumber)
            .Select(NormalizePhoneNumber)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private int CountClientsAttachedToPayer(string payerName)
    {
        return phonebookEntries.Count(entry => string.Equals(entry.Payer, payerName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Shows the operator's reply with the balance before and after the transfer, then asks
    /// whether the client paid it.
    /// </summary>
    private void ShowSuccessfulTransferConfirmation(string phoneNumber, string sentAmount, string selectedOperator, string operationResponse, string oldSold, string newSold)
    {
        MessageBox.Show(
            $"Transfert {selectedOperator} de {sentAmount} DA vers {FormatPhoneNumberForDisplay(phoneNumber)} confirmé.\r\n\r\n" +
            $"{ExtractReadableUssdResponse(operationResponse)}\r\n\r\n" +
            $"Solde avant : {BuildSoldCreditsDisplayText(oldSold)}\r\n" +
            $"Solde après : {BuildSoldCreditsDisplayText(newSold)}",
            "Transfert réussi",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
        PromptPaymentAfterSuccessfulTransfer(phoneNumber, sentAmount, selectedOperator);
    }

    /// <summary>
    /// Appends one JSON line (time, order record, operator reply) to ussd-api-orders.log in the
    /// data folder; the caller does not await it, so a failed write is lost silently.
    /// </summary>
    private static Task SaveUssdApiLogAsync(UssdApiRequest request, string response)
    {
        var line = JsonSerializer.Serialize(new { Timestamp = DateTime.Now, Request = request, Response = response });
        return Task.Run(() => File.AppendAllText(ApplicationDataPaths.GetFilePath("ussd-api-orders.log"), line + Environment.NewLine, Encoding.UTF8));
    }

    /// <summary>
    /// The port saved for the operator chosen in the main window.
    /// </summary>
    private string SettingsPort => GetPreferredPortForOperator(operatorComboBox.Text);

    /// <summary>
    /// Archives and deletes the inbox of the operator's SIM and returns how many messages the
    /// archive gained (a message already archived is not counted again).
    /// </summary>
    private async Task<int> ReadArchivedSmsFromSimAsync(string selectedOperator)
    {
        var before = SmsArchiveStore.LoadRetained().Count;
        await ArchiveAndDeleteInboxForOperatorAsync(GetPreferredPortForOperator(selectedOperator), selectedOperator);
        return SmsArchiveStore.LoadRetained().Count - before;
    }

    /// <summary>
    /// Sends through the operator's modem port; an operator set to the ADB phone cannot send SMS.
    /// </summary>
    private async Task SendSmsForOperatorAsync(string selectedOperator, string phone, string message)
    {
        if (UsesAdbForOperator(selectedOperator))
        {
            throw new InvalidOperationException("L'envoi de SMS n'est pas possible par le téléphone ADB.");
        }

        if (!TryResolvePortForOperator(selectedOperator, out var portName, out var portError))
        {
            throw new InvalidOperationException(portError);
        }

        await SendSmsAsync(portName, phone, message, selectedOperator);
    }

    private void usePhonebookButton_Click(object? sender, EventArgs e)
    {
        var client = GetSelectedPhonebookEntry();
        if (client != null)
        {
            SetPhoneFromClient(client);
        }
    }

    /// <summary>
    /// Loads the selected client into the name, payer and phone boxes; Add then replaces it.
    /// </summary>
    private void editPhonebookButton_Click(object? sender, EventArgs e)
    {
        var client = GetSelectedPhonebookEntry();
        if (client == null)
        {
            return;
        }

        editingPhonebookIndex = phonebookEntries.IndexOf(client);
        nameTextBox.Text = client.Name;
        payerTextBox.Text = client.Payer;
        SetPhoneFromClient(client);
        addPhonebookButton.Text = "Update";
    }

    private void deletePhonebookButton_Click(object? sender, EventArgs e)
    {
        var client = GetSelectedPhonebookEntry();
        if (client == null || MessageBox.Show($"Supprimer {client.Name} du carnet ?", "Supprimer", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        phonebookEntries.Remove(client);
        SavePhonebook();
        RefreshPhonebookList(phonebookEntries);
    }

    private void searchPhonebookButton_Click(object? sender, EventArgs e)
    {
        RefreshPhonebookList(phonebookEntries);
    }

    /// <summary>
    /// SMS to the selected client: one of its numbers, the text, and one button per SIM.
    /// </summary>
    private void sendSmsButton_Click(object? sender, EventArgs e)
    {
        var client = GetSelectedPhonebookEntry();
        if (client == null)
        {
            MessageBox.Show("Sélectionnez un client dans le phonebook.", "SMS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        using var form = new Form
        {
            Text = "Envoyer un SMS - " + client.Name,
            ClientSize = new Size(480, 262),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var recipientCombo = new ComboBox { Left = 18, Top = 18, Width = 444, DropDownStyle = ComboBoxStyle.DropDownList };
        recipientCombo.Items.AddRange(GetClientPhoneNumbers(client).Cast<object>().ToArray());
        if (recipientCombo.Items.Count > 0)
        {
            recipientCombo.SelectedIndex = 0;
        }
        var textBox = new TextBox { Left = 18, Top = 54, Width = 444, Height = 144, Multiline = true, ScrollBars = ScrollBars.Vertical };
        var buttons = new[] { "MOBILIS", "OOREDOO", "DJEZZY" }
            .Select((op, index) => new Button { Left = 18 + index * 150, Top = 214, Width = 144, Height = 32, Text = "Envoyer par " + op })
            .ToArray();
        var context = new SmsDialogContext { messageBox = textBox, buttons = buttons, owner = this, recipientCombo = recipientCombo, entry = client, form = form };
        buttons[0].Click += context.MobilisButton_Click;
        buttons[1].Click += context.OoredooButton_Click;
        buttons[2].Click += context.DjezzyButton_Click;
        form.Controls.Add(recipientCombo);
        form.Controls.Add(textBox);
        form.Controls.AddRange(buttons);
        form.ShowDialog(this);
    }

    /// <summary>
    /// Mono's TextBox has no PlaceholderText: a grey label inside the box shows the hint while the
    /// box is empty.
    /// </summary>
    private static void SetPlaceholder(TextBox box, string text)
    {
        var hint = new Label { Text = text, AutoSize = true, Location = new Point(1, 1), ForeColor = SystemColors.GrayText, BackColor = Color.Transparent, Cursor = Cursors.IBeam, Visible = box.TextLength == 0 };
        hint.Click += (_, _) => box.Focus();
        box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
        box.Controls.Add(hint);
    }
}
