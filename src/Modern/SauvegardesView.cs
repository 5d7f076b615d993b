/*
 * Settings page that lists backup files from the resolved backup folder, creates or restores
 * backups, and edits both the backup settings and a shared payers folder. The constructor loads
 * the saved settings, builds both cards, copies the settings into the controls, then fills the
 * table. That order is required because LoadIntoFields and RefreshTable read controls that only
 * exist after BuildLayout. Folder resolution, the file listing, backup creation and opening the
 * folder all go through Current(), which reads the values on screen rather than the saved
 * backupSettings field. Outcomes reach the host through StatusChanged or through message boxes.
 */
using System.Drawing;

namespace FlexyUSSDWindows.Modern;

internal class SauvegardesView : UserControl
{
    /// <summary>
    /// Last loaded or saved settings. It is replaced only in SaveSettings and otherwise only seeds
    /// the controls in LoadIntoFields.
    /// </summary>
    private BackupSettings backupSettings;
    /// <summary>
    /// The null! fields are assigned while BuildLayout runs inside the constructor, before anything
    /// reads them.
    /// </summary>
    private CheckBox dropboxCheck = null!;
    private CheckBox autoCheck = null!;
    private TextBox folderBox = null!;
    private Label folderLabel = null!;
    private ListView table = null!;
    private Label footer = null!;
    private TextBox sharedBox = null!;
    private Label sharedLabel = null!;
    /// <summary>
    /// Raised with a short status text after a successful save, backup, restore or shared-folder
    /// sync; failures use message boxes instead.
    /// </summary>
    public event EventHandler<string>? StatusChanged;

    public SauvegardesView()
    {
        Dock = DockStyle.Fill;
        BackColor = ModernTheme.PageBackground;
        Padding = new Padding(24);
        Font = ModernTheme.Body;
        // Must be loaded before LoadIntoFields, which copies these values into the controls.
        backupSettings = ApplicationBackupService.LoadSettings();
        BuildLayout();
        LoadIntoFields();
        RefreshTable();
    }

