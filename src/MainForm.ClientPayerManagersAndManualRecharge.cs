/*
 * Edits which payer each phonebook client is attached to and maintains the payer list through
 * modal dialogs built in code, then drives the recharge screen's startup and manual send. The
 * client and payer dialogs change the shared phonebookEntries list and a list loaded from
 * PayerStore, persist through SavePhonebook or PayerStore.Save, and redraw the main list with
 * RefreshPhonebookList. MainForm_Load disables the recharge buttons, detects ports and balances,
 * archives full inboxes and starts the timers, and sendButton_Click refuses to run until
 * startupBalanceInitializationComplete is set. Choosing an operator, by hand or from the phone
 * number's prefix, presets its port and PIN, while the isInitializing flag stops the signal and
 * balance refresh that would normally follow. A send checks its inputs, aligns the port with the
 * operator, builds and confirms the USSD text, and hands it to the sold-credit comparison.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FlexyUSSDWindows
{
    // The manual recharge panel: compose the operator command (with operator-aware
    // port/PIN presets), send it over the selected modem port or DJEZZY ADB, and
    // compare the sold credits before/after the operation.
    public partial class MainForm : Form
    {
        /// <summary>
        /// Opens a modal picker that sets the selected phonebook client's Payer to one of the
        /// stored payer names. With no client selected it returns without showing anything.
        /// </summary>
        private void AttachSelectedClientToPayer()
        {
            PhonebookEntry? client = GetSelectedPhonebookEntry();
            if (client == null)
            {
                return;
            }

            // The payer list is read from PayerStore on every call, so payers added or deleted in
            // the payer manager are reflected here.
            List<PayerEntry> payers = PayerStore.Load();
            if (payers.Count == 0)
            {
                // With no payers stored, the user is told why and then taken straight to the payer
                // manager. The list is loaded again afterwards because that dialog saves its
                // changes to PayerStore.
                MessageBox.Show(
                    "Aucun payeur n'est enregistré. Ajoutez d'abord un payeur dans Paramètres > Gestion des payeurs.",
                    "Attacher un payeur",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                ShowPayerListDialog();
                payers = PayerStore.Load();
                // If the user still created no payer, the attach dialog is never shown.
                if (payers.Count == 0)
                {
                    return;
                }
            }

            using Form form = new()
            {
                Text = "Attacher le client à un payeur",
                ClientSize = new Size(480, 185),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false
            };

            Label summaryLabel = new()
            {
                Left = 18,
                Top = 18,
                Width = 444,
                Height = 42,
                Text = "Client : " + client.Name + "\r\nTéléphone : " + FormatPhoneNumberForDisplay(client.PhoneNumber),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };
            Label payerLabel = new()
            {
                Left = 18,
                Top = 80,
                Width = 75,
                Text = "Payeur :"
            };
            ComboBox payerCombo = new()
            {
                Left = 98,
                Top = 76,
                Width = 364,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // The combo items follow the order of the payers list, so an index found in the list
            // is also a valid combo index.
            payerCombo.Items.AddRange(payers.Select(payer => payer.Name).Cast<object>().ToArray());
            // The client's current payer is preselected by a case-insensitive match, so a stored
            // "ali" selects the payer "ALI". With no match, for example when the client has no
            // payer or its payer was deleted, index 0 (the first stored payer) is shown instead.
            int selectedPayerIndex = payers.FindIndex(payer => string.Equals(payer.Name, client.Payer, StringComparison.OrdinalIgnoreCase));
            payerCombo.SelectedIndex = selectedPayerIndex >= 0 ? selectedPayerIndex : 0;

            Button okButton = new()
            {
                Left = 264,
                Top = 130,
                Width = 96,
                Height = 32,
                Text = "Attacher"
            };
            // Writes the chosen name onto the client, saves the phonebook, redraws the main list
            // and copies the name into payerTextBox so the detail field matches, then closes with
            // OK.
            okButton.Click += (_, _) =>
            {
                // With no selection the handler returns and the dialog stays open.
                if (payerCombo.SelectedItem == null)
                {
                    return;
                }

                client.Payer = payerCombo.SelectedItem.ToString()!;
                SavePhonebook();
                RefreshPhonebookList(phonebookEntries);
                payerTextBox.Text = client.Payer;
                form.DialogResult = DialogResult.OK;
                form.Close();
            };

            Button cancelButton = new()
            {
                Left = 366,
                Top = 130,
                Width = 96,
                Height = 32,
                Text = "Annuler",
                DialogResult = DialogResult.Cancel
            };

            form.Controls.Add(summaryLabel);
            form.Controls.Add(payerLabel);
            form.Controls.Add(payerCombo);
            form.Controls.Add(okButton);
            form.Controls.Add(cancelButton);
            // Enter triggers the attach button and Escape the cancel button. Cancel closes through
            // its DialogResult and leaves the client unchanged.
            form.AcceptButton = okButton;
            form.CancelButton = cancelButton;
            form.ShowDialog(this);
        }

        /// <summary>
        /// Clears the selected client's payer after a Yes/No confirmation. It does nothing when no
        /// client is selected or the client has no payer, and a whitespace-only payer counts as
        /// none.
        /// </summary>
        private void DetachSelectedClientFromPayer()
        {
            PhonebookEntry? client = GetSelectedPhonebookEntry();
            if (client == null || string.IsNullOrWhiteSpace(client.Payer))
            {
                return;
            }

            DialogResult result = MessageBox.Show(
                $"Détacher le client {client.Name} du payeur {client.Payer} ?",
                "Détacher du payeur",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (result != DialogResult.Yes)
            {
                return;
            }

            // The empty string is the "no payer" value. The client editor writes the same value
            // when "Sans payeur" is chosen.
            client.Payer = string.Empty;
            SavePhonebook();
            RefreshPhonebookList(phonebookEntries);
            payerTextBox.Clear();
        }

        /// <summary>
        /// A searchable client list sits on the left and an editor on the right. The local
        /// functions share the dialog's controls and the editingClient variable, which decides
        /// whether saving updates an existing entry or adds a new one. Every change is written to
        /// the phonebook at once and mirrored in the main form's list.
        /// </summary>
        private void ShowClientManagementDialog()
        {
            using Form form = new()
            {
                Text = "Gestion des clients",
                ClientSize = new Size(920, 610),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false
            };

            TextBox searchBox = new()
            {
                Left = 14,
                Top = 14,
                Width = 590
            };
            SetPlaceholder(searchBox, "Rechercher un nom ou un numéro");
            ListView list = new()
            {
                Left = 14,
                Top = 48,
                Width = 590,
                Height = 500,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Bottom,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                HideSelection = false,
                MultiSelect = false
            };
            list.Columns.Add("Client", 210);
            list.Columns.Add("Numéros", 255);
            list.Columns.Add("Payeur", 120);

            int formLeft = 620;
            TextBox nameBox = new()
            {
                Left = formLeft,
                Top = 75,
                Width = 280,
                CharacterCasing = CharacterCasing.Upper
            };
            TextBox numbersBox = new()
            {
                Left = formLeft,
                Top = 137,
                Width = 280,
                Height = 145,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical
            };
            SetPlaceholder(numbersBox, "Un numéro par ligne");
            ComboBox payerCombo = new()
            {
                Left = formLeft,
                Top = 318,
                Width = 280,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // Index 0 is the "Sans payeur" entry, and the stored payers follow it in name order.
            // SaveEditedClient treats an index of 0 or below as "no payer".
            payerCombo.Items.Add("Sans payeur");
            foreach (PayerEntry payer in PayerStore.Load().OrderBy(payer => payer.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                payerCombo.Items.Add(payer.Name);
            }
            payerCombo.SelectedIndex = 0;

            form.Controls.Add(new Label { Left = formLeft, Top = 54, Width = 280, Text = "Nom du client" });
            form.Controls.Add(nameBox);
            form.Controls.Add(new Label { Left = formLeft, Top = 116, Width = 280, Text = "Numéros de téléphone (un par ligne)" });
            form.Controls.Add(numbersBox);
            form.Controls.Add(new Label { Left = formLeft, Top = 297, Width = 280, Text = "Payeur associé" });
            form.Controls.Add(payerCombo);

            // While this is null, the editor holds a new client. Once it is set, saving overwrites
            // that existing entry in place.
            PhonebookEntry? editingClient = null;

            // Puts the editor back into new-client mode with empty fields and "Sans payeur"
            // selected.
            void ClearEditor()
            {
                editingClient = null;
                nameBox.Clear();
                numbersBox.Clear();
                payerCombo.SelectedIndex = 0;
                nameBox.Focus();
            }

            // Copies the entry behind the selected row (kept in its Tag) into the editor, with one
            // number per line. When no row is selected it returns, so the editor keeps whatever it
            // holds.
            void LoadSelectedClient()
            {
                PhonebookEntry? selected = list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as PhonebookEntry : null;
                if (selected == null)
                {
                    return;
                }

                editingClient = selected;
                nameBox.Text = selected.Name;
                numbersBox.Text = string.Join(Environment.NewLine, selected.Numbers);
                payerCombo.SelectedItem = string.IsNullOrWhiteSpace(selected.Payer) ? "Sans payeur" : selected.Payer;
                // If the client's payer is not among the combo items, for example a payer that was
                // deleted but is still recorded on the client, the selection stays empty. The name
                // is then added as an item and selected, so saving keeps it.
                if (payerCombo.SelectedItem == null)
                {
                    payerCombo.Items.Add(selected.Payer);
                    payerCombo.SelectedItem = selected.Payer;
                }
                nameBox.Focus();
            }

            // Validates the editor and writes it back to the phonebook. It returns true only when
            // the save happened, so the caller clears the editor only after a success.
            bool SaveEditedClient()
            {
                // Line breaks are turned into commas before parsing, so "0661\r\n0550" reaches
                // ParsePhoneNumberList as "0661,0550".
                string numbersText = numbersBox.Text
                    .Replace("\r", string.Empty)
                    .Replace("\n", ",");
                List<string> numbers = ParsePhoneNumberList(numbersText);
                // If parsing yields no number, the raw trimmed text is passed on, so ValidateEntry
                // receives the user's input rather than an empty list.
                if (numbers.Count == 0)
                {
                    numbers.Add(numbersBox.Text.Trim());
                }
                // When an existing client is being edited, that entry is left out of the entries
                // ValidateEntry compares against.
                List<PhonebookEntry> candidates = editingClient == null
                    ? phonebookEntries.ToList()
                    : phonebookEntries.Where(entry => entry != editingClient).ToList();
                string? validationError = PhonebookStore.ValidateEntry(nameBox.Text, numbers, editingClient != null, candidates);
                // On a validation error the message is shown and nothing is changed, and the
                // editor keeps its contents.
                if (!string.IsNullOrWhiteSpace(validationError))
                {
                    MessageBox.Show(validationError, "Nouveau client", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // A new entry is appended to phonebookEntries only after validation passes.
                // editingClient then points at it until the caller runs ClearEditor.
                if (editingClient == null)
                {
                    editingClient = new PhonebookEntry();
                    phonebookEntries.Add(editingClient);
                }

                // The name is stored trimmed and in invariant upper case, whatever casing the text
                // box showed.
                editingClient.Name = nameBox.Text.Trim().ToUpperInvariant();
                editingClient.Numbers = numbers;
                editingClient.Payer = payerCombo.SelectedIndex <= 0 ? string.Empty : payerCombo.SelectedItem!.ToString()!;
                SavePhonebook();
                RefreshPhonebookList(phonebookEntries);
                // Both lists are redrawn: the main form's phonebook view and this dialog's
                // filtered list.
                RefreshClientList();
                return true;
            }

            // Lists the clients whose name or one of whose numbers contains the search text.
            void RefreshClientList()
            {
                string search = searchBox.Text.Trim();
                list.Items.Clear();
                foreach (PhonebookEntry entry in phonebookEntries
                    .Where(entry => (entry.Name ?? string.Empty).Contains(search, StringComparison.CurrentCultureIgnoreCase) || entry.Numbers.Any(number => number.Contains(search, StringComparison.Ordinal)))
                    .OrderBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    // The entry object is kept in the row's Tag, which is how selection and delete
                    // find it again. Numbers are shown formatted and separated by " | ".
                    list.Items.Add(new ListViewItem(new[] { entry.Name, string.Join(" | ", entry.Numbers.Select(FormatPhoneNumberForDisplay)), entry.Payer }) { Tag = entry });
                }
            }

            // Clearing the list during a refresh leaves nothing selected, and LoadSelectedClient
            // ignores that case, so the editor is not wiped.
            list.SelectedIndexChanged += (_, _) => LoadSelectedClient();
            searchBox.TextChanged += (_, _) => RefreshClientList();

            Button newButton = new()
            {
                Left = formLeft,
                Top = 370,
                Width = 88,
                Height = 32,
                Text = "Nouveau"
            };
            Button saveButton = new()
            {
                Left = formLeft + 96,
                Top = 370,
                Width = 88,
                Height = 32,
                Text = "Enregistrer"
            };
            Button deleteButton = new()
            {
                Left = formLeft + 192,
                Top = 370,
                Width = 88,
                Height = 32,
                Text = "Supprimer"
            };
            Button closeButton = new()
            {
                Left = formLeft + 170,
                Top = 516,
                Width = 110,
                Height = 32,
                Text = "Fermer",
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };

            newButton.Click += (_, _) => ClearEditor();
            // The editor is cleared only after a successful save, so on a validation failure the
            // typed values stay for correction.
            saveButton.Click += (_, _) =>
            {
                if (SaveEditedClient())
                {
                    ClearEditor();
                }
            };
            // The row is removed from the shared phonebook only after a Yes, then saved, both
            // lists are redrawn and the editor is reset.
            deleteButton.Click += (_, _) =>
            {
                PhonebookEntry? selected = list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as PhonebookEntry : null;
                if (selected == null)
                {
                    return;
                }
                if (MessageBox.Show($"Supprimer {selected.Name} du carnet ?", "Supprimer", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    phonebookEntries.Remove(selected);
                    SavePhonebook();
                    RefreshPhonebookList(phonebookEntries);
                    RefreshClientList();
                    ClearEditor();
                }
            };
            closeButton.Click += (_, _) => form.Close();

            form.Controls.Add(searchBox);
            form.Controls.Add(list);
            form.Controls.Add(newButton);
            form.Controls.Add(saveButton);
            form.Controls.Add(deleteButton);
            form.Controls.Add(closeButton);

            // The dialog opens in new-client mode with the unfiltered list.
            ClearEditor();
            RefreshClientList();
            form.ShowDialog(this);
        }

        /// <summary>
        /// The payer manager works on one in-memory list loaded once when it opens. After every
        /// add, edit or delete it writes the whole list back with PayerStore.Save and rebuilds the
        /// rows. The dialog can be resized, and docking keeps the list filling the space between
        /// the intro text and the button panel.
        /// </summary>
        private void ShowPayerListDialog()
        {
            using Form form = new()
            {
                Text = "Gestion des payeurs",
                ClientSize = new Size(760, 500),
                MinimumSize = new Size(620, 420),
                FormBorderStyle = FormBorderStyle.Sizable,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false
            };

            Label intro = new()
            {
                Dock = DockStyle.Top,
                Height = 42,
                Padding = new Padding(12, 10, 12, 0),
                Text = "Créez ici les payeurs. Ils pourront ensuite être attachés aux clients depuis le phonebook."
            };

            ListView list = new()
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                HideSelection = false,
                MultiSelect = false
            };
            list.Columns.Add("Nom du payeur", 250);
            list.Columns.Add("Téléphone", 150);
            list.Columns.Add("Clients attachés", 110, HorizontalAlignment.Center);
            list.Columns.Add("Note", 220);

            Panel actions = new()
            {
                Dock = DockStyle.Bottom,
                Height = 54
            };

            Button addButton = new()
            {
                Left = 12,
                Top = 10,
                Width = 105,
                Height = 32,
                Text = "Ajouter"
            };
            Button editButton = new()
            {
                Left = 123,
                Top = 10,
                Width = 105,
                Height = 32,
                Text = "Modifier"
            };
            Button deleteButton = new()
            {
                Left = 234,
                Top = 10,
                Width = 105,
                Height = 32,
                Text = "Supprimer"
            };
            // Its OK DialogResult closes the dialog without a click handler. Anchoring alone does
            // not set its starting position, so PositionCloseButton places it.
            Button closeButton = new()
            {
                Width = 95,
                Height = 32,
                Top = 10,
                Text = "Fermer",
                DialogResult = DialogResult.OK,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };

            List<PayerEntry> payers = PayerStore.Load();

            // Keeps the button 12 pixels from the panel's right edge. For a panel 760 wide the
            // button's Left is 760 - 95 - 12 = 653.
            void PositionCloseButton()
            {
                closeButton.Left = actions.ClientSize.Width - closeButton.Width - 12;
            }

            // Rebuilds the rows in case-insensitive name order, with the number of clients
            // attached to each payer. BeginUpdate and EndUpdate keep the view from redrawing once
            // per added row.
            void RefreshPayerList()
            {
                list.BeginUpdate();
                list.Items.Clear();
                foreach (PayerEntry payer in payers.OrderBy(payer => payer.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    int usageCount = CountClientsAttachedToPayer(payer.Name);
                    ListViewItem item = new(payer.Name)
                    {
                        Tag = payer
                    };
                    item.SubItems.Add(string.IsNullOrWhiteSpace(payer.PhoneNumber) ? string.Empty : FormatPhoneNumberForDisplay(payer.PhoneNumber));
                    item.SubItems.Add(usageCount.ToString());
                    item.SubItems.Add(payer.Note);
                    list.Items.Add(item);
                }
                list.EndUpdate();
            }

            addButton.Click += (_, _) =>
            {
                PayerEntry newPayer = new();
                // The editor fills the blank PayerEntry, and it is added to the list only when the
                // user confirms, so cancelling leaves the list unchanged.
                if (!ShowPayerEditorDialog(newPayer, payers))
                {
                    return;
                }
                payers.Add(newPayer);
                PayerStore.Save(payers);
                RefreshPayerList();
            };

            editButton.Click += (_, _) =>
            {
                if (list.SelectedItems.Count == 0 || list.SelectedItems[0].Tag is not PayerEntry oldPayer)
                {
                    return;
                }

                // The edit is done on a copy, so cancelling leaves the stored payer untouched. The
                // list passed to the editor leaves out the original, so keeping the same name is
                // not reported as a duplicate.
                var updated = new PayerEntry
                {
                    Name = oldPayer.Name,
                    PhoneNumber = oldPayer.PhoneNumber,
                    Note = oldPayer.Note
                };
                if (!ShowPayerEditorDialog(updated, payers.Where(payer => payer != oldPayer).ToList()))
                {
                    return;
                }

                // The old name is captured before being overwritten. The ordinal comparison also
                // counts a change of case alone as a rename, while the editor's duplicate check
                // ignores case.
                string oldName = oldPayer.Name;
                bool nameChanged = !string.Equals(oldName, updated.Name, StringComparison.Ordinal);
                oldPayer.Name = updated.Name;
                oldPayer.PhoneNumber = updated.PhoneNumber;
                oldPayer.Note = updated.Note;
                PayerStore.Save(payers);
                if (nameChanged)
                {
                    // Clients attached under the old name are moved to the new name, and the
                    // phonebook is saved only when the name actually changed.
                    PayerStore.RenameAttachedPayerName(phonebookEntries, oldName, updated.Name);
                    SavePhonebook();
                }
                RefreshPayerList();
                // The main phonebook view is redrawn because the payer names it shows may have
                // changed.
                RefreshPhonebookList(phonebookEntries);
            };

            // Double-clicking a row opens the same editor as the edit button.
            list.DoubleClick += (_, _) => editButton.PerformClick();

            deleteButton.Click += (_, _) =>
            {
                if (list.SelectedItems.Count == 0 || list.SelectedItems[0].Tag is not PayerEntry payer)
                {
                    return;
                }

                // Deleting a payer does not touch the phonebook, and attached clients keep the
                // payer name as plain text. The count is used only to warn about this.
                int usageCount = CountClientsAttachedToPayer(payer.Name);
                string suffix = usageCount == 0
                    ? string.Empty
                    : $" Les {usageCount} client(s) attaché(s) resteront dans le carnet avec leur nom de payeur conservé.";
                if (MessageBox.Show($"Supprimer ce payeur ?{suffix}", "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    return;
                }

                payers.Remove(payer);
                PayerStore.Save(payers);
                RefreshPayerList();
            };

            // The button is placed now and again on every panel resize, so it follows the right
            // edge when the dialog changes width.
            PositionCloseButton();
            actions.SizeChanged += (_, _) => PositionCloseButton();
            actions.Controls.Add(addButton);
            actions.Controls.Add(editButton);
            actions.Controls.Add(deleteButton);
            actions.Controls.Add(closeButton);
            // Docking is laid out from the last-added control backwards. The intro, added last,
            // takes the top, the actions panel the bottom, and the list fills what is left.
            form.Controls.Add(list);
            form.Controls.Add(actions);
            form.Controls.Add(intro);
            // Enter and Escape both close the dialog through the close button. Changes have
            // already been saved by then.
            form.AcceptButton = closeButton;
            form.CancelButton = closeButton;
            RefreshPayerList();
            form.ShowDialog(this);
        }

        /// <summary>
        /// Edits the given payer's fields in place, but only when the user confirms. allPayers is
        /// the set of names the new name must not duplicate. It returns true when the payer was
        /// updated and false on cancel or close.
        /// </summary>
        private bool ShowPayerEditorDialog(PayerEntry payer, IReadOnlyList<PayerEntry> allPayers)
        {
            using Form form = new()
            {
                Text = string.IsNullOrWhiteSpace(payer.Name) ? "Ajouter un payeur" : "Modifier le payeur",
                ClientSize = new Size(480, 245),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false
            };

            Label nameLabel = new() { Left = 18, Top = 24, Width = 100, Text = "Nom :" };
            TextBox nameBox = new()
            {
                Left = 122,
                Top = 20,
                Width = 340,
                CharacterCasing = CharacterCasing.Upper,
                Text = payer.Name
            };

            Label phoneLabel = new() { Left = 18, Top = 62, Width = 100, Text = "Téléphone :" };
            TextBox phoneBox = new()
            {
                Left = 122,
                Top = 58,
                Width = 340,
                Text = payer.PhoneNumber
            };

            Label noteLabel = new() { Left = 18, Top = 100, Width = 100, Text = "Note :" };
            TextBox noteBox = new()
            {
                Left = 122,
                Top = 96,
                Width = 340,
                Height = 72,
                Multiline = true,
                Text = payer.Note
            };

            Button okButton = new()
            {
                Left = 264,
                Top = 190,
                Width = 96,
                Height = 32,
                Text = "Enregistrer"
            };
            okButton.Click += (_, _) =>
            {
                // A blank name, or one equal to another payer's name ignoring case, is refused
                // with a warning and the dialog stays open. For example, "ali" is refused when
                // "ALI" exists.
                string name = nameBox.Text.Trim();
                if (string.IsNullOrWhiteSpace(name))
                {
                    MessageBox.Show("Indiquez le nom du payeur.", "Payeur", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    nameBox.Focus();
                    return;
                }
                if (allPayers.Any(existing => existing != payer && string.Equals(existing.Name, name, StringComparison.OrdinalIgnoreCase)))
                {
                    MessageBox.Show("Ce payeur existe déjà.", "Payeur", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    nameBox.Focus();
                    return;
                }

                // All three fields are stored trimmed, and only at this point, so an early return
                // above leaves the payer as it was.
                payer.Name = name;
                payer.PhoneNumber = phoneBox.Text.Trim();
                payer.Note = noteBox.Text.Trim();
                form.DialogResult = DialogResult.OK;
                form.Close();
            };
            Button cancelButton = new()
            {
                Left = 366,
                Top = 190,
                Width = 96,
                Height = 32,
                Text = "Annuler",
                DialogResult = DialogResult.Cancel
            };

            form.Controls.Add(nameLabel);
            form.Controls.Add(nameBox);
            form.Controls.Add(phoneLabel);
            form.Controls.Add(phoneBox);
            form.Controls.Add(noteLabel);
            form.Controls.Add(noteBox);
            form.Controls.Add(okButton);
            form.Controls.Add(cancelButton);
            form.AcceptButton = okButton;
            form.CancelButton = cancelButton;
            return form.ShowDialog(this) == DialogResult.OK;
        }

        // Detects the modem port(s)/signal, refreshes sold credits, archives full SMS
        // inboxes and starts the background timers. Recharge actions stay locked
        // until this completes.
        private async void MainForm_Load(object? sender, EventArgs e)
        {
            // Runs before the first await, while the form is still opening.
            ConfigureDjezzyControls();
            // The flag is cleared and the buttons are disabled before anything is awaited, so no
            // recharge can start while detection is pending.
            startupBalanceInitializationComplete = false;
            SetRechargeActionsEnabled(false);
            try
            {
                // Port and signal detection and the first balance reads finish before the inboxes
                // are checked.
                await AutoInitializeDeviceAsync();
                try
                {
                    await ArchiveSmsWhenInboxIsFullAsync("MOBILIS");
                    await ArchiveSmsWhenInboxIsFullAsync("OOREDOO");
                }
                catch
                {
                    // As in the periodic pass, a modem that does not answer must not keep the
                    // timers from starting.
                }

                // The timers start only after the startup modem passes are done.
                smsArchiveMonitorTimer.Start();
                automaticBackupTimer.Start();
                automaticCreditTimer.Start();
                // The first automatic-credit check runs now instead of waiting for the timer's
                // first tick.
                await CheckAutomaticCreditRequestsAsync();
            }
            finally
            {
                // Being in finally, the unlock happens even when detection or the credit check
                // throws, so the buttons are never left disabled.
                startupBalanceInitializationComplete = true;
                SetRechargeActionsEnabled(true);
            }
        }

        /// <summary>
        /// Purges expired SMS archives, shows "checking..." in the signal and balance labels, and
        /// then refreshes the sold-credit buttons only after port and signal detection has
        /// finished.
        /// </summary>
        private async Task AutoInitializeDeviceAsync()
        {
            SmsArchiveStore.PurgeExpired();
            SetOperatorSignalText("MOBILIS", "checking...");
            SetOperatorSignalText("OOREDOO", "checking...");
            soldCreditsLabel.Text = "Sold credits: checking...";
            await DetectPortAndSignalAsync();
            await RefreshAllOperatorSoldButtonsAsync();
        }

        /// <summary>
        /// Toggles a fixed set of 13 recharge-related buttons together, and null entries are
        /// skipped.
        /// </summary>
        private void SetRechargeActionsEnabled(bool enabled)
        {
            foreach (Control control in new Control[]
            {
                sendButton,
                ooredooOffersButton,
                ooredoo500Button,
                ooredoo1000Button,
                ooredoo1200Button,
                ooredoo1500Button,
                ooredoo2000Button,
                ooredoo2500Button,
                mobilisFactureButton,
                mobilisActivButton,
                ooredooActivButton,
                usePhonebookButton,
                djezzyActivButton
            })
            {
                if (control != null)
                {
                    control.Enabled = enabled;
                }
            }
        }

        /// <summary>
        /// Returns true once startup has finished. Until then it explains the wait and returns
        /// false, so the caller aborts.
        /// </summary>
        private bool EnsureRechargeActionsReady()
        {
            if (startupBalanceInitializationComplete)
            {
                return true;
            }

            MessageBox.Show(
                "Initialisation en cours : l'application détecte les ports et récupère les soldes des opérateurs actifs. Veuillez attendre la fin.",
                "RECHARGE MOBILE",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return false;
        }

        /// <summary>
        /// Lists the serial port names and then a final "ADB (DJEZZY phone)" entry. Because that
        /// entry is always added, the list is never empty, and index 0 is the first COM port or,
        /// when there are none, the ADB entry.
        /// </summary>
        private void LoadAvailablePorts()
        {
            portComboBox.Items.Clear();
            portComboBox.Items.AddRange(SerialPort.GetPortNames());
            portComboBox.Items.Add("ADB (DJEZZY phone)");

            if (portComboBox.Items.Count > 0)
            {
                portComboBox.SelectedIndex = 0;
            }
        }

        private async void operatorComboBox_SelectedIndexChanged(object? sender, EventArgs e)
        {
            SetPortForSelectedOperator();
            SetPinForSelectedOperator();
            // During initialisation only the port and PIN presets are applied. The signal and
            // balance refreshes are fire-and-forget and run only after startup, one after the
            // other so that they never hold the same port at once.
            if (isInitializing)
            {
                return;
            }

            await RefreshSignalAsync();
            await RefreshSoldCreditsAsync();
        }

        private void phoneTextBox_TextChanged(object? sender, EventArgs e)
        {
            SetOperatorForPhoneNumber();
        }

        /// <summary>
        /// Picks the operator from the number's prefix: "06…" selects MOBILIS, "05…" OOREDOO and
        /// "07…" DJEZZY, and any other prefix leaves the selection alone. Changing the selection
        /// runs operatorComboBox_SelectedIndexChanged, so typing a number can start a signal and
        /// balance refresh.
        /// </summary>
        private void SetOperatorForPhoneNumber()
        {
            string phoneNumber = phoneTextBox.Text.Trim();

            if (phoneNumber.StartsWith("06"))
            {
                operatorComboBox.SelectedItem = "MOBILIS";
            }
            else if (phoneNumber.StartsWith("05"))
            {
                operatorComboBox.SelectedItem = "OOREDOO";
            }
            else if (phoneNumber.StartsWith("07"))
            {
                operatorComboBox.SelectedItem = "DJEZZY";
            }
        }

        /// <summary>
        /// Selects the operator an action works with. Its port and PIN are preset as usual, but no
        /// signal or balance refresh is started, so none talks to the modem while the action does.
        /// </summary>
        private void SelectOperatorForAction(string selectedOperator)
        {
            // The selection-changed handler runs inside this assignment and reaches the
            // isInitializing check before its first await, so it returns right after setting the
            // port and PIN. The flag is then cleared again.
            isInitializing = true;
            operatorComboBox.SelectedItem = selectedOperator;
            isInitializing = false;
        }

        /// <summary>
        /// An ADB operator selects the ADB entry. Any other operator selects its preferred port
        /// only if that port is listed, and otherwise the current selection stays.
        /// </summary>
        private void SetPortForSelectedOperator()
        {
            string selectedOperator = operatorComboBox.Text;
            if (UsesAdbForOperator(selectedOperator))
            {
                portComboBox.SelectedItem = "ADB (DJEZZY phone)";
                return;
            }

            string preferredPort = GetPreferredPortForOperator(selectedOperator);
            if (!string.IsNullOrEmpty(preferredPort) && portComboBox.Items.Contains(preferredPort))
            {
                portComboBox.SelectedItem = preferredPort;
            }
        }

        /// <summary>
        /// Decides whether a send may go ahead on the current port. For ADB it requires a connected
        /// device with the configured serial and shows the reason otherwise. With no preferred port
        /// any selection is accepted. If the preferred port is listed but not selected, it is
        /// switched to: a preferred "COM5" with "COM3" selected moves to COM5 and returns true. If
        /// it is not listed, the user is warned and the result is false.
        /// </summary>
        private bool EnsurePortMatchesOperator(string selectedOperator)
        {
            if (UsesAdbForOperator(selectedOperator))
            {
                if (AndroidAdbService.TryGetConnectedDevice(ussdSettings.DjezzyAdbDeviceSerial, out _, out string adbReason))
                {
                    return true;
                }

                MessageBox.Show("Djezzy ADB is unavailable: " + adbReason, "ADB", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            string preferredPort = GetPreferredPortForOperator(selectedOperator);
            if (string.IsNullOrEmpty(preferredPort))
            {
                return true;
            }

            if (string.Equals(portComboBox.Text, preferredPort, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (portComboBox.Items.Contains(preferredPort))
            {
                portComboBox.SelectedItem = preferredPort;
                return true;
            }

            MessageBox.Show(
                $"Operator {selectedOperator} requires modem port {preferredPort}.\r\nPlease select the correct COM port before sending.",
                "Port Mismatch",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }

        private void SetPinForSelectedOperator()
        {
            string selectedOperator = operatorComboBox.Text;
            pinTextBox.Text = GetDefaultPinForOperator(selectedOperator);
        }

        /// <summary>
        /// Maps each of the three operators to its default PIN, and any other operator gets an
        /// empty string, so SetPinForSelectedOperator clears the box for it.
        /// </summary>
        private static string GetDefaultPinForOperator(string selectedOperator)
        {
            return selectedOperator switch
            {
                "MOBILIS" => "<mobilis-pin>",
                "OOREDOO" => "<ooredoo-pin>",
                "DJEZZY" => "<djezzy-pin>",
                _ => string.Empty
            };
        }

        /// <summary>
        /// A PIN typed by the user takes priority. When the box is blank, the operator's default is
        /// written back into it. The result can still be empty for an unknown operator, and
        /// sendButton_Click rejects that.
        /// </summary>
        private string EnsurePinForOperator(string selectedOperator)
        {
            string pin = pinTextBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(pin))
            {
                return pin;
            }

            pin = GetDefaultPinForOperator(selectedOperator);
            if (!string.IsNullOrWhiteSpace(pin))
            {
                pinTextBox.Text = pin;
            }

            return pin;
        }

        private async void sendButton_Click(object? sender, EventArgs e)
        {
            if (!EnsureRechargeActionsReady())
            {
                return;
            }

            string portName = portComboBox.Text;
            string phoneNumber = phoneTextBox.Text.Trim();
            string selectedOperator = operatorComboBox.Text;
            // The PIN is resolved before validation, so an empty box is filled with the operator's
            // default rather than rejected.
            string pin = EnsurePinForOperator(selectedOperator);
            string amount = amountTextBox.Text.Trim();

            if (string.IsNullOrEmpty(portName) || string.IsNullOrEmpty(phoneNumber) ||
                string.IsNullOrEmpty(amount) || string.IsNullOrEmpty(pin))
            {
                MessageBox.Show("Please select a port and enter phone number, PIN, and amount.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // This can show its own warning, and returning here sends nothing.
            if (!EnsurePortMatchesOperator(selectedOperator))
            {
                return;
            }

            // The check may have switched the combo to the operator's own port.
            portName = portComboBox.Text;
            // An empty result means BuildUssdString did not recognise the operator.
            string ussd = BuildUssdString(selectedOperator, phoneNumber, pin, amount);
            if (string.IsNullOrEmpty(ussd))
            {
                MessageBox.Show("Unknown operator selected.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Nothing is sent unless the user confirms the exact USSD text.
            if (!ConfirmUssdSend(ussd))
            {
                return;
            }

            try
            {
                // The send is passed as a delegate, so ExecuteOperationWithSoldComparisonAsync
                // decides when it runs in relation to its sold-credit readings. The USSD text,
                // number and amount travel with it.
                await ExecuteOperationWithSoldComparisonAsync(portName, selectedOperator, pin, () => SendUssdAsync(portName, ussd), "USSD sent", ussd, phoneNumber, amount);
            }
            catch (Exception ex)
            {
                // Any exception from the comparison or the send ends up here as a single error
                // message.
                MessageBox.Show($"Failed to send USSD: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

    }
}
