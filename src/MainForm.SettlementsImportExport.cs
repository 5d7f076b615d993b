/*
 * Builds the settlement management dialog, parses typed amounts, and moves client data in and out
 * of the application: the operation history as text, JSON or CSV, and the phonebook through
 * JSON/CSV export, DAT import and JSON backup restore. The settlement dialog only lays out
 * controls; its filtering, list filling and button actions run in a SettlementManagementContext
 * that receives those controls. Import and restore both take a phonebook backup, then change the
 * shared phonebookEntries list, then call SavePhonebook and RefreshPhonebookList in that order.
 * DAT import pairs Name and Mobile lines into records and keeps one entry per normalized phone
 * number.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows.Forms;
using Microsoft.Win32;
using MsTimer = System.Timers.Timer;
using MsTimerElapsedEventArgs = System.Timers.ElapsedEventArgs;

namespace FlexyUSSDWindows;

public partial class MainForm : Form
{
    /// <summary>
    /// Builds the dialog layout with a payer filter above, client balances and payment history in a
    /// vertical split, and action buttons below; every filter, list and button handler is delegated
    /// to a SettlementManagementContext.
    /// </summary>
    private void ShowSettlementManagementDialog()
    {
        using var form = new Form
        {
            Text = "Gestion des règlements clients et payeurs",
            ClientSize = new Size(1100, 700),
            MinimumSize = new Size(900, 620),
            FormBorderStyle = FormBorderStyle.Sizable,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false
        };

        var filterPanel = new Panel { Dock = DockStyle.Top, Height = 55, Padding = new Padding(12, 12, 12, 6) };
        var payerLabel = new Label { Left = 12, Top = 17, Width = 65, Text = "Payeur :" };
        var payerFilter = new ComboBox { Left = 78, Top = 12, Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
        var summaryLabel = new Label { Left = 350, Top = 16, Width = 730, Height = 24, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
        filterPanel.Controls.Add(payerLabel);
        filterPanel.Controls.Add(payerFilter);
        filterPanel.Controls.Add(summaryLabel);

        // MultiSelect is off, so at most one client row can be selected at a time.
        var accountsList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, HideSelection = false, MultiSelect = false };
        accountsList.Columns.Add("Client", 250);
        accountsList.Columns.Add("Téléphone", 140);
        accountsList.Columns.Add("Payeur", 200);
        accountsList.Columns.Add("Recharges", 120, HorizontalAlignment.Right);
        accountsList.Columns.Add("Règlements", 120, HorizontalAlignment.Right);
        accountsList.Columns.Add("Reste", 120, HorizontalAlignment.Right);
        accountsList.Columns.Add("État", 95, HorizontalAlignment.Center);

        // Payment history is also single-select, so at most one payment row can be selected.
        var paymentsList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, HideSelection = false, MultiSelect = false };
        paymentsList.Columns.Add("Date", 135);
        paymentsList.Columns.Add("Type", 95);
        paymentsList.Columns.Add("Client", 190);
        paymentsList.Columns.Add("Téléphone", 120);
        paymentsList.Columns.Add("Payeur", 170);
        paymentsList.Columns.Add("Montant", 105, HorizontalAlignment.Right);
        paymentsList.Columns.Add("Note", 260);

        var clientsGroup = new GroupBox { Dock = DockStyle.Fill, Text = "Situation des clients", Padding = new Padding(8) };
        clientsGroup.Controls.Add(accountsList);
        var paymentsGroup = new GroupBox { Dock = DockStyle.Fill, Text = "Historique des règlements", Padding = new Padding(8) };
        paymentsGroup.Controls.Add(paymentsList);

        // The splitter position is set later in the Shown handler, once the container has its real
        // height.
        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal
        };
        split.Panel1.Controls.Add(clientsGroup);
        split.Panel2.Controls.Add(paymentsGroup);

        var actionPanel = new Panel { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(12, 8, 12, 8) };
        var totalButton = new Button { Left = 12, Top = 9, Width = 175, Height = 32, Text = "Règlement total" };
        var partialButton = new Button { Left = 195, Top = 9, Width = 175, Height = 32, Text = "Versement libre" };
        var deleteButton = new Button { Left = 378, Top = 9, Width = 175, Height = 32, Text = "Supprimer règlement" };
        var refreshButton = new Button { Left = 561, Top = 9, Width = 110, Height = 32, Text = "Actualiser" };
        var closeButton = new Button { Width = 100, Height = 32, Top = 9, Text = "Fermer", DialogResult = DialogResult.OK, Anchor = AnchorStyles.Right | AnchorStyles.Top };
        // The close button is placed 12 pixels from the panel's right edge, and the SizeChanged
        // handler on the next line repeats this whenever the panel is resized.
        closeButton.Left = actionPanel.ClientSize.Width - closeButton.Width - 12;
        actionPanel.SizeChanged += (_, _) => closeButton.Left = actionPanel.ClientSize.Width - closeButton.Width - 12;
        actionPanel.Controls.Add(totalButton);
        actionPanel.Controls.Add(partialButton);
        actionPanel.Controls.Add(deleteButton);
        actionPanel.Controls.Add(refreshButton);
        actionPanel.Controls.Add(closeButton);

        // Payer names are deduplicated and sorted ignoring case, so "Ali" and "ALI" give a single
        // filter entry.
        var payersForFilter = PayerStore.Load()
            .Select(payer => payer.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(payer => payer, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The two fixed choices sit at indexes 0 and 1, so real payer names start at index 2;
        // index 0, all payers, is selected at start.
        payerFilter.Items.Add("Tous les payeurs");
        payerFilter.Items.Add("Sans payeur");
        payerFilter.Items.AddRange(payersForFilter.Cast<object>().ToArray());
        payerFilter.SelectedIndex = 0;
        // The context holds this form as owner plus every control it reads or fills, so the
        // handlers need no other link back to the dialog.
        var context = new SettlementManagementContext { owner = this, accountsList = accountsList, paymentsList = paymentsList, summaryLabel = summaryLabel, split = split, payerFilter = payerFilter };
        payerFilter.SelectedIndexChanged += context.PayerFilter_SelectedIndexChanged;

        totalButton.Click += context.SettlementButton_Click;
        partialButton.Click += context.DepositButton_Click;
        accountsList.DoubleClick += context.AccountsList_DoubleClick;
        refreshButton.Click += context.RefreshButton_Click;
        deleteButton.Click += context.DeletePaymentButton_Click;

        // The Fill split is added first and the docked panels after it; WinForms docks controls in
        // reverse order, so the top and bottom panels claim their edges and the split takes what
        // remains.
        form.Controls.Add(split);
        form.Controls.Add(actionPanel);
        form.Controls.Add(filterPanel);
        form.Shown += (_, _) =>
        {
            // The upper pane gets 58% of the split height but at least 250 pixels; a height of 593
            // gives (int)343.94 = 343.
            split.SplitterDistance = Math.Max(250, (int)(split.Height * 0.58));
            // Lists are filled once before the dialog opens and again here, after the splitter has
            // been resized.
            context.RefreshAccounts();
        };
        // Enter and Escape both close the dialog through the close button, which returns OK.
        form.AcceptButton = closeButton;
        form.CancelButton = closeButton;
        context.RefreshAccounts();
        form.ShowDialog(this);
    }

    /// <summary>
    /// Parses an amount from user input, a comma or a dot being its decimal mark whatever the locale.
    /// </summary>
    private static bool TryParseSentAmount(string value, out decimal amount)
    {
        // A comma is read as the decimal mark, so "12,5" and "12.5" both give 12.5; the invariant
        // culture then still accepts a number with comma thousands, e.g. "1,500.50".
        if (decimal.TryParse((value ?? string.Empty).Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out amount))
            return true;

        // This attempt runs only when the comma-replaced text failed, as "1,500.50" does once it
        // becomes "1.500.50".
        if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out amount))
            return true;

        // Also try parsing digits only (e.g. "75 DNR" -> 75)
        var match = Regex.Match(value ?? string.Empty, @"\d+(?:[\.,]\d+)?");
        // The pattern takes the first run of digits with an optional comma or dot fraction, so
        // "about 12,5 DNR" yields "12,5", which is parsed as 12.5.
        if (match.Success)
        {
            if (decimal.TryParse(match.Value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out amount))
                return true;
        }

        // Every failed TryParse leaves amount at 0, so callers get 0 along with false.
        return false;
    }

    /// <summary>
    /// Builds a readable text summary from a list of operation entries for the history viewer.
    /// </summary>
    private static string BuildOperationHistoryText(List<ClientOperationEntry> entries)
    {
        // A null or empty list gets a placeholder message instead of an empty string.
        if (entries == null || entries.Count == 0)
            return "No saved operations yet.";

        var sb = new StringBuilder();
        // Newest entries come first; each becomes eight labeled lines followed by a 72-dash
        // separator, and only a null client or payer name is replaced by fallback text.
        foreach (var entry in entries.OrderByDescending(x => x.Timestamp))
        {
            sb.AppendLine($"Date: {entry.Timestamp:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"Client: {entry.ClientName ?? "Unknown"}");
            sb.AppendLine($"Payer: {entry.Payer ?? "Not assigned"}");
            sb.AppendLine($"Phone: {entry.PhoneNumber}");
            sb.AppendLine($"Operator: {entry.Operator}");
            sb.AppendLine($"Amount: {entry.SentAmount}");
            sb.AppendLine($"USSD: {entry.Ussd}");
            sb.AppendLine($"Response: {entry.Response}");
            sb.AppendLine(new string('-', 72));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Exports the complete client operation history as a JSON file.
    /// </summary>
    private static void ExportOperationHistoryJson()
    {
        // History is loaded before the dialog opens, so the file holds the entries as they stood
        // when the method began.
        var entries = ClientOperationStore.Load();
        using var dialog = new SaveFileDialog
        {
            Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
            FileName = "client-operations-export.json",
            Title = "Export Operation History (JSON)"
        };

        // Cancelling the dialog writes nothing and shows no message.
        if (dialog.ShowDialog() != DialogResult.OK)
            return;

        // Entries are serialized with their default property names and indentation, in the order
        // the store returned them.
        var json = JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(dialog.FileName, json, Encoding.UTF8);
        MessageBox.Show("Operation history exported successfully.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Exports the complete client operation history as a CSV file.
    /// </summary>
    private static void ExportOperationHistoryCsv()
    {
        var entries = ClientOperationStore.Load();
        using var dialog = new SaveFileDialog
        {
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            FileName = "client-operations-export.csv",
            Title = "Export Operation History (CSV)"
        };

        if (dialog.ShowDialog() != DialogResult.OK)
            return;

        var sb = new StringBuilder();
        // Header names follow the same order as the fields joined below.
        sb.AppendLine("Timestamp,ClientName,Payer,PhoneNumber,Operator,SentAmount,Ussd,Response");
        // Rows are written newest first, matching the text history view.
        foreach (var entry in entries.OrderByDescending(x => x.Timestamp))
        {
            sb.AppendLine(string.Join(",",
                EscapeCsv(entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss")),
                EscapeCsv(entry.ClientName),
                EscapeCsv(entry.Payer),
                EscapeCsv(entry.PhoneNumber),
                EscapeCsv(entry.Operator),
                EscapeCsv(entry.SentAmount),
                EscapeCsv(entry.Ussd),
                EscapeCsv(entry.Response)));
        }

        File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
        MessageBox.Show("Operation history exported successfully.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Wraps every value in double quotes and doubles any quote inside, so commas and line breaks
    /// in USSD responses stay within one field; say "hi" becomes "say ""hi""", and null becomes an
    /// unquoted empty field.
    /// </summary>
    private static string EscapeCsv(string? value)
    {
        if (value == null) return "";
        var escaped = value.Replace("\"", "\"\"");
        return "\"" + escaped + "\"";
    }

    /// <summary>
    /// Exports the phonebook to JSON or CSV format depending on the selected file extension.
    /// </summary>
    private void ExportPhonebook()
    {
        using var dialog = new SaveFileDialog
        {
            Filter = "JSON files (*.json)|*.json|CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            FileName = "phonebook-export.json",
            Title = "Export Phonebook"
        };

        if (dialog.ShowDialog() != DialogResult.OK)
            return;

        // Format follows the extension of the chosen file name, not the selected filter; anything
        // other than .csv, including no extension, is written as JSON.
        var ext = Path.GetExtension(dialog.FileName)?.ToLowerInvariant();
        if (ext == ".csv")
        {
            var sb = new StringBuilder();
            sb.AppendLine("Name,Payer,PhoneNumber,LastSentAmount,LastSentDateTime,TotalSentAmount");
            // All of a client's phone numbers go into one column joined by " | ".
            foreach (var c in phonebookEntries)
            {
                // TotalSentAmount is written unquoted with the invariant culture, so its decimal
                // mark is always a dot regardless of the machine locale.
                sb.AppendLine(string.Join(",",
                    EscapeCsv(c.Name),
                    EscapeCsv(c.Payer),
                    EscapeCsv(string.Join(" | ", GetClientPhoneNumbers(c))),
                    EscapeCsv(c.LastSentAmount),
                    EscapeCsv(c.LastSentDateTime?.ToString("yyyy-MM-dd HH:mm:ss")),
                    c.TotalSentAmount.ToString(CultureInfo.InvariantCulture)));
            }
            File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
        }
        else
        {
            // JSON export writes the whole entries, including every field not listed in the CSV
            // header.
            var json = JsonSerializer.Serialize(phonebookEntries, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(dialog.FileName, json, Encoding.UTF8);
        }

        MessageBox.Show("Phonebook exported successfully.", "Phonebook", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Imports phonebook entries from a DAT file.
    /// Creates an automatic backup before the import.
    /// </summary>
    private void ImportPhonebookFromDat()
    {
        using var dialog = new OpenFileDialog
        {
            Filter = "DAT files (*.dat)|*.dat|Text files (*.txt)|*.txt|All files (*.*)|*.*",
            Title = "Import Phonebook From DAT"
        };

        if (dialog.ShowDialog() != DialogResult.OK)
            return;

        // An empty parse result stops the import before any backup is taken or the list is
        // touched.
        var importedEntries = LoadPhonebookEntriesFromDat(dialog.FileName);
        if (importedEntries.Count == 0)
        {
            MessageBox.Show(
                "No valid contacts found in selected DAT file.",
                "Import Phonebook",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        // The backup is taken before any entry is added or changed, so it reflects the phonebook
        // as it was before the import.
        var backupPath = CreatePhonebookBackup("before-import");
        var added = 0;
        var updated = 0;

        foreach (var entry in importedEntries)
        {
            // An imported contact matches an existing client when its normalized number equals any
            // normalized number of that client, ignoring case; the first such client found is
            // used.
            var importedPhone = NormalizePhoneNumber(entry.PhoneNumber);
            var existing = phonebookEntries.FirstOrDefault(client =>
                GetClientPhoneNumbers(client).Any(number => string.Equals(NormalizePhoneNumber(number), importedPhone, StringComparison.OrdinalIgnoreCase)));
            if (existing is null)
            {
                // New contacts are added as parsed, with their phone number already normalized by
                // the DAT loader.
                phonebookEntries.Add(entry);
                added++;
                continue;
            }

            // For an existing client only the name is replaced, and only with a non-blank name;
            // every other field is kept.
            if (!string.IsNullOrWhiteSpace(entry.Name))
                existing.Name = entry.Name;

            // A match counts as updated even when the name was blank or unchanged.
            updated++;
        }

        // The merged list is saved first and then redrawn.
        SavePhonebook();
        RefreshPhonebookList(phonebookEntries);

        MessageBox.Show(
            $"Import completed. Added: {added}, Updated: {updated}.\r\n" +
            $"Auto backup saved to:\r\n{backupPath}",
            "Import Phonebook",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    /// <summary>
    /// Restores the phonebook from a selected JSON backup file.
    /// Creates a pre-restore backup of the current phonebook.
    /// </summary>
    private void RestorePhonebookFromBackup()
    {
        var backupDir = GetPhonebookBackupDirectory();
        // Ensures the directory exists so the dialog can open there.
        Directory.CreateDirectory(backupDir);

        using var dialog = new OpenFileDialog
        {
            InitialDirectory = backupDir,
            Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
            Title = "Restore Phonebook From Backup"
        };

        if (dialog.ShowDialog() != DialogResult.OK)
            return;

        // All reading, backing up and error reporting happen in the file-based restore.
        RestorePhonebookFromBackupFile(dialog.FileName);
    }

    /// <summary>
    /// Restores the phonebook from a specific backup JSON file, creating a safety backup first.
    /// </summary>
    private void RestorePhonebookFromBackupFile(string backupPath)
    {
        try
        {
            // Reading and deserializing come before the safety backup, so an unreadable or
            // malformed file throws into the catch while the current phonebook is still untouched.
            var json = File.ReadAllText(backupPath, Encoding.UTF8);
            // A file containing JSON null gives an empty list, and restoring it empties the
            // phonebook.
            var restored = JsonSerializer.Deserialize<List<PhonebookEntry>>(json) ?? new List<PhonebookEntry>();
            // The current phonebook is backed up only after the new data parsed, just before it is
            // replaced.
            var preRestoreBackup = CreatePhonebookBackup("before-restore");

            // The list is cleared and refilled in place rather than replaced, so any code holding
            // a reference to phonebookEntries sees the restored contacts.
            phonebookEntries.Clear();
            phonebookEntries.AddRange(restored);
            SavePhonebook();
            RefreshPhonebookList(phonebookEntries);

            MessageBox.Show(
                $"Restore completed from:\r\n{backupPath}\r\n\r\nCurrent phonebook backup created at:\r\n{preRestoreBackup}",
                "Restore Phonebook",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Any exception from reading, parsing, backing up or saving ends here with its message
            // shown.
            MessageBox.Show(
                $"Failed to restore backup: {ex.Message}",
                "Restore Phonebook",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Shows a dialog listing all phonebook backup files with restore and delete options.
    /// </summary>
    private void ShowPhonebookBackupManagerDialog()
    {
        // Controls use fixed pixel positions with no anchors, so they keep their place when the
        // window is resized.
        using var form = new Form
        {
            Width = 860,
            Height = 520,
            Text = "Phonebook Backup Manager",
            FormBorderStyle = FormBorderStyle.Sizable,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false
        };
        var listView = new ListView
        {
            Left = 12,
            Top = 12,
            Width = 820,
            Height = 420,
            View = View.Details,
            FullRowSelect = true,
            GridLines = true,
            MultiSelect = false,
            HideSelection = false
        };
        listView.Columns.Add("Backup File", 420);
        listView.Columns.Add("Modified", 180);
        listView.Columns.Add("Contacts", 120);
        listView.Columns.Add("Size (KB)", 90);

        var refreshButton = new Button { Text = "Refresh", Left = 12, Top = 440, Width = 90 };
        var restoreButton = new Button { Text = "Restore Selected", Left = 108, Top = 440, Width = 130 };
        var deleteButton = new Button { Text = "Delete Selected", Left = 244, Top = 440, Width = 130 };
        // The close button's DialogResult closes the modal form with no handler of its own.
        var closeButton = new Button { Text = "Close", Left = 757, Top = 440, Width = 75, DialogResult = DialogResult.OK };

        // The context creates the backup folder before listing it, so a first visit finds an
        // empty list instead of a missing directory.
        var context = new BackupManagerContext { listView = listView, owner = this };
        refreshButton.Click += context.RefreshButton_Click;
        restoreButton.Click += context.RestoreButton_Click;
        deleteButton.Click += context.DeleteButton_Click;

        form.Controls.Add(listView);
        form.Controls.Add(refreshButton);
        form.Controls.Add(restoreButton);
        form.Controls.Add(deleteButton);
        form.Controls.Add(closeButton);
        form.AcceptButton = closeButton;

        // The list is filled before ShowDialog, so it is already populated when the window
        // appears.
        context.LoadBackups();
        form.ShowDialog();
    }

    /// <summary>
    /// Counts the number of contacts in a phonebook backup JSON file.
    /// </summary>
    private static int GetPhonebookBackupContactCount(string backupPath)
    {
        // A missing, unreadable or malformed file and a JSON null all give 0, so such files show
        // the same count as an empty backup.
        try
        {
            var json = File.ReadAllText(backupPath, Encoding.UTF8);
            var restored = JsonSerializer.Deserialize<List<PhonebookEntry>>(json);
            return restored?.Count ?? 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Parses contacts from a DAT file.
    /// Supports multi-line Name/Mobile records and single-line entries.
    /// </summary>
    /// <param name="filePath">Full path to the DAT file.</param>
    /// <returns>List of phonebook entries with normalized phone numbers.</returns>
    private List<PhonebookEntry> LoadPhonebookEntriesFromDat(string filePath)
    {
        // Entries gathered from this file alone; merging with the existing phonebook is left to
        // the caller.
        var imported = new List<PhonebookEntry>();
        var lines = File.ReadAllLines(filePath, Encoding.UTF8);
        // Duplicate numbers within the file are dropped ignoring case, and the first occurrence
        // wins.
        var seenPhones = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // These three values hold the multi-line record being built until a new Name line or the
        // end of the file completes it.
        var currentName = string.Empty;
        var currentMobile = string.Empty;
        var hasPendingRecord = false;

        // Skips null candidates and those whose normalized phone is blank or already seen, and
        // writes the normalized number back onto each entry it keeps.
        void AddImportedEntryIfValid(PhonebookEntry? candidate)
        {
            if (candidate is null)
                return;

            var normalizedPhone = NormalizePhoneNumber(candidate.PhoneNumber);
            if (string.IsNullOrWhiteSpace(normalizedPhone))
                return;

            if (seenPhones.Contains(normalizedPhone))
                return;

            candidate.PhoneNumber = normalizedPhone;
            seenPhones.Add(normalizedPhone);
            imported.Add(candidate);
        }

        // Builds an entry from the collected Name and Mobile values, then resets the state even
        // when no entry could be built, so stale fields never leak into the next record.
        void FlushPendingRecord()
        {
            if (!hasPendingRecord)
                return;

            if (TryCreateDatEntryFromFields(currentName, currentMobile, out var entry))
                AddImportedEntryIfValid(entry);

            currentName = string.Empty;
            currentMobile = string.Empty;
            hasPendingRecord = false;
        }

        foreach (var rawLineValue in lines)
        {
            // Lines are trimmed first, so indented comments and fields are recognized the same
            // way.
            var rawLine = rawLineValue?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(rawLine))
                continue;

            // Lines starting with # or // are treated as comments and skipped.
            if (rawLine.StartsWith("#", StringComparison.Ordinal) ||
                rawLine.StartsWith("//", StringComparison.Ordinal))
            {
                continue;
            }

            // A new Name marks a new contact record in DAT format; a Name line that also holds the
            // Mobile field is a whole record, read by the single-line fallback below.
            if (TryExtractDatFieldValue(rawLine, "Name", out var datName) && !Regex.IsMatch(datName, @"\bMobile\s*[:=]", RegexOptions.IgnoreCase))
            {
                FlushPendingRecord();
                currentName = datName;
                hasPendingRecord = true;
                continue;
            }

            // A Mobile line also opens a record, so one with no Name before it yields a record
            // with an empty name; a second Mobile line before the next Name overwrites the first.
            if (TryExtractDatFieldValue(rawLine, "Mobile", out var datMobile))
            {
                currentMobile = datMobile;
                hasPendingRecord = true;
                continue;
            }

            // Fallback: single-line formats.
            if (TryParseDatPhonebookLine(rawLine, out var parsedEntry))
                AddImportedEntryIfValid(parsedEntry);
        }

        // The last record has no following Name line to trigger its flush, so it is completed
        // here; lines Name, Mobile, Name, Mobile thus give two records, the first flushed by the
        // second Name.
        FlushPendingRecord();
        return imported;
    }
}
