/*
 * Nested helper classes of MainForm that hold the controls and event handlers for several dialogs:
 * a settlement view that sets each client's recorded sales against payer payments, a backup
 * manager for phonebook JSON backups, an SMS composer that sends through one of three operator
 * SIMs, and Djezzy buttons that forward to the form's USSD send methods. Each context only stores
 * public references to its owner form and controls, so those fields must be set before any handler
 * runs. Handlers read from stores or the file system, call back into the owner, then reload their
 * own lists so the display matches what was saved.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.IO.Ports;
using System.Drawing;
using System.Windows.Forms;
using System.Net.Http;
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace FlexyUSSDWindows;

public partial class MainForm : Form
{
    private sealed partial class SettlementManagementContext
    {
        public MainForm owner;

        public ListView accountsList;

        public ListView paymentsList;

        public Label summaryLabel;

        public SplitContainer split;

        public ComboBox payerFilter;

        /// <summary>
        /// The payer filter of the dialog: index 0 "Tous les payeurs" keeps every payer, index 1
        /// "Sans payeur" keeps a blank payer, any other entry keeps that name ignoring case.
        /// </summary>
        internal bool PayerMatchesFilter(string payer)
        {
            // With nothing selected (index -1) the default arm compares against a null item, so
            // only a null payer matches, while an empty-string payer does not.
            return payerFilter.SelectedIndex switch
            {
                0 => true,
                1 => string.IsNullOrWhiteSpace(payer),
                _ => string.Equals(payer, payerFilter.SelectedItem?.ToString(), StringComparison.OrdinalIgnoreCase)
            };
        }

        internal void RefreshAccounts()
        {
            // Both stores are reloaded on every refresh, so payments saved by the settlement
            // dialog or deleted below show up without keeping state here.
            var operations = ClientOperationStore.Load();
            var payments = PayerPaymentStore.Load();

            // Sorting on a bool puts false first, so clients whose outstanding balance is above
            // zero are listed before settled ones, and each group is ordered by name.
            var clients = owner.phonebookEntries
                .Where(MatchesPayerFilter)
                .OrderBy(client => CalculateClientOutstandingBalance(client, operations, payments) <= 0)
                .ThenBy(client => client.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // Suspends repainting during the rebuild; the finally block resumes it even if
            // building a row throws.
            accountsList.BeginUpdate();
            paymentsList.BeginUpdate();

            try
            {
                accountsList.Items.Clear();
                paymentsList.Items.Clear();

                var totalSales = 0m;

                foreach (var client in clients)
                {
                    // Phone numbers go through GetComparablePhoneNumber on both sides, so
                    // operations and payments match a client whatever formatting they were stored
                    // with.
                    var clientPhones = GetClientPhoneNumbers(client)
                        .Select(GetComparablePhoneNumber)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);

                    // An amount that TryParseSentAmount cannot read counts as 0 rather than
                    // failing the whole refresh.
                    var operationSales = operations
                        .Where(operation => clientPhones.Contains(GetComparablePhoneNumber(operation.PhoneNumber)))
                        .Sum(operation => TryParseSentAmount(operation.SentAmount, out var amount) ? amount : 0m);

                    // The larger of the stored total and the summed operations is used, e.g. a
                    // stored total of 500 with operations adding to 350 gives 500.
                    var recordedSales = Math.Max(client.TotalSentAmount, operationSales);

                    // A payment belongs to the client by phone, or, when it has no phone, by a
                    // case-insensitive match on the client name.
                    var clientPayments = payments
                        .Where(payment =>
                            clientPhones.Contains(GetComparablePhoneNumber(payment.PhoneNumber)) ||
                            (string.IsNullOrWhiteSpace(payment.PhoneNumber) &&
                             string.Equals(payment.ClientName, client.Name, StringComparison.OrdinalIgnoreCase)))
                        .Sum(payment => payment.Amount);

                    // E.g. 500 recorded minus 200 paid leaves 300, shown as NON PAYÉ in red; zero
                    // or a negative balance from overpayment is PAYÉ in green.
                    var outstanding = recordedSales - clientPayments;
                    // Only clients passing the payer filter add to the summary total.
                    totalSales += recordedSales;

                    var item = new ListViewItem(client.Name ?? string.Empty)
                    {
                        Tag = client
                    };

                    item.SubItems.Add(string.Join(" | ", GetClientPhoneNumbers(client).Select(FormatPhoneNumberForDisplay)));
                    item.SubItems.Add(DisplayPayer(owner.ResolveDeclaredPayerForClient(client)));
                    item.SubItems.Add($"{recordedSales:N2} DA");
                    item.SubItems.Add($"{clientPayments:N2} DA");
                    item.SubItems.Add($"{outstanding:N2} DA");
                    item.SubItems.Add(outstanding > 0 ? "NON PAYÉ" : "PAYÉ");

                    if (outstanding > 0)
                    {
                        // Index 5 is the outstanding column and 6 the status column, counting the
                        // item text as index 0.
                        item.SubItems[5].ForeColor = Color.Firebrick;
                        item.SubItems[6].ForeColor = Color.Firebrick;
                    }
                    else
                    {
                        item.SubItems[5].ForeColor = Color.ForestGreen;
                        item.SubItems[6].ForeColor = Color.ForestGreen;
                    }

                    // Without this the sub-item colours set above would be ignored and the row
                    // style used instead.
                    item.UseItemStyleForSubItems = false;
                    accountsList.Items.Add(item);
                }

                // The history is filtered on each payment's own payer field, not on the client's
                // declared payer used for the accounts list.
                var filteredPayments = payments
                    .Where(payment => PayerMatchesFilter(payment.Payer))
                    .ToList();

                // Newest payment first.
                foreach (var payment in filteredPayments.OrderByDescending(payment => payment.Timestamp))
                {
                    var item = new ListViewItem(payment.Timestamp.ToString("dd/MM/yyyy HH:mm"))
                    {
                        Tag = payment
                    };

                    item.SubItems.Add(payment.PaymentType);
                    item.SubItems.Add(DisplayClient(payment));
                    item.SubItems.Add(FormatPhoneNumberForDisplay(payment.PhoneNumber));
                    item.SubItems.Add(DisplayPayer(payment.Payer));
                    item.SubItems.Add($"{payment.Amount:N2} DA");
                    item.SubItems.Add(payment.Note ?? string.Empty);
                    paymentsList.Items.Add(item);
                }

                var totalPayments = filteredPayments.Sum(payment => payment.Amount);
                // The remainder is filtered sales minus filtered payments, both taken from the
                // sets built above.
                summaryLabel.Text = $"Recharges : {totalSales:N2} DA   |   Règlements : {totalPayments:N2} DA   |   Reste : {totalSales - totalPayments:N2} DA";
            }
            finally
            {
                accountsList.EndUpdate();
                paymentsList.EndUpdate();
            }
        }

        internal bool MatchesPayerFilter(PhonebookEntry client)
        {
            // A client is filtered by the payer the owner resolves for it, not by payers on its
            // payments.
            return PayerMatchesFilter(owner.ResolveDeclaredPayerForClient(client));
        }

        internal bool PaymentMatchesPayerFilter(PayerPaymentEntry payment)
        {
            return PayerMatchesFilter(payment.Payer);
        }

        /// <summary>
        /// Returns the first selected row's client, or null when nothing is selected or the tag is
        /// not a phonebook entry.
        /// </summary>
        internal PhonebookEntry GetSelectedClient()
        {
            if (accountsList.SelectedItems.Count == 0)
            {
                return null;
            }

            return accountsList.SelectedItems[0].Tag as PhonebookEntry;
        }

        /// <summary>
        /// The type string is handed unchanged to the owner's settlement dialog; afterwards both
        /// lists are rebuilt so new payments change the balances.
        /// </summary>
        internal void OpenSettlementForSelectedClient(string type)
        {
            var client = GetSelectedClient();
            if (client == null)
            {
                MessageBox.Show("Sélectionnez d'abord un client dans le tableau.", "Gestion des règlements", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            owner.ShowClientSettlementDialog(client, type);
            RefreshAccounts();
        }

        internal void RefreshButton_Click(object sender, EventArgs e)
        {
            RefreshAccounts();
        }

        internal void SettlementButton_Click(object sender, EventArgs e)
        {
            OpenSettlementForSelectedClient("REGLEMENT");
        }

        internal void DepositButton_Click(object sender, EventArgs e)
        {
            OpenSettlementForSelectedClient("VERSEMENT");
        }

        /// <summary>
        /// Double-click opens the same REGLEMENT settlement as the settlement button.
        /// </summary>
        internal void AccountsList_DoubleClick(object sender, EventArgs e)
        {
            OpenSettlementForSelectedClient("REGLEMENT");
        }

        internal void PayerFilter_SelectedIndexChanged(object sender, EventArgs e)
        {
            RefreshAccounts();
        }

        internal void DeletePaymentButton_Click(object sender, EventArgs e)
        {
            // Also rejects a selected row whose tag is not a payment entry.
            if (paymentsList.SelectedItems.Count == 0 || paymentsList.SelectedItems[0].Tag is not PayerPaymentEntry selectedPayment)
            {
                MessageBox.Show("Sélectionnez un règlement dans l'historique.", "Gestion des règlements", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (MessageBox.Show($"Supprimer le règlement de {selectedPayment.Amount:N2} DA pour {DisplayClient(selectedPayment)} ?", "Confirmer la suppression", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            // The store is reloaded rather than reusing the list shown, then every entry with the
            // selected Id is removed and the result saved.
            var payments = PayerPaymentStore.Load();
            payments.RemoveAll(payment => payment.Id == selectedPayment.Id);
            PayerPaymentStore.Save(payments);
            RefreshAccounts();
        }

        internal void AdjustSplitter(object sender, EventArgs e)
        {
            // Reserves 160 pixels for the lower panel plus the splitter bar; if under 190 remain
            // for the upper panel the splitter is left alone.
            var available = split.Height - 160 - split.SplitterWidth;
            if (available < 190)
            {
                return;
            }

            // E.g. height 600 and splitter width 4 give 436 available, so the distance is 315;
            // height 450 gives 286, so it is clamped to 286.
            split.SplitterDistance = Math.Clamp(315, 190, available);
            split.Panel1MinSize = 190;
            split.Panel2MinSize = 160;
        }
    }

    private sealed class BackupManagerContext
    {
        public ListView listView;

        public MainForm owner;

        /// <summary>
        /// Creates the backup folder if it is missing, then lists its top-level JSON files, newest
        /// first by last write time.
        /// </summary>
        internal void LoadBackups()
        {
            listView.Items.Clear();
            var dir = GetPhonebookBackupDirectory();
            Directory.CreateDirectory(dir);

            var files = new DirectoryInfo(dir)
                .GetFiles("*.json", SearchOption.TopDirectoryOnly)
                .OrderByDescending(x => x.LastWriteTime)
                .ToList();

            foreach (var file in files)
            {
                // The full path is kept in the tag for the restore and delete handlers.
                var item = new ListViewItem(file.Name) { Tag = file.FullName };
                item.SubItems.Add(file.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"));
                item.SubItems.Add(GetPhonebookBackupContactCount(file.FullName).ToString());
                // Size in kilobytes with one decimal, e.g. 2560 bytes shows as 2.5.
                item.SubItems.Add((file.Length / 1024.0).ToString("F1"));
                listView.Items.Add(item);
            }
        }

        internal void RefreshButton_Click(object sender, EventArgs e)
        {
            LoadBackups();
        }

        internal void RestoreButton_Click(object sender, EventArgs e)
        {
            if (listView.SelectedItems.Count == 0)
            {
                MessageBox.Show("Select a backup file first.", "Backup Manager", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A file removed since the list was built is reported and the list reloaded to drop
            // the stale row.
            if (listView.SelectedItems[0].Tag is not string path || !File.Exists(path))
            {
                MessageBox.Show("Selected backup file does not exist.", "Backup Manager", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                LoadBackups();
                return;
            }

            // Reloads after restoring, since the restore may write to the backup folder.
            owner.RestorePhonebookFromBackupFile(path);
            LoadBackups();
        }

        internal void DeleteButton_Click(object sender, EventArgs e)
        {
            if (listView.SelectedItems.Count == 0)
            {
                MessageBox.Show("Select a backup file first.", "Backup Manager", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (listView.SelectedItems[0].Tag is not string path || !File.Exists(path))
            {
                MessageBox.Show("Selected backup file does not exist.", "Backup Manager", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                LoadBackups();
                return;
            }

            var confirm = MessageBox.Show(
                "Delete backup file?\r\n" + path,
                "Backup Manager",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (confirm != DialogResult.Yes)
            {
                return;
            }

            try
            {
                // The list is only reloaded when the delete succeeds; on failure the error is
                // shown and the row stays.
                File.Delete(path);
                LoadBackups();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to delete backup: " + ex.Message, "Backup Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    private sealed class SmsDialogContext
    {
        public TextBox messageBox;

        public Button[] buttons;

        public MainForm owner;

        public ComboBox recipientCombo;

        public PhonebookEntry entry;

        public Form form;

        internal async Task SendWithOperatorAsync(string selectedOperator)
        {
            // The text is trimmed and checked before any button is disabled, so an empty message
            // leaves the dialog usable.
            var message = messageBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(message))
            {
                MessageBox.Show("Saisissez le texte du SMS.", "SMS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // All operator buttons are disabled during the await so a second send cannot start at
            // the same time.
            foreach (var item in buttons)
            {
                item.Enabled = false;
            }

            try
            {
                // Sends to the recipient picked in the combo, falling back to the entry's own
                // phone number when nothing is selected.
                await owner.SendSmsForOperatorAsync(
                    selectedOperator,
                    recipientCombo.SelectedItem?.ToString() ?? entry.PhoneNumber,
                    message);

                MessageBox.Show(
                    "SMS envoyé par la SIM " + selectedOperator + ".",
                    "SMS",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                // On success the dialog closes with OK, so the buttons are not re-enabled.
                form.DialogResult = DialogResult.OK;
                form.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Échec d'envoi par " + selectedOperator + " : " + ex.Message,
                    "SMS",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                // On failure the buttons are re-enabled so the user can retry or pick another SIM.
                foreach (var item in buttons)
                {
                    item.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Each operator button passes its own SIM name, which also appears in the success and
        /// error messages.
        /// </summary>
        internal async void MobilisButton_Click(object sender, EventArgs e)
        {
            await SendWithOperatorAsync("MOBILIS");
        }

        internal async void OoredooButton_Click(object sender, EventArgs e)
        {
            await SendWithOperatorAsync("OOREDOO");
        }

        internal async void DjezzyButton_Click(object sender, EventArgs e)
        {
            await SendWithOperatorAsync("DJEZZY");
        }
    }

    private sealed partial class DjezzyButtonHandlers
    {
        public float dpiScale;

        public MainForm form;

        internal int Scale(int value)
        {
            // Math.Round rounds halves to even, so 24 at scale 1.25 gives 30 but 10 at 1.25 gives
            // 12.5, which rounds to 12.
            return (int)Math.Round(value * dpiScale);
        }

        internal async void DjezzyFactureButton_Click(object sender, EventArgs e)
        {
            // Facture and recharge go through SendDjezzyTransferAsync with a template from
            // ussdSettings and a label, while bonus and verification use SendDjezzyUtilityAsync.
            await form.SendDjezzyTransferAsync(form.ussdSettings.DjezzyFactureTemplate, "DJEZZY FACTURE");
        }

        internal async void DjezzyRechargeButton_Click(object sender, EventArgs e)
        {
            await form.SendDjezzyTransferAsync(form.ussdSettings.OperatorCRechargeTemplate, "DJEZZY RECHARGE");
        }

        internal async void FlexyBonusButton_Click(object sender, EventArgs e)
        {
            await form.SendDjezzyUtilityAsync(form.ussdSettings.DjezzyBonusTemplate, "FLEXY BONUS");
        }

        internal async void DjezzySoldButton_Click(object sender, EventArgs e)
        {
            // Refreshes the Djezzy balance button, showing a message if the query fails.
            await form.RefreshOperatorSoldButtonAsync("DJEZZY", showMessageOnError: true);
        }

        internal async void DjezzyVerificationButton_Click(object sender, EventArgs e)
        {
            await form.SendDjezzyUtilityAsync(form.ussdSettings.DjezzyVerificationTemplate, "DJEZZY VÉRIFICATION");
        }

        internal async void DjezzyActivButton_Click(object sender, EventArgs e)
        {
            // Activation takes no template here and is left entirely to the form's method.
            await form.SendDjezzyActivationAsync();
        }
    }
}
