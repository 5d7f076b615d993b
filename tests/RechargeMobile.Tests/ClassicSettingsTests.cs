/*
 * Drives the classic window's other menus and timers, checking what they write to the stores and
 * files and what they show. Each test seeds state, opens a dialog from a menu item, and either
 * answers it through Window.Answer or keeps it open with Open. Clicks that open further dialogs
 * are posted with Window.Post and followed by Window.Answered. Files the tests choose live in
 * fresh temporary folders made by Temp. Tests that change the window's live settings or timers set
 * them back before ending.
 */
namespace FlexyUSSDWindows.Tests;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// The classic window's other menus: the Paramètres dialogs, the phonebook files, received SMS,
/// operation history, about and the timers' jobs.
/// </summary>
public class ClassicSettingsTests : ClassicJobs
{
    public ClassicSettingsTests(ClassicWindow window) : base(window)
    {
    }

    /// <summary>
    /// Each call makes a new GUID-named folder under the temp path and returns a path inside it.
    /// The file itself is not created, so runs and tests never share a file.
    /// </summary>
    private static string Temp(string name)
    {
        string folder = Path.Combine(Path.GetTempPath(), "classic-jobs-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, name);
    }

    /// <summary>Opens a dialog from a menu item and returns it open.</summary>
    private Form Open(string title, Action open)
    {
        // The handler only keeps the shown dialog, so it is returned still open, and the caller
        // must close it.
        Form dialog = null!;
        Window.Answer(title, shown => dialog = shown);
        open();
        Window.Answered();
        return dialog;
    }

    [Fact]
    public void BackupIsWrittenAndRestoredIntoTheWindow()
    {
        // Only the fresh folder of the "backups" path is used, as the backup target.
        string folder = Path.GetDirectoryName(Temp("backups"))!;
        Seed(Client("ALI", "0661112233"));
        var backup = Open("Backup / Restore", () => Item("Backup / Restore"));
        Window.Ui(() =>
        {
            // Index 1 is the choice that saves UseDropbox as false, and the folder typed here
            // becomes CustomFolder.
            ClassicWindow.Find<ComboBox>(backup).SelectedIndex = 1;
            backup.Controls.OfType<TextBox>().Single().Text = folder;
            ClassicWindow.Click(backup, "Enregistrer");
        });
        // The "Backup" message shown after saving is closed, and exactly one zip must result.
        Window.Answer("Backup", box => box.Close());
        Window.Post(() => ClassicWindow.Click(backup, "Sauvegarder"));
        Window.Answered();
        string zip = Directory.GetFiles(folder, "*.zip").Single();

        // Seeding SARA over ALI means that only a real import can bring ALI back.
        Seed(Client("SARA", "0552223344"));
        Window.Answer("Choisir un backup", open => ClassicWindow.ChooseFile(open, zip));
        // The two "Importer backup" answers are used in order: Yes to the confirmation, then
        // closing the result message.
        Window.Answer("Importer backup", ClassicWindow.Yes);
        Window.Answer("Importer backup", box => box.Close());
        Window.Post(() => ClassicWindow.Click(backup, "Importer"));
        Window.Answered();
        Window.Ui(() => backup.Close());

        Assert.Equal((false, folder), (ApplicationBackupService.LoadSettings().UseDropbox, ApplicationBackupService.LoadSettings().CustomFolder));
        Assert.Equal(new[] { "ALI" }, PhonebookStore.Load().Select(entry => entry.Name));
        // The import reaches the in-window phonebook as well as the stored file.
        Assert.Equal(new[] { "ALI" }, Phonebook().Select(entry => entry.Name));
    }

    [Fact]
    public void SupplierGetsTheAutomaticCreditRequestOnceWhenTheBalanceIsLow()
    {
        Window.Answer("Fournisseurs et demande automatique de crédit", dialog =>
        {
            // Controls are picked by position. The assertion below ties the second check box, the
            // second single-line box and the fourth number box to IsActive, SupplierNumber and
            // RequestedCreditAmountDzd.
            dialog.Controls.OfType<CheckBox>().ElementAt(1).Checked = true;
            dialog.Controls.OfType<TextBox>().Where(box => !box.Multiline).ElementAt(1).Text = "0550000001";
            dialog.Controls.OfType<NumericUpDown>().ElementAt(2).Value = 100000;
            dialog.Controls.OfType<NumericUpDown>().ElementAt(3).Value = 20000;
            ClassicWindow.Click(dialog, "Enregistrer");
        });
        Item("Fournisseurs / crédit auto");
        Window.Answered();
        Assert.Equal((true, "0550000001", 20000m), (UssdSettingsStore.Load().OoredooSupplierCredit.IsActive, UssdSettingsStore.Load().OoredooSupplierCredit.SupplierNumber, UssdSettingsStore.Load().OoredooSupplierCredit.RequestedCreditAmountDzd));

        // The OOREDOO SIM's sent count is taken before the ticks, so only new messages are
        // counted.
        int sent = Window.Modem!.Sim("OOREDOO")["sent"]!.AsArray().Count;
        // Two ticks, each waiting until isAutomaticCreditRequestRunning is false, yet only one SMS
        // is added: the request is sent once.
        Window.Tick("automaticCreditTimer");
        Window.WaitFor(() => !Window.Get<bool>("isAutomaticCreditRequestRunning"));
        Window.Tick("automaticCreditTimer");
        Window.WaitFor(() => !Window.Get<bool>("isAutomaticCreditRequestRunning"));

        var sms = Window.Modem.Sim("OOREDOO")["sent"]!.AsArray();
        Assert.Equal(sent + 1, sms.Count);
        Assert.Equal("0550000001", (string)sms.Last()!["to"]!);
        Assert.EndsWith("20000 DA.", (string)sms.Last()!["body"]!);
        Assert.Equal("Demande crédit automatique", SentSmsStore.Load().First().Type);
        Assert.NotNull(UssdSettingsStore.Load().OoredooSupplierCredit.LastAutomaticRequestAt);
        // The request is switched off in the window's live settings, so the shared window is not
        // left with it active.
        Window.Ui(() => Window.Get<UssdSettings>("ussdSettings").OoredooSupplierCredit.IsActive = false);
    }

    [Fact]
    public void SentSmsAreListedNewestFirst()
    {
        // The added entry is the newest, so it must be row 0, whose SubItems[3] holds the
        // recipient.
        SentSmsStore.Add("OOREDOO", "/dev/ttyUSB1", "0550000002", "Merci pour le reglement.", "Remerciement payeur");
        var dialog = Open("SMS envoyés", () => Item("SMS envoyés"));
        var rows = Window.Ui(() => ClassicWindow.Find<ListView>(dialog).Items.Cast<ListViewItem>().Select(item => item.SubItems[3].Text).ToList());
        Window.Ui(() => dialog.Close());
        Assert.Equal(SentSmsStore.Load().Count, rows.Count);
        Assert.Equal("0550000002", rows[0]);
    }

    [Fact]
    public void ClientManagerListsEditsAndDeletesClients()
    {
        Seed(Client("ALI", "0661112233"), Client("SARA", "0552223344"));
        var dialog = Open("Gestion des clients", () => Item("Gestion des clients"));
        var list = Window.Ui(() => ClassicWindow.Find<ListView>(dialog));
        List<string> Names() => Window.Ui(() => list.Items.Cast<ListViewItem>().Select(item => item.Text).ToList());
        Assert.Equal(new[] { "ALI", "SARA" }, Names());
        // The filter box is found by its Top of 14, and typing "0552" filters the list without a
        // button.
        Window.Ui(() => ClassicWindow.Find<TextBox>(dialog, box => box.Top == 14).Text = "0552");
        Assert.Equal(new[] { "SARA" }, Names());

        Window.Ui(() =>
        {
            // SARA is given two numbers and saved. The filter is then switched to ALI, and ALI is
            // selected for the deletion confirmed below.
            list.Items[0].Selected = true;
            ClassicWindow.Find<TextBox>(dialog, box => box.Multiline).Text = "0552223344\r\n0662223344";
            ClassicWindow.Click(dialog, "Enregistrer");
            ClassicWindow.Find<TextBox>(dialog, box => box.Top == 14).Text = "ALI";
            list.Items[0].Selected = true;
        });
        Window.Answer("Supprimer", ClassicWindow.Yes);
        Window.Post(() => ClassicWindow.Click(dialog, "Supprimer"));
        Window.Answered();
        Window.Ui(() => dialog.Close());

        // ALI was deleted and SARA keeps both edited numbers.
        var saved = PhonebookStore.Load().Single();
        Assert.Equal("SARA", saved.Name);
        Assert.Equal(new[] { "0552223344", "0662223344" }, saved.Numbers);
    }

    [Fact]
    public void PayerIsAddedAndItsRenameFollowsItsClients()
    {
        // The client already names ALPHA before that payer exists, so adding ALPHA shows a client
        // count of 1 in SubItems[2].
        PayerStore.Save(Array.Empty<PayerEntry>());
        var client = Client("ALI", "0661112233");
        client.Payer = "ALPHA";
        Seed(client);
        var dialog = Open("Gestion des payeurs", () => Item("Gestion des payeurs"));
        Window.Answer("Ajouter un payeur", editor =>
        {
            ClassicWindow.All<TextBox>(editor).First().Text = "ALPHA";
            ClassicWindow.Click(editor, "Enregistrer");
        });
        Window.Post(() => ClassicWindow.Click(dialog, "Ajouter"));
        Window.Answered();
        var list = Window.Ui(() => ClassicWindow.Find<ListView>(dialog));
        Assert.Equal("ALPHA 1", Window.Ui(() => list.Items[0].Text + " " + list.Items[0].SubItems[2].Text));

        Window.Ui(() => list.Items[0].Selected = true);
        Window.Answer("Modifier le payeur", editor =>
        {
            // Renaming ALPHA to OMEGA must also rewrite the attached client's Payer.
            ClassicWindow.All<TextBox>(editor).First().Text = "OMEGA";
            ClassicWindow.Click(editor, "Enregistrer");
        });
        Window.Post(() => ClassicWindow.Click(dialog, "Modifier"));
        Window.Answered();
        Window.Ui(() => dialog.Close());

        Assert.Equal(new[] { "OMEGA" }, PayerStore.Load().Select(payer => payer.Name));
        Assert.Equal("OMEGA", PhonebookStore.Load().Single().Payer);
    }

    [Fact]
    public void UssdSettingsDialogSavesItsFieldsAndKeepsTheOthers()
    {
        // These two fields are set on the window's live settings object and are not shown in the
        // dialog, so the assertions prove that saving keeps them.
        var settings = Window.Get<UssdSettings>("ussdSettings");
        string template = settings.DjezzyFactureTemplate;
        Window.Ui(() =>
        {
            settings.MobilisSupplierCredit.SupplierNumber = "0660000009";
            settings.ApiOrderPartnerCode = "P-17";
        });
        Window.Answer("Configure USSD Commands and COM Ports", dialog =>
        {
            // The fourth 556-wide box is the Djezzy facture template, as the assertion below
            // confirms. The 180-wide box takes the MOBILIS port, typed in.
            dialog.Controls.OfType<TextBox>().Where(box => box.Width == 556).ElementAt(3).Text = "*761*{phone}*{amount}*{pin}*1#";
            ClassicWindow.TypeInto(dialog.Controls.OfType<TextBox>().First(box => box.Width == 180), Window.Modem!.Ports["MOBILIS"]);
            ClassicWindow.Click(dialog, "Save");
        });
        Menu("configureUssdCommandsToolStripMenuItem");
        Window.Answered();
        Window.Settle();

        var saved = UssdSettingsStore.Load();
        Assert.Equal("*761*{phone}*{amount}*{pin}*1#", saved.DjezzyFactureTemplate);
        Assert.Equal(("0660000009", "P-17"), (saved.MobilisSupplierCredit.SupplierNumber, saved.ApiOrderPartnerCode));
        Assert.Equal(Window.Modem!.Ports["MOBILIS"], saved.MobilisPort);
        // After the save, the Mobilis button shows the GTS balance the modem reports.
        Assert.Equal($"MOBILIS GTS: {Money(Balance("MOBILIS"))} DZD", Window.Ui(() => Control<Button>("mobilisSoldButton").Text));
        // The template is put back on the live settings so later tests see the earlier value.
        Window.Ui(() => Window.Get<UssdSettings>("ussdSettings").DjezzyFactureTemplate = template);
    }

    [Fact]
    public void SaveWritesThePhonebookAsShown()
    {
        Seed(Client("ALI", "0661112233"));
        // The name is changed only in memory, so the stored name can change only through the save
        // menu.
        Window.Ui(() => Phonebook()[0].Name = "ALI B");
        Window.Answer("Phonebook", box => box.Close());
        Menu("savePhonebookToolStripMenuItem");
        Window.Answered();
        Assert.Equal("ALI B", PhonebookStore.Load().Single().Name);
    }

    [Fact]
    public void ExportWritesCsvOrJsonByExtension()
    {
        var client = Client("ALI", "0661112233", "0551112233");
        client.Payer = "ALPHA";
        Seed(client);
        string csv = Temp("phonebook.csv"), json = Temp("phonebook.json");
        // The same menu item writes both files, and the format follows the chosen file's
        // extension.
        foreach (var path in new[] { csv, json })
        {
            Window.Answer("Export Phonebook", dialog => ClassicWindow.ChooseFile(dialog, path));
            Window.Answer("Phonebook", box => box.Close());
            Menu("exportPhonebookToolStripMenuItem");
            Window.Answered();
        }

        // The CSV quotes text fields, joins numbers with " | ", leaves the last-sent fields empty
        // and writes a total of 0.
        Assert.Equal(new[] { "Name,Payer,PhoneNumber,LastSentAmount,LastSentDateTime,TotalSentAmount", "\"ALI\",\"ALPHA\",\"0661112233 | 0551112233\",,,0" }, File.ReadAllLines(csv));
        Assert.Equal("ALPHA", JsonSerializer.Deserialize<List<PhonebookEntry>>(File.ReadAllText(json))!.Single().Payer);
    }

    [Fact]
    public void DatImportAddsAndRenamesAfterABackup()
    {
        Seed(Client("ALI", "0661112233"));
        string dat = Temp("contacts.dat");
        // The comment line is skipped. "Name: ALI BEN" with the next line's number updates ALI,
        // since that number is already stored. NADIA and SARA come in one-line forms, and the bare
        // number gets a generated name: Added 3, Updated 1.
        File.WriteAllLines(dat, new[] { "# contacts", "Name: ALI BEN", "Mobile: 0661112233", "Name: NADIA; Mobile: 0771112233", "SARA;0552223344", "0773334455" });
        Window.Answer("Import Phonebook From DAT", dialog => ClassicWindow.ChooseFile(dialog, dat));
        Window.Answer("Import Phonebook", box => box.Close());
        Menu("importPhonebookDatToolStripMenuItem");
        Window.Answered();

        Assert.Contains("Added: 3, Updated: 1", Window.Last("Import Phonebook"));
        // The stored entries come back sorted by name.
        Assert.Equal(new[] { "ALI BEN", "Imported 0773334455", "NADIA", "SARA" }, PhonebookStore.Load().Select(entry => entry.Name));
        // The last line of the message is a backup path, and that file holds the phonebook as it
        // was before the import.
        string backup = Window.Last("Import Phonebook").Split('\n').Last().Trim();
        Assert.Equal("ALI", JsonSerializer.Deserialize<List<PhonebookEntry>>(File.ReadAllText(backup))!.Single().Name);
    }

    [Fact]
    public void RestoreReplacesThePhonebookWithTheChosenCopy()
    {
        Seed(Client("ALI", "0661112233"));
        string copy = Temp("copy.json");
        File.WriteAllText(copy, JsonSerializer.Serialize(new[] { Client("SARA", "0552223344") }));
        Window.Answer("Restore Phonebook From Backup", dialog => ClassicWindow.ChooseFile(dialog, copy));
        Window.Answer("Restore Phonebook", box => box.Close());
        Menu("restorePhonebookBackupToolStripMenuItem");
        Window.Answered();

        Assert.Equal(new[] { "SARA" }, PhonebookStore.Load().Select(entry => entry.Name));
        Assert.Equal(new[] { "SARA" }, Window.Ui(() => Control<ListView>("phonebookListBox").Items.Cast<ListViewItem>().Select(item => item.Text).ToList()));
        // The restore also writes a "-before-restore.json" copy of the replaced phonebook and
        // names it in its message.
        Assert.Contains("-before-restore.json", Window.Last("Restore Phonebook"));
    }

    [Fact]
    public void BackupManagerRestoresAndDeletesACopy()
    {
        Seed(Client("ALI", "0661112233"));
        string folder = Path.Combine(ApplicationDataPaths.GetDataDirectory(), "phonebook-backups");
        Directory.CreateDirectory(folder);
        // The backup folder is emptied, so the manager lists only the seeded copy, whose
        // SubItems[2] shows its one entry.
        Array.ForEach(Directory.GetFiles(folder), File.Delete);
        string copy = Path.Combine(folder, "phonebook-20240101-120000-manual.json");
        File.WriteAllText(copy, JsonSerializer.Serialize(new[] { Client("SARA", "0552223344") }));
        File.SetLastWriteTime(copy, new DateTime(2024, 1, 1));
        var manager = Open("Phonebook Backup Manager", () => Menu("phonebookBackupManagerToolStripMenuItem"));
        var list = Window.Ui(() => ClassicWindow.Find<ListView>(manager));
        Assert.Equal("phonebook-20240101-120000-manual.json 1", Window.Ui(() => list.Items[0].Text + " " + list.Items[0].SubItems[2].Text));

        Window.Ui(() => list.Items[0].Selected = true);
        Window.Answer("Restore Phonebook", box => box.Close());
        Window.Post(() => ClassicWindow.Click(manager, "Restore Selected"));
        Window.Answered();
        Assert.Equal(new[] { "SARA" }, PhonebookStore.Load().Select(entry => entry.Name));

        // The copy is found by name because the restore added a before-restore file to the list.
        // After deletion, that file is all that is left.
        Window.Ui(() => list.Items.Cast<ListViewItem>().Single(item => item.Text.EndsWith("-manual.json")).Selected = true);
        Window.Answer("Backup Manager", ClassicWindow.Yes);
        Window.Post(() => ClassicWindow.Click(manager, "Delete Selected"));
        Window.Answered();
        var left = Window.Ui(() => list.Items.Cast<ListViewItem>().Select(item => item.Text).ToList());
        Window.Ui(() => manager.Close());
        Assert.False(File.Exists(copy));
        Assert.EndsWith("-before-restore.json", left.Single());
    }

    [Fact]
    public void ReceivedSmsAreReadFromTheSimArchivedAndFiltered()
    {
        // The MOBILIS inbox holds one credit message and one message with no sender.
        Window.Modem!.Change("MOBILIS", sim => sim["inbox"] = JsonNode.Parse("[{\"sender\":\"0550000001\",\"body\":\"Votre compte a ete credite de 20 000 DA\"},{\"body\":\"Bienvenue sur Mobilis\"}]"));
        var dialog = Open("SMS reçus", () => Menu("readReceivedSmsToolStripMenuItem"));
        var details = Window.Ui(() => ClassicWindow.Find<TextBox>(dialog, box => box.ReadOnly));
        Window.Post(() => ClassicWindow.Click(dialog, "Lire SIM Mobilis"));
        // Reading the SIM finishes after the click returns, so the test waits for the summary
        // text.
        Window.WaitFor(() => details.Text.Contains("nouveau(x) SMS"));
        Assert.Equal("MOBILIS: 2 nouveau(x) SMS ajouté(s) dans les archives.", Window.Ui(() => details.Text));
        // "Crédits reçus" keeps only the credit message, whose body is in SubItems[5].
        Window.Ui(() => ClassicWindow.Click(dialog, "Crédits reçus"));
        var credits = Window.Ui(() => ClassicWindow.Find<ListView>(dialog).Items.Cast<ListViewItem>().Select(item => item.SubItems[5].Text).ToList());
        Window.Ui(() => dialog.Close());

        Assert.Equal(new[] { "Votre compte a ete credite de 20 000 DA" }, credits);
        // Archived messages are removed from the SIM's inbox.
        Assert.Empty(Window.Modem.Sim("MOBILIS")["inbox"]!.AsArray());
    }

    [Fact]
    public void OperationHistoryIsShownAndExported()
    {
        ClientOperationStore.Append(new ClientOperationEntry { Timestamp = DateTime.Now, ClientName = "ALI", PhoneNumber = "0661112233", Operator = "MOBILIS", SentAmount = "500", Ussd = "*633*0661112233*04*500*1#", Response = "ok" });
        int count = ClientOperationStore.Load().Count;
        var history = Open("Operation History", () => Menu("operationHistoryToolStripMenuItem"));
        // The history text starts with the count of all stored operations.
        Assert.StartsWith($"Total operations: {count}", Window.Ui(() => ClassicWindow.Find<TextBox>(history).Text));
        string json = Temp("operations.json"), csv = Temp("operations.csv");
        foreach (var (button, path) in new[] { ("Export JSON", json), ("Export CSV", csv) })
        {
            Window.Answer("Export Operation History", dialog => ClassicWindow.ChooseFile(dialog, path));
            Window.Answer("Export", box => box.Close());
            Window.Post(() => ClassicWindow.Click(history, button));
            Window.Answered();
        }

        Window.Ui(() => history.Close());
        Assert.Equal(count, JsonSerializer.Deserialize<List<ClientOperationEntry>>(File.ReadAllText(json))!.Count);
        Assert.Equal("Timestamp,ClientName,Payer,PhoneNumber,Operator,SentAmount,Ussd,Response", File.ReadLines(csv).First());
        // The CSV has a header line plus one line per operation.
        Assert.Equal(count + 1, File.ReadAllLines(csv).Length);
    }

    [Fact]
    public void AboutNamesTheProgramAndItsVersion()
    {
        Window.Answer("About", box => box.Close());
        Menu("aboutToolStripMenuItem");
        Window.Answered();
        Assert.StartsWith("About: RECHARGE MOBILE\r\nVersion : ", Window.Last("About"));
    }

    [Fact]
    public void TimersArchiveAFullInboxAndBackUp()
    {
        // The timers must have started for the ticks below to be meaningful.
        Assert.True(Window.TimersStarted);
        // Twenty messages fill the OOREDOO inbox. One tick of the archive monitor moves all of
        // them to the archive and leaves the inbox empty.
        Window.Modem!.Change("OOREDOO", sim => sim["inbox"] = new JsonArray(Enumerable.Range(1, 20).Select(index => (JsonNode)new JsonObject { ["body"] = $"Message {index}" }).ToArray()));
        Window.Tick("smsArchiveMonitorTimer");
        Window.WaitFor(() => !Window.Get<bool>("isSmsArchiveMonitorRunning"));
        Assert.Empty(Window.Modem.Sim("OOREDOO")["inbox"]!.AsArray());
        Assert.Equal(20, SmsArchiveStore.LoadRetained().Count(sms => sms.Operator == "OOREDOO" && sms.Body.StartsWith("Message ", StringComparison.Ordinal)));

        string folder = Path.GetDirectoryName(Temp("backups"))!;
        // Automatic backup is switched on for a single tick and reset to default settings before
        // the assertion, leaving exactly one zip.
        ApplicationBackupService.SaveSettings(new BackupSettings { AutoBackupEnabled = true, CustomFolder = folder });
        Window.Tick("automaticBackupTimer");
        ApplicationBackupService.SaveSettings(new BackupSettings());
        Assert.Single(Directory.GetFiles(folder, "*.zip"));
    }
}
