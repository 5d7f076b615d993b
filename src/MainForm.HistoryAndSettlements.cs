/*
 * Builds the main form's modal dialogs for message and money history. These are a sent-SMS list, a
 * read-only dump of archived inbox SMS, an operation history with export buttons, a payer/client
 * settlement ledger and a dialog that records one payment. The ledger and the payment dialog share
 * PayerPaymentStore: the payment dialog loads the stored list, appends one entry and saves the
 * whole list back, and the ledger reloads payments after it returns. Client balances come from
 * matching operations and payments on comparable phone numbers. The ledger's delete action parses
 * the text it rendered to find which stored payment to drop. Each dialog is built, filled once,
 * shown modally and disposed by its using declaration.
 */
using System.Drawing;
using System.IO.Ports;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text.Encodings.Web;

namespace FlexyUSSDWindows;

public partial class MainForm : Form
{
    /// <summary>
    /// Shows sent SMS newest first in a details list. Selecting a row copies that row's full body
    /// into the read-only box below, so long messages can be read even when the Message column cuts
    /// them off.
    /// </summary>
    private void ShowSentSmsHistoryDialog()
    {
        using var form = new Form
        {
            Width = 920,
            Height = 560,
            Text = "SMS envoyés",
            FormBorderStyle = FormBorderStyle.Sizable,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false
        };

        var list = new ListView
        {
            Left = 12,
            Top = 12,
            Width = 880,
            Height = 360,
            View = View.Details,
            FullRowSelect = true,
            GridLines = true,
            MultiSelect = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        // Column order must match the SubItems added in LoadRows: date, operator, port, recipient,
        // type, body.
        list.Columns.Add("Date", 145);
        list.Columns.Add("SIM", 90);
        list.Columns.Add("Port", 70);
        list.Columns.Add("Destinataire", 135);
        list.Columns.Add("Type", 100);
        list.Columns.Add("Message", 320);

        var details = new TextBox
        {
            Left = 12,
            Top = 382,
            Width = 880,
            Height = 88,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };

        var refreshButton = new Button
        {
            Left = 12,
            Top = 482,
            Width = 100,
            Height = 30,
            Text = "Actualiser",
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left
        };
        var closeButton = new Button
        {
            Left = 792,
            Top = 482,
            Width = 100,
            Height = 30,
            Text = "Fermer",
            DialogResult = DialogResult.OK,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right
        };
        // Clears and rebuilds every row from SentSmsStore on each call, so Actualiser shows
        // whatever the store holds now; any selection is lost with the cleared items.
        void LoadRows()
        {
            list.Items.Clear();
            foreach (var entry in SentSmsStore.Load().OrderByDescending(x => x.SentAt))
            {
                // Day-first, 24-hour format with seconds, which is finer than the minute precision
                // used in the settlement ledger.
                var item = new ListViewItem(entry.SentAt.ToString("dd/MM/yyyy HH:mm:ss"));
                item.SubItems.Add(entry.Operator);
                item.SubItems.Add(entry.PortName);
                item.SubItems.Add(entry.Recipient);
                item.SubItems.Add(entry.Type);
                item.SubItems.Add(entry.Body);
                // The body is kept in Tag so the details box reads it from there and not from the
                // column text.
                item.Tag = entry.Body;
                list.Items.Add(item);
            }
        }

        // With nothing selected, for example right after a refresh clears the items, the box is
        // emptied so no stale message stays visible.
        list.SelectedIndexChanged += (_, _) =>
            details.Text = list.SelectedItems.Count == 0 ? string.Empty : Convert.ToString(list.SelectedItems[0].Tag);
        refreshButton.Click += (_, _) => LoadRows();

        form.Controls.Add(list);
        form.Controls.Add(details);
        form.Controls.Add(refreshButton);
        form.Controls.Add(closeButton);
        // Enter and Escape both close through the same button, which returns DialogResult.OK.
        form.AcceptButton = closeButton;
        form.CancelButton = closeButton;

        LoadRows();
        form.ShowDialog(this);
    }

    private void operationHistoryToolStripMenuItem_Click(object sender, EventArgs e) => ShowOperationHistoryDialog();

    private void payerMovementsToolStripMenuItem_Click(object sender, EventArgs e) => ShowSettlementManagementDialog();

    /// <summary>
    /// Uses only its arguments, which is why it can be static. Each message is rendered as "[index]
    /// header", then its body, and messages are separated by a line of 64 dashes. An empty list
    /// shows a fixed notice while the label still reports a count of 0.
    /// </summary>
    private static void ShowArchivedSmsDialog(
        IReadOnlyList<InboxSmsMessage> messages,
        string selectedOperator,
        string portName)
    {
        var text = messages.Count == 0
            ? "No SMS messages found in modem inbox."
            : string.Join(Environment.NewLine + new string('-', 64) + Environment.NewLine,
                messages.Select(sms => $"[{sms.Index}] {sms.Header}{Environment.NewLine}{sms.Body}"));

        using var form = new Form
        {
            Width = 760,
            Height = 520,
            Text = "SMS Archived on PC",
            FormBorderStyle = FormBorderStyle.Sizable,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false
        };

        var info = new Label
        {
            Left = 12,
            Top = 12,
            Width = 720,
            Text = $"{messages.Count} SMS archived on PC and deleted from SIM. Retention: 1 month. | {selectedOperator} | {portName}"
        };

        var bodyBox = new TextBox
        {
            Left = 12,
            Top = 34,
            Width = 720,
            Height = 410,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Text = string.IsNullOrWhiteSpace(text) ? "No SMS messages found." : text
        };

        var closeButton = new Button
        {
            Text = "Close",
            Left = 657,
            Width = 75,
            Top = 452,
            DialogResult = DialogResult.OK
        };

        form.Controls.Add(info);
        form.Controls.Add(bodyBox);
        form.Controls.Add(closeButton);
        form.AcceptButton = closeButton;
        // Being static, it has no form to pass as owner, so ShowDialog is called without one and
        // WinForms uses the active window.
        form.ShowDialog();
    }

	    /// <summary>
	    /// Reloads ClientOperationStore on every refresh and shows the operations newest first,
	    /// under a total count and a 72-dash rule. The text itself comes from
	    /// BuildOperationHistoryText. The export buttons call their own export methods and do not
	    /// depend on what the box is showing.
	    /// </summary>
	    private void ShowOperationHistoryDialog()
	    {
	        using var form = new Form
	        {
	            Width = 900,
	            Height = 600,
	            Text = "Operation History",
	            FormBorderStyle = FormBorderStyle.Sizable,
	            StartPosition = FormStartPosition.CenterParent,
	            MinimizeBox = false
	        };

	        var info = new Label
	        {
	            Left = 12,
	            Top = 12,
	            Width = 860,
	            Text = "Shows auto-saved successful operations per client."
	        };

	        var historyBox = new TextBox
	        {
	            Left = 12,
	            Top = 34,
	            Width = 860,
	            Height = 480,
	            Multiline = true,
	            ReadOnly = true,
	            ScrollBars = ScrollBars.Both,
	            WordWrap = false
	        };

	        var refreshButton = new Button { Text = "Refresh", Left = 12, Width = 90, Top = 522 };
	        var exportJsonButton = new Button { Text = "Export JSON", Left = 640, Width = 110, Top = 522 };
	        var exportCsvButton = new Button { Text = "Export CSV", Left = 756, Width = 110, Top = 522 };

	        void Refresh()
	        {
	            var operations = ClientOperationStore.Load().OrderByDescending(x => x.Timestamp).ToList();
            // An empty store shows a placeholder and skips the header entirely.
            if (operations.Count == 0)
	            {
	                historyBox.Text = "No operation recorded yet.";
	                return;
	            }

            var builder = new StringBuilder();
	            builder.AppendLine($"Total operations: {operations.Count}");
	            builder.AppendLine(new string('-', 72));
	            builder.Append(BuildOperationHistoryText(operations));

	            historyBox.Text = builder.ToString();
	        }

	        refreshButton.Click += (_, _) => Refresh();
	        exportJsonButton.Click += (_, _) => ExportOperationHistoryJson();
	        exportCsvButton.Click += (_, _) => ExportOperationHistoryCsv();

	        form.Controls.Add(info);
	        form.Controls.Add(historyBox);
	        form.Controls.Add(refreshButton);
	        form.Controls.Add(exportJsonButton);
	        form.Controls.Add(exportCsvButton);

	        Refresh();
	        form.ShowDialog();
	    }

    /// <summary>
    /// Loads operations and payments once, when the dialog opens. Each operation is tagged with the
    /// payer of the phonebook entry that has the same trimmed phone number. The payer combo then
    /// filters both lists, and a summary shows the totals and the balance for the current filter.
    /// </summary>
    private void ShowPayerMovementsDialog()
    {
        var operations = ClientOperationStore.Load();
        var payments = PayerPaymentStore.Load();
        // Grouping before ToDictionary keeps duplicate phone numbers from throwing; the first
        // entry of each group wins, and a null payer becomes empty.
        var payerByPhone = phonebookEntries
            .Where(x => !string.IsNullOrWhiteSpace(x.PhoneNumber))
            .GroupBy(x => x.PhoneNumber.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.First().Payer ?? string.Empty, StringComparer.OrdinalIgnoreCase);
        var movements = operations.Select(operation =>
        {
            // A SentAmount that fails invariant-culture parsing leaves amount at 0, so the
            // operation is still listed but adds nothing to the totals. For example, "1500.50"
            // parses to 1500.50.
            decimal.TryParse(operation.SentAmount, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount);
            // An operation whose phone number has no phonebook entry gets an empty payer. It then
            // falls under "Not assigned" and is displayed as INDIVIDUEL.
            payerByPhone.TryGetValue(operation.PhoneNumber.Trim(), out var directPayer);
            return new
            {
                Operation = operation,
                Amount = amount,
                Payer = directPayer ?? string.Empty
            };
        }).ToList();

        // The combo list is the union of payers from the phonebook, the tagged operations and the
        // stored payments. Blanks are dropped, names differing only in case collapse into one, and
        // the result is sorted case-insensitively.
        var payers = phonebookEntries
            .Select(x => x.Payer)
            .Concat(movements.Select(x => x.Payer))
            .Concat(payments.Select(x => x.Payer))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();

        using var form = new Form
        {
            Width = 900,
            Height = 600,
            Text = "Gestion des règlements clients et payeurs",
            FormBorderStyle = FormBorderStyle.Sizable,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false
        };

        var payerLabel = new Label { Left = 12, Top = 15, Width = 62, Text = "Payeur :" };
        var payerCombo = new ComboBox { Left = 68, Top = 11, Width = 260, DropDownStyle = ComboBoxStyle.DropDown };
        // The first two items are filter keywords that Refresh matches by text. DropDown style
        // also lets the user type a payer name.
        payerCombo.Items.Add("All payers");
        payerCombo.Items.Add("Not assigned");
        payerCombo.Items.AddRange(payers.Cast<object>().ToArray());
        payerCombo.SelectedIndex = 0;
        var summaryLabel = new Label { Left = 342, Top = 15, Width = 530 };
        var detailsBox = new TextBox
        {
            Left = 12, Top = 42, Width = 860, Height = 470,
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false
        };
        var refreshButton = new Button { Left = 12, Top = 520, Width = 90, Text = "Actualiser" };
        var addButton = new Button { Left = 108, Top = 520, Width = 145, Text = "Ajout règlement" };
        var deleteButton = new Button { Left = 260, Top = 520, Width = 145, Text = "Supprimer règlement" };
        var closeButton = new Button { Left = 797, Top = 520, Width = 75, Text = "Fermer", DialogResult = DialogResult.OK };

        // Applies the same payer filter to operations and payments and prints them as two
        // sections, newest first. It then sets the summary, where Solde is the operations total
        // minus the payments total. For example, 5000.00 of operations and 3200.00 of payments
        // give a Solde of 1800.00 DA. The result is not floored, so it can go negative, unlike
        // CalculateClientOutstandingBalance.
        void Refresh()
        {
            var selectedPayer = payerCombo.Text.Trim();
            // "All payers" reuses the unfiltered list itself; the other cases build new lists. A
            // typed name is matched case-insensitively against the tagged payer.
            var filteredMovements = selectedPayer switch
            {
                "All payers" => movements,
                "Not assigned" => movements.Where(x => string.IsNullOrWhiteSpace(x.Payer)).ToList(),
                _ => movements.Where(x => string.Equals(x.Payer, selectedPayer, StringComparison.OrdinalIgnoreCase)).ToList()
            };
            var filteredPayments = selectedPayer switch
            {
                "All payers" => payments,
                "Not assigned" => payments.Where(x => string.IsNullOrWhiteSpace(x.Payer)).ToList(),
                _ => payments.Where(x => string.Equals(x.Payer, selectedPayer, StringComparison.OrdinalIgnoreCase)).ToList()
            };

            var builder = new StringBuilder();
            builder.AppendLine("OPERATIONS CLIENTS");
            builder.AppendLine(new string('-', 120));
            foreach (var movement in filteredMovements.OrderByDescending(x => x.Operation.Timestamp))
            {
                // Alignment widths only pad and never truncate, so a long name pushes the later
                // columns to the right on that line.
                builder.AppendLine($"{movement.Operation.Timestamp:yyyy-MM-dd HH:mm} | {DisplayPayer(movement.Payer),-18} | {movement.Operation.ClientName,-22} | {movement.Operation.PhoneNumber,-13} | {movement.Amount,10:0.00} DA | {movement.Operation.Operator}");
            }
            builder.AppendLine();
            builder.AppendLine("REGLEMENTS / VERSEMENTS");
            builder.AppendLine(new string('-', 120));
            foreach (var payment in filteredPayments.OrderByDescending(x => x.Timestamp))
            {
                // DeleteSelectedPayment splits these lines on '|' and reads date, payer, client,
                // type and amount in this exact order. The amount is written with the current
                // culture's decimal separator, which matches how it is parsed back, so any change
                // to this layout must be mirrored in the parser.
                builder.AppendLine($"{payment.Timestamp:yyyy-MM-dd HH:mm} | {DisplayPayer(payment.Payer),-18} | {DisplayClient(payment),-22} | {payment.PaymentType,-10} | {payment.Amount,10:0.00} DA | {payment.Note}");
            }
            detailsBox.Text = builder.ToString();
            var totalOperations = filteredMovements.Sum(x => x.Amount);
            var totalPayments = filteredPayments.Sum(x => x.Amount);
            summaryLabel.Text = $"Opérations : {totalOperations:0.00} DA | Payé/versé : {totalPayments:0.00} DA | Solde : {totalOperations - totalPayments:0.00} DA";
        }

        // Works out the payment from the caret line in the details box. A caret at the very end of
        // the text is moved back onto the last character so that GetLineFromCharIndex lands on an
        // existing line.
        void DeleteSelectedPayment()
        {
            if (detailsBox.SelectionStart >= detailsBox.Text.Length) detailsBox.SelectionStart = Math.Max(detailsBox.Text.Length - 1, 0);
            int lineNumber = detailsBox.GetLineFromCharIndex(detailsBox.SelectionStart);
            // Adding 2 skips the section heading and its dash rule. Operation rows sit above this
            // line and are rejected even though they also split into six columns.
            int firstLine = Array.IndexOf(detailsBox.Lines, "REGLEMENTS / VERSEMENTS") + 2;
            // Lines outside the payments section, and blank lines that give a single column, fail
            // the five-column check below. A note containing '|' only adds columns and does not
            // break parsing.
            string[] columns = lineNumber >= firstLine ? detailsBox.Lines[lineNumber].Split('|') : [];
            if (columns.Length < 5)
            {
                MessageBox.Show("Sélectionnez une ligne de règlement/versement à supprimer.", "Supprimer règlement", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The padded amount column is trimmed first and the " DA" suffix is then removed, so "
            // 1500.00 DA" becomes "1500.00" before current-culture parsing.
            if (!DateTime.TryParse(columns[0].Trim(), CultureInfo.CurrentCulture, DateTimeStyles.None, out var timestamp)
                || !decimal.TryParse(columns[4].Trim().Replace(" DA", string.Empty), NumberStyles.Number, CultureInfo.CurrentCulture, out var amount))
            {
                MessageBox.Show("La ligne sélectionnée n'est pas un règlement valide.", "Supprimer règlement", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Keeps every payment that differs from the selected line in at least one field, so
            // matching entries are removed. Timestamps are compared at minute precision, and the
            // INDIVIDUEL and NON LIÉ labels are mapped back to empty strings. The amounts must
            // agree within 0.001, while the note is not compared at all. Several identical
            // payments in the same minute are all removed together.
            var filtered = payments.Where(x =>
                x.Timestamp.ToString("yyyy-MM-dd HH:mm") != timestamp.ToString("yyyy-MM-dd HH:mm")
                || x.Payer != (columns[1].Trim() == "INDIVIDUEL" ? string.Empty : columns[1].Trim())
                || x.ClientName != (columns[2].Trim() == "NON LIÉ" ? string.Empty : columns[2].Trim())
                || x.PaymentType != columns[3].Trim()
                || Math.Abs(x.Amount - amount) > 0.001m).ToList();
            // An unchanged count means nothing matched, for example because the store changed
            // after the text was rendered.
            if (filtered.Count == payments.Count)
            {
                MessageBox.Show("Règlement introuvable. Actualisez puis réessayez.", "Supprimer règlement", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Confirmation is asked only once a match exists. Saving then replaces the whole
            // stored list with the filtered one.
            if (MessageBox.Show("Supprimer ce règlement/versement ?", "Supprimer règlement", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            PayerPaymentStore.Save(filtered);
            // The local list is replaced so that later refreshes and deletes in this dialog use
            // the saved data without reloading it.
            payments = filtered;
            Refresh();
        }

        // Picking an item may raise both events, which runs Refresh twice. This is harmless
        // because Refresh only rebuilds the text from the current lists.
        payerCombo.SelectedIndexChanged += (_, _) => Refresh();
        payerCombo.TextChanged += (_, _) => Refresh();
        // Only payments are reloaded here. Operations, their payer tags and the combo's payer list
        // keep the values they had when the dialog opened.
        refreshButton.Click += (_, _) => { payments = PayerPaymentStore.Load(); Refresh(); };
        // The settlement dialog is opened for the first phonebook entry with a name or phone; with
        // none, the user is told so. Payments are reloaded afterwards because the dialog saves
        // directly to the store.
        addButton.Click += (_, _) =>
        {
            var clients = phonebookEntries.Where(x => !string.IsNullOrWhiteSpace(x.Name) || !string.IsNullOrWhiteSpace(x.PhoneNumber)).ToList();
            if (clients.Count == 0)
            {
                MessageBox.Show("Aucun client dans le phonebook.", "Règlement client", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ShowClientSettlementDialog(clients.FirstOrDefault(), "VERSEMENT");
            RefreshPhonebookList(phonebookEntries);
            payments = PayerPaymentStore.Load();
            Refresh();
        };
        deleteButton.Click += (_, _) => DeleteSelectedPayment();

        form.Controls.Add(payerLabel);
        form.Controls.Add(payerCombo);
        form.Controls.Add(summaryLabel);
        form.Controls.Add(detailsBox);
        form.Controls.Add(refreshButton);
        form.Controls.Add(addButton);
        form.Controls.Add(deleteButton);
        form.Controls.Add(closeButton);
        Refresh();
        form.ShowDialog(this);
    }

    /// <summary>
    /// An empty payer means the client settles individually. DeleteSelectedPayment maps both of
    /// these labels back to empty strings when matching.
    /// </summary>
    private static string DisplayPayer(string payer) => string.IsNullOrWhiteSpace(payer) ? "INDIVIDUEL" : payer;
    private static string DisplayClient(PayerPaymentEntry payment) => string.IsNullOrWhiteSpace(payment.ClientName) ? "NON LIÉ" : payment.ClientName;

    /// <summary>
    /// Returns the client's payer only if a payer with that name, compared case-insensitively,
    /// exists in PayerStore. Otherwise it returns an empty string so the payment dialog defaults to
    /// an individual settlement.
    /// </summary>
    private string ResolveDeclaredPayerForClient(PhonebookEntry client)
    {
        if (client == null)
        {
            return string.Empty;
        }

        return PayerStore.Load().Any(payer => string.Equals(payer.Name, client.Payer, StringComparison.OrdinalIgnoreCase))
            ? client.Payer
            : string.Empty;
    }

    /// <summary>
    /// Entry point for phonebook actions. Without a selected phonebook entry it only warns and
    /// opens nothing.
    /// </summary>
    private void AddSettlementForSelectedClient(string paymentType)
    {
        var client = GetSelectedPhonebookEntry();
        if (client == null)
        {
            MessageBox.Show("Sélectionnez un client dans le phonebook.", "Règlement client", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        ShowClientSettlementDialog(client, paymentType);
    }

    /// <summary>
    /// Records one payment for a client. A paymentType of "REGLEMENT", in any case, makes this a
    /// full settlement that is prefilled with the outstanding balance; any other value is saved as
    /// VERSEMENT. The combo is a fixed DropDownList, so it only ever offers "individual" plus the
    /// client's declared payer when that payer is registered.
    /// </summary>
    private void ShowClientSettlementDialog(PhonebookEntry client, string paymentType)
    {
        var payers = PayerStore.Load()
            .Select(payer => payer.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(payer => payer, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var isFullSettlement = string.Equals(paymentType, "REGLEMENT", StringComparison.OrdinalIgnoreCase);

        using var form = new Form
        {
            Text = isFullSettlement ? "Règlement total du client" : "Versement client",
            ClientSize = new Size(500, 285),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false
        };

        var clientLabel = new Label
        {
            Left = 18,
            Top = 18,
            Width = 464,
            Height = 42,
            Text = $"Client : {client.Name}\r\nTéléphone : {FormatPhoneNumberForDisplay(client.PhoneNumber)}",
            Font = new Font("Segoe UI", 9F, FontStyle.Bold)
        };
        var payerLabel = new Label { Left = 18, Top = 76, Width = 100, Text = "Payeur :" };
        var payerCombo = new ComboBox { Left = 122, Top = 72, Width = 360, DropDownStyle = ComboBoxStyle.DropDownList };
        payerCombo.Items.Add("RÈGLEMENT INDIVIDUEL (CLIENT)");
        var preferredPayer = ResolveDeclaredPayerForClient(client);
        // Looks the payer up in the registered list so that the combo shows the PayerStore
        // spelling and preselects it.
        var preferredIndex = Array.FindIndex(payers, payer =>
            string.Equals(payer, preferredPayer, StringComparison.OrdinalIgnoreCase));
        if (preferredIndex >= 0)
        {
            payerCombo.Items.Add(payers[preferredIndex]);
            payerCombo.SelectedIndex = 1;
        }
        else
        {
            payerCombo.SelectedIndex = 0;
        }

        var amountLabel = new Label { Left = 18, Top = 114, Width = 100, Text = "Montant (DA) :" };
        var amountTextBox = new TextBox { Left = 122, Top = 110, Width = 160, TextAlign = HorizontalAlignment.Right };
        if (isFullSettlement)
        {
            // Prefilled with the current culture's decimal separator. The user can still edit the
            // value before saving.
            amountTextBox.Text = GetClientOutstandingBalance(client).ToString("0.00", CultureInfo.CurrentCulture);
        }
        var noteLabel = new Label { Left = 18, Top = 152, Width = 100, Text = "Note :" };
        var noteTextBox = new TextBox { Left = 122, Top = 148, Width = 360, Height = 55, Multiline = true };
        var saveButton = new Button { Left = 292, Top = 225, Width = 92, Text = "Enregistrer" };
        var cancelButton = new Button { Left = 390, Top = 225, Width = 92, Text = "Annuler", DialogResult = DialogResult.Cancel };

        saveButton.Click += (_, _) =>
        {
            var typedPayer = payerCombo.Text.Trim();
            // The individual label maps to an empty payer, which the ledger displays as
            // INDIVIDUEL.
            var payer = string.Equals(typedPayer, "RÈGLEMENT INDIVIDUEL (CLIENT)", StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : typedPayer;

            // Unparsable, zero or negative amounts keep the dialog open and return focus to the
            // amount box.
            if (!TryParseSentAmount(amountTextBox.Text, out var amount) || amount <= 0)
            {
                MessageBox.Show("Indiquez un montant valide supérieur à zéro.", "Règlement client", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                amountTextBox.Focus();
                return;
            }

            // Reloads the store at save time, so any entries written since the dialog opened are
            // kept when the whole list is saved back.
            var payments = PayerPaymentStore.Load();
            payments.Add(new PayerPaymentEntry
            {
                Timestamp = DateTime.Now,
                ClientName = client.Name,
                PhoneNumber = client.PhoneNumber,
                Payer = payer,
                PaymentType = isFullSettlement ? "REGLEMENT" : "VERSEMENT",
                Amount = amount,
                Note = noteTextBox.Text.Trim()
            });
            PayerPaymentStore.Save(payments);
            // The save button has no DialogResult of its own, so a failed validation keeps the
            // form open. Only this line reports success to the caller.
            form.DialogResult = DialogResult.OK;
            form.Close();
        };

        form.AcceptButton = saveButton;
        form.CancelButton = cancelButton;
        form.Controls.Add(clientLabel);
        form.Controls.Add(payerLabel);
        form.Controls.Add(payerCombo);
        form.Controls.Add(amountLabel);
        form.Controls.Add(amountTextBox);
        form.Controls.Add(noteLabel);
        form.Controls.Add(noteTextBox);
        form.Controls.Add(saveButton);
        form.Controls.Add(cancelButton);

        // The confirmation and the phonebook refresh happen only after a successful save;
        // cancelling changes nothing.
        if (form.ShowDialog(this) == DialogResult.OK)
        {
            MessageBox.Show("Le règlement a été enregistré.", "Règlement client", MessageBoxButtons.OK, MessageBoxIcon.Information);
            RefreshPhonebookList(phonebookEntries);
        }
    }

    /// <summary>
    /// Reads both stores fresh on each call, so the prefilled balance includes every payment saved
    /// before the dialog opened.
    /// </summary>
    private decimal GetClientOutstandingBalance(PhonebookEntry client) =>
        CalculateClientOutstandingBalance(client, ClientOperationStore.Load(), PayerPaymentStore.Load());

    /// <summary>
    /// Links a client's operations and payments through normalised phone numbers. A payment without
    /// a phone number counts when its client name matches the client's name case-insensitively. The
    /// amount owed is the larger of the phonebook's TotalSentAmount and the linked operations
    /// total, minus the settled total, floored at zero. For example, a TotalSentAmount of 3000 with
    /// 3500 of linked operations and 1000 settled gives 2500, while 4000 settled gives 0.
    /// </summary>
    private static decimal CalculateClientOutstandingBalance(
        PhonebookEntry client,
        IReadOnlyList<ClientOperationEntry> operations,
        IReadOnlyList<PayerPaymentEntry> payments)
    {
        var comparablePhones = GetClientPhoneNumbers(client)
            .Select(GetComparablePhoneNumber)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var linkedOperationsTotal = operations
            .Where(operation => comparablePhones.Contains(GetComparablePhoneNumber(operation.PhoneNumber)))
            .Sum(operation => TryParseSentAmount(operation.SentAmount, out var amount) ? amount : 0m);
        // Taking the larger value, rather than adding both, keeps sends that are recorded in the
        // phonebook total and also as operations from being counted twice.
        var declaredTotal = Math.Max(client.TotalSentAmount, linkedOperationsTotal);
        var settled = payments
            .Where(payment => comparablePhones.Contains(GetComparablePhoneNumber(payment.PhoneNumber))
                              || (string.IsNullOrWhiteSpace(payment.PhoneNumber)
                                  && string.Equals(payment.ClientName, client.Name, StringComparison.OrdinalIgnoreCase)))
            .Sum(payment => payment.Amount);
        return Math.Max(0, declaredTotal - settled);
    }
}