    private void BuildLayout()
    {
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The settings card gets a fixed 440-pixel column and the backup table takes the remaining
        // width.
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 440));
        grid.Controls.Add(BuildTableCard(), 0, 0);
        grid.Controls.Add(BuildSettingsCard(), 1, 0);
        Controls.Add(grid);
    }

    private Control BuildTableCard()
    {
        var card = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 20, 0), Title = "Sauvegardes existantes", Hint = "la plus récente en premier", Padding = new Padding(16, 44, 16, 16) };
        table = ModernUi.CreateTable(("Fichier", HorizontalAlignment.Left), ("Date", HorizontalAlignment.Left), ("Taille", HorizontalAlignment.Right));
        table.Location = new Point(16, 50);
        var restore = ModernUi.CreateButton("RESTAURER LA SÉLECTION", 260, IconKind.Archive);
        restore.Click += (_, _) => RestoreSelected();
        var openFolder = ModernUi.CreateButton("OUVRIR LE DOSSIER", 210);
        openFolder.Click += (_, _) => OpenFolder();
        footer = ModernUi.CreateText("—", 18, 0, 0, ModernTheme.Small, ModernTheme.TextMuted);
        card.Controls.Add(table); card.Controls.Add(restore); card.Controls.Add(openFolder); card.Controls.Add(footer);
        // Recomputes the layout on every resize. The table fills the width minus 16 pixels on each
        // side, and its height leaves 50 pixels on top and 120 below for the buttons and footer,
        // with a floor of 140. For example, a card 500 pixels high gives a table 330 pixels high.
        card.Resize += (_, _) =>
        {
            table.Width = card.Width - 32;
            table.Height = Math.Max(140, card.Height - 50 - 120);
            restore.Location = new Point(16, table.Bottom + 14);
            openFolder.Location = new Point(restore.Right + 10, table.Bottom + 14);
            footer.Location = new Point(18, restore.Bottom + 14);
            ModernUi.AutoSizeColumns(table, 0, 200);
        };
        return card;
    }

    private Control BuildSettingsCard()
    {
        var card = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(0), Title = "Réglages", Padding = new Padding(16, 44, 16, 16) };
        var notice = ModernUi.CreateNotice("Données partagées avec l'ancienne interface.", 392, ModernTheme.AccentSoft, ModernTheme.AccentSoftBorder, ModernTheme.AccentDark);
        notice.Location = new Point(16, 50);
        dropboxCheck = ModernUi.CreateCheckBox("Sauvegarder dans Dropbox si disponible", 16, 108);
        // Toggling Dropbox only re-evaluates the folder box and label; the table keeps its old
        // listing until the next RefreshTable.
        dropboxCheck.CheckedChanged += (_, _) => UpdateFolderState();
        autoCheck = ModernUi.CreateCheckBox("Sauvegarde automatique à la fermeture", 16, 136);
        card.Controls.Add(ModernUi.CreateCaption("Dossier personnalisé", 16, 168));
        var folderField = ModernUi.CreateField(out folderBox, 290, placeholder: "laisser vide pour le dossier par défaut");
        folderField.Location = new Point(16, 188);
        var browse = ModernUi.CreateButton("PARCOURIR", 120, IconKind.None, false, default, 38);
        browse.Location = new Point(312, 188);
        browse.Click += (_, _) => BrowseFolder();
        folderLabel = ModernUi.CreateText("—", 16, 234, 392, ModernTheme.Small, ModernTheme.TextMuted);
        var save = ModernUi.CreateButton("ENREGISTRER LES RÉGLAGES", 392, IconKind.Check, false, default, 42);
        save.Location = new Point(16, 262);
        save.Click += (_, _) => SaveSettings();
        var create = ModernUi.CreateButton("CRÉER UNE SAUVEGARDE", 392, IconKind.Archive, true, default, 42);
        create.Location = new Point(16, 312);
        create.Click += (_, _) => CreateBackup();
        card.Controls.Add(ModernUi.CreateCaption("Dossier commun des payeurs (avec ADSL&Recharge)", 16, 378));
        var sharedField = ModernUi.CreateField(out sharedBox, 290, placeholder: "Dropbox ou tout autre dossier");
        sharedField.Location = new Point(16, 398);
        var sharedBrowse = ModernUi.CreateButton("PARCOURIR", 120, IconKind.None, false, default, 38);
        sharedBrowse.Location = new Point(312, 398);
        sharedBrowse.Click += (_, _) => BrowseSharedFolder();
        sharedLabel = ModernUi.CreateText("—", 16, 444, 392, ModernTheme.Small, ModernTheme.TextMuted);
        var sharedSave = ModernUi.CreateButton("ACTIVER / SYNCHRONISER", 392, IconKind.Refresh, false, default, 42);
        sharedSave.Location = new Point(16, 472);
        sharedSave.Click += (_, _) => SaveSharedFolder();
        card.Controls.Add(sharedField); card.Controls.Add(sharedBrowse); card.Controls.Add(sharedLabel); card.Controls.Add(sharedSave);
        card.Controls.Add(notice); card.Controls.Add(dropboxCheck); card.Controls.Add(autoCheck);
        card.Controls.Add(folderField); card.Controls.Add(browse); card.Controls.Add(folderLabel);
        card.Controls.Add(save); card.Controls.Add(create);
        // Pins both browse buttons to the right edge and lets the fields fill the space to their
        // left, with a floor of 140. For a 440-pixel card, browse.Left = 440 - 16 - 120 = 304, so
        // the fields become 278 pixels wide.
        card.Resize += (_, _) =>
        {
            var width = card.Width - 32;
            notice.Width = width; folderLabel.Width = width; save.Width = width; create.Width = width;
            browse.Left = card.Width - 16 - browse.Width;
            folderField.Width = Math.Max(140, browse.Left - 26);
            sharedBrowse.Left = browse.Left;
            sharedField.Width = folderField.Width;
            sharedLabel.Width = width;
            sharedSave.Width = width;
        };
        return card;
    }

    /// <summary>
    /// Setting dropboxCheck.Checked raises CheckedChanged only if the value changes, so
    /// UpdateFolderState is also called explicitly to cover the unchanged case.
    /// </summary>
    private void LoadIntoFields()
    {
        dropboxCheck.Checked = backupSettings.UseDropbox;
        autoCheck.Checked = backupSettings.AutoBackupEnabled;
        folderBox.Text = backupSettings.CustomFolder ?? string.Empty;
        UpdateFolderState();
        // The shared payers folder comes from SharedPayers, not from backupSettings, and
        // SaveSettings does not store it.
        sharedBox.Text = SharedPayers.Folder ?? string.Empty;
        UpdateSharedState();
    }

    private void UpdateFolderState()
    {
        // The custom folder can only be edited while Dropbox is off.
        folderBox.Enabled = !dropboxCheck.Checked;
        // Any failure to resolve the folder is shown in the label instead of propagating to the
        // caller.
        try { folderLabel.Text = "Dossier utilisé : " + ApplicationBackupService.GetBackupDirectory(Current()); }
        catch (Exception error) { folderLabel.Text = "Dossier indisponible : " + error.Message; }
    }

    /// <summary>
    /// Blank or whitespace folder text becomes null; anything else is trimmed, so "  D:\Sav  "
    /// becomes "D:\Sav".
    /// </summary>
    private BackupSettings Current() => new()
    {
        UseDropbox = dropboxCheck.Checked,
        AutoBackupEnabled = autoCheck.Checked,
        CustomFolder = string.IsNullOrWhiteSpace(folderBox.Text) ? null : folderBox.Text.Trim(),
    };

    private void RefreshTable()
    {
        // EndUpdate sits after the try, and the catch handles every exception, so the table is
        // always unfrozen.
        table.BeginUpdate(); table.Items.Clear();
        try
        {
            var folder = ApplicationBackupService.GetBackupDirectory(Current());
            if (Directory.Exists(folder))
            {
                // Every file in the folder is listed whatever its extension, newest write time
                // first, capped at 200 entries.
                var files = new DirectoryInfo(folder).GetFiles().OrderByDescending(file => file.LastWriteTime).Take(200).ToList();
                foreach (var file in files)
                {
                    // The full path in Tag is what RestoreSelected passes to RestoreBackup.
                    var item = new ListViewItem(file.Name) { Tag = file.FullName };
                    item.SubItems.Add(file.LastWriteTime.ToString("dd/MM/yyyy HH:mm", ModernUi.French));
                    item.SubItems.Add(FormatSize(file.Length));
                    table.Items.Add(item);
                }
                // The count shown is the capped list size, so it never exceeds 200.
                footer.Text = files.Count == 0 ? "Aucune sauvegarde dans ce dossier pour le moment." : $"{files.Count} fichier(s) · dossier : {folder}";
            }
            else footer.Text = "Dossier de sauvegarde absent : " + folder;
        }
        catch (Exception error) { footer.Text = "Lecture impossible : " + error.Message; }
        table.EndUpdate();
        ModernUi.AutoSizeColumns(table, 0, 200);
    }

    /// <summary>
    /// At 1,048,576 bytes or more, sizes are shown in Mo with one decimal; below that, in Ko with
    /// no decimals. For example, 1,572,864 bytes gives 1.5 Mo in the French number format, and
    /// 2,048 bytes gives 2 Ko.
    /// </summary>
    private static string FormatSize(long bytes)
        => bytes >= 1024 * 1024 ? (bytes / 1048576.0).ToString("N1", ModernUi.French) + " Mo" : (bytes / 1024.0).ToString("N0", ModernUi.French) + " Ko";

    private void UpdateSharedState()
    {
        var folder = SharedPayers.Folder;
        sharedLabel.Text = string.IsNullOrWhiteSpace(folder) ? "Désactivé — choisissez le même dossier dans ADSL&Recharge." : "Actif : " + folder;
    }

    private void BrowseSharedFolder()
    {
        using var dialog = new FolderBrowserDialog { Description = "Dossier commun des payeurs (le même dans ADSL&Recharge)" };
        // The dialog opens at the typed folder, or at the suggested folder when the box is blank.
        dialog.SelectedPath = string.IsNullOrWhiteSpace(sharedBox.Text) ? SharedPayers.SuggestedFolder() : sharedBox.Text;
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            sharedBox.Text = dialog.SelectedPath;
        }
    }

    private void SaveSharedFolder()
    {
        try
        {
            // Blank text is passed on as empty rather than rejected, which turns shared payer
            // management off.
            var folder = sharedBox.Text?.Trim();
            if (!string.IsNullOrWhiteSpace(folder))
            {
                // The folder is created before SetFolder and Sync so that a newly typed path
                // exists on disk.
                Directory.CreateDirectory(folder);
            }
            SharedPayers.SetFolder(folder);
            // Sync returns the number of imported settlements used in the status text.
            var imported = SharedPayers.Sync();
            UpdateSharedState();
            // A LastError set by SetFolder or Sync is shown as a warning instead of the success
            // status.
            if (SharedPayers.LastError is { } problem)
            {
                MessageBox.Show(problem, "Dossier commun", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                StatusChanged?.Invoke(this, string.IsNullOrWhiteSpace(folder)
                    ? "Gestion commune des payeurs désactivée"
                    : $"Payeurs synchronisés · {imported} règlement(s) importé(s)");
            }
        }
        catch (Exception error)
        {
            MessageBox.Show("Dossier commun impossible : " + error.Message, "Dossier commun", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void BrowseFolder()
    {
        using var dialog = new FolderBrowserDialog { Description = "Dossier de sauvegarde" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Unchecking Dropbox fires UpdateFolderState before the new path is set, so it runs again
        // after the text changes.
        dropboxCheck.Checked = false;
        folderBox.Text = dialog.SelectedPath;
        UpdateFolderState();
        // The listing follows the on-screen settings, so the newly chosen folder is shown even
        // though nothing has been saved yet.
        RefreshTable();
    }

    private void SaveSettings()
    {
        try
        {
            // The field is replaced before saving, so if SaveSettings throws, backupSettings
            // already holds the unsaved values.
            backupSettings = Current();
            ApplicationBackupService.SaveSettings(backupSettings);
            UpdateFolderState(); RefreshTable();
            StatusChanged?.Invoke(this, "Réglages de sauvegarde enregistrés");
        }
        catch (Exception error) { MessageBox.Show("Enregistrement impossible : " + error.Message, "Sauvegardes", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private void CreateBackup()
    {
        try
        {
            // Uses the on-screen settings even if they have not been saved.
            var path = ApplicationBackupService.CreateBackup(Current());
            RefreshTable(); StatusChanged?.Invoke(this, "Sauvegarde créée");
            MessageBox.Show("Sauvegarde créée :\r\n" + path, "Sauvegardes", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception error) { MessageBox.Show("Sauvegarde impossible : " + error.Message, "Sauvegardes", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private void RestoreSelected()
    {
        // Only the first selected item is restored.
        if (table.SelectedItems.Count == 0) { MessageBox.Show("Sélectionnez une sauvegarde à restaurer.", "Restauration", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // Returns silently when the row has no usable path.
        if (table.SelectedItems[0].Tag is not string file || string.IsNullOrWhiteSpace(file)) return;
        if (MessageBox.Show("La restauration remplace les données actuelles (carnet, historique, règlements, paramètres) par celles de la sauvegarde.\r\n\r\nContinuer ?", "Restauration", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try
        {
            ApplicationBackupService.RestoreBackup(file);
            StatusChanged?.Invoke(this, "Sauvegarde restaurée");
            // The table is not refreshed here; as the message says, other screens only pick up the
            // restored data after a restart.
            MessageBox.Show("Restauration terminée. Fermez et relancez l'application pour que tous les écrans relisent les données.", "Restauration", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception error) { MessageBox.Show("Restauration impossible : " + error.Message, "Restauration", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private void OpenFolder()
    {
        try
        {
            var folder = ApplicationBackupService.GetBackupDirectory(Current());
            // The folder is created if it is missing so the shell has something to open.
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            // UseShellExecute must be true to open a folder path with the shell's default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (Exception error) { MessageBox.Show("Ouverture impossible : " + error.Message, "Sauvegardes", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
