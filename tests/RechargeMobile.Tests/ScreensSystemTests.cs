/*
 * Tests the history, backup, USSD settings and top-bar screens, and the backup taken when the
 * program closes. Each test starts from a fresh data folder, filled by Shop or left empty by
 * DataFolder.Fresh. OnScreen runs the screen on its own UI thread, where Field reaches the private
 * controls and Press clicks buttons by their text. Dialogs go to the optional answer callback, and
 * each test then checks the stores and files left behind.
 */
namespace FlexyUSSDWindows.Tests;

using System.Reflection;
using System.Text.Json;
using FlexyUSSDWindows.Modern;
using static Screens;

/// <summary>Historique &amp; SMS, Sauvegardes, Paramètres USSD, the top bar and the exit of the program.</summary>
public class ScreensSystemTests
{
    [Fact]
    public void HistoryShowsItsThreeTabsFilteredAndExportsTheOperationsShown()
    {
        var data = Shop();
        // ALI gets a fourth recharge, forty days old, so that the period filter has something to
        // drop.
        Recharge("ALI", "0661234567", "KARIM", 650, Ago(40));
        SmsArchiveStore.Archive("MOBILIS", "COM4", new[] { (3, "+CMGL: 3,\"REC READ\",\"7711\"", "Vous avez recu 5000 DA de credit") });
        SentSmsStore.Add("OOREDOO", "COM12", "0660001122", "Merci KARIM", "Remerciement payeur");
        var csv = Path.Combine(data, "export.csv");
        var json = Path.Combine(data, "export.json");
        var files = new Queue<string>(new[] { csv, json });
        OnScreen(() => new HistoriqueView(), view =>
        {
            // 3 500 is 1000 + 500 + 2000, Shop's three recharges, and the count is 3, so the 650
            // DA from forty days ago falls outside the period the view opens with. Plain turns the
            // narrow space that groups the digits into an ordinary one.
            Assert.Equal(("3 500,00 DA", "3"), (Plain(Field<Label>(view, "sentKpi").Text), Field<Label>(view, "countKpi").Text));
            Field<ComboBox>(view, "periodFilter").SelectedItem = "Tout";
            // Once "Tout" lets every date through, MOBILIS leaves only ALI's two recharges on
            // 0661234567, shown newest first: 1000 (3 days ago), then 650.
            Field<ComboBox>(view, "operatorFilter").SelectedItem = "MOBILIS";
            Assert.Equal(new[] { "1000", "650" }, Field<ListView>(view, "operationsTable").Items.Cast<ListViewItem>().Select(item => item.SubItems[5].Text));
            // The export opens a save dialog, and the answer callback below fills its file name
            // with the first queued path, csv.
            Press(view, "EXPORT CSV");
            Field<ComboBox>(view, "operatorFilter").SelectedItem = "Tous opérateurs";
            // With every operator shown, the search keeps only NADIA's 2000 DA recharge, and that
            // is what the JSON export holds.
            Field<TextBox>(view, "searchBox").Text = "nadia";
            Press(view, "EXPORT JSON");
            Field<TextBox>(view, "searchBox").Text = "";
            // The archived MOBILIS SMS appears on the received tab with the category "Crédit reçu
            // fournisseur".
            Field<SegmentedSelector>(view, "tabs").Select(1);
            Assert.Equal("Crédit reçu fournisseur", Field<ListView>(view, "receivedTable").Items.Cast<ListViewItem>().Single().SubItems[2].Text);
            Field<ComboBox>(view, "operatorFilter").SelectedItem = "OOREDOO";
            Field<SegmentedSelector>(view, "tabs").Select(2);
            Assert.Equal("Merci KARIM", Field<ListView>(view, "sentTable").Items.Cast<ListViewItem>().Single().SubItems[4].Text);
        }, form =>
        {
            // Only the save dialog is answered here; any other form returns false and gets the
            // default, its accept button or else closing.
            if (form.GetType().Name != "DialogForm") return false;
            // The combo whose text starts with "operations-" is the proposed file name, and it is
            // replaced by the next queued path: csv for the first export, json for the second.
            All(form).OfType<ComboBox>().Single(box => box.Text.StartsWith("operations-")).Text = files.Dequeue();
            // Returning Press's result tells OnScreen the dialog was handled whenever a Save
            // button was found.
            return Press(form, "Save");
        });

        var lines = File.ReadAllLines(csv);
        // There is one header line and ';' separates the columns.
        Assert.Equal("Date;Client;Payeur;Numero;Operateur;Offre;Montant;Frais;TotalClient;Commande;Reponse", lines[0]);
        // The first data line is the 3-day-old recharge, so the export keeps the table's
        // newest-first order. With the header, three lines means ALI's two MOBILIS rows.
        Assert.StartsWith($"{Ago(3):yyyy-MM-dd HH:mm:ss};ALI;KARIM;0661234567;MOBILIS;", lines[1]);
        Assert.Equal(3, lines.Length);
        Assert.Equal("2000", JsonSerializer.Deserialize<List<ClientOperationEntry>>(File.ReadAllText(json))!.Single().SentAmount);
    }

    [Fact]
    public void BackupsAreCreatedListedAndRestoredAndTheirSettingsKept()
    {
        var data = Shop();
        // The backup folder sits next to the data folder, outside it.
        var folder = Path.Combine(data, "..", "mes-sauvegardes");
        var dialogs = OnScreen(() => new SauvegardesView(), view =>
        {
            Field<CheckBox>(view, "autoCheck").Checked = true;
            Field<TextBox>(view, "folderBox").Text = folder;
            Press(view, "ENREGISTRER LES RÉGLAGES");
            Press(view, "CRÉER UNE SAUVEGARDE");
            var table = Field<ListView>(view, "table");
            var backup = table.Items.Cast<ListViewItem>().Single();
            // Emptying the phonebook after the backup makes the restore's effect visible: only the
            // restore can bring the three clients back.
            PhonebookStore.Save(new List<PhonebookEntry>());
            backup.Selected = true;
            Press(view, "RESTAURER LA SÉLECTION");
        });

        // The expected order is by name, not the ALI, SAMI, NADIA order in which Shop saved the
        // clients.
        Assert.Equal(new[] { "ALI", "NADIA", "SAMI" }, PhonebookStore.Load().Select(client => client.Name));
        var settings = ApplicationBackupService.LoadSettings();
        Assert.Equal((true, folder), (settings.AutoBackupEnabled, settings.CustomFolder));
        // OnScreen records each dialog as "title: texts", so splitting at ':' keeps the titles, in
        // the order the dialogs opened.
        Assert.Equal(new[] { "Sauvegardes", "Restauration", "Restauration" }, dialogs.Select(dialog => dialog.Split(':')[0]));
    }

    [Fact]
    public void SharedPayersFolderIsActivatedAndSynchronised()
    {
        Shop();
        var folder = Path.Combine(ApplicationDataPaths.GetDataDirectory(), "dropbox-payeurs");
        Directory.CreateDirectory(folder);
        // The other application's ledger adds the payer LINA and a 300 DA transfer from KARIM for
        // SAMI, addressed to RECHARGE MOBILE.
        File.WriteAllText(Path.Combine(folder, "adsl.json"), $$"""
            { "App": "ADSL RECHARGE", "UpdatedAt": "{{DateTime.UtcNow:s}}", "Payers": [ { "Name": "LINA", "Phone": "0551002003" } ],
              "Transfers": [ { "Id": "5b0f1c3e-8d2a-4f6b-9c1d-2e3f4a5b6c7d", "ToApp": "RECHARGE MOBILE", "Payer": "KARIM", "Client": "SAMI", "Phone": "0770000001", "Date": "{{Ago(1):s}}", "Amount": 300, "Note": "Reçu via ADSL" } ] }
            """);
        OnScreen(() => new SauvegardesView(), view =>
        {
            Field<TextBox>(view, "sharedBox").Text = folder;
            Press(view, "ACTIVER / SYNCHRONISER");
            Assert.Equal("Actif : " + folder, Field<Label>(view, "sharedLabel").Text);
        });

        // The transfer becomes exactly one payer payment of type "VIA ADSL" for 300.
        Assert.Equal(("VIA ADSL", 300m), PayerPaymentStore.Load().Select(payment => (payment.PaymentType, payment.Amount)).Single());
        Assert.Contains(PayerStore.Load(), payer => payer.Name == "LINA");
        // Syncing also publishes this application's own ledger into the folder, and the ledger
        // lists the imported transfer's Id.
        var published = JsonSerializer.Deserialize<SharedLedger>(File.ReadAllText(Path.Combine(folder, "recharge-mobile.json")))!;
        Assert.Equal(Guid.Parse("5b0f1c3e-8d2a-4f6b-9c1d-2e3f4a5b6c7d"), published.ImportedTransferIds.Single());
    }

    [Fact]
    public void UssdSettingsAreSavedAndReadBack()
    {
        DataFolder.Fresh();
        // The defaults locate the template and port boxes by their current text, because these two
        // are not looked up by field name.
        var defaults = UssdSettingsStore.Load();
        OnScreen(() => new ParametresView(), view =>
        {
            All(view).OfType<TextBox>().First(box => box.Text == defaults.MobilisRechargeTemplate).Text = "*611*{phone}*{amount}*{pin}#";
            // The spaces around the port are expected to be trimmed on save.
            All(view).OfType<TextBox>().First(box => box.Text == defaults.MobilisPort).Text = " /dev/ttyUSB0 ";
            Field<ComboBox>(view, "fournisseurCombo").SelectedIndex = 1;
            Field<CheckBox>(view, "adbCheck").Checked = true;
            Field<TextBox>(view, "adbSerialBox").Text = "R58M123";
            // Commas and spaces both separate the amounts; they are saved sorted as 300, 700, 1500
            // and shown back as "300, 700, 1500".
            Field<TextBox>(view, "quickAmountsBox").Text = "700, 300 1500";
            Field<CheckBox>(view, "payerSmsCheck").Checked = true;
            Field<ComboBox>(view, "payerSmsOperator").SelectedItem = "OOREDOO";
            Field<TextBox>(view, "payerSmsSignature").Text = "BOUTIQUE";
            Press(view, "ENREGISTRER LES PARAMÈTRES");
        });

        var saved = UssdSettingsStore.Load();
        Assert.Equal(("*611*{phone}*{amount}*{pin}#", "/dev/ttyUSB0", UssdSettingsStore.MobilisFournisseurs[1].Value, true, "R58M123"),
            (saved.MobilisRechargeTemplate, saved.MobilisPort, saved.MobilisFournisseurCode, saved.DjezzyUseAdb, saved.DjezzyAdbDeviceSerial));
        Assert.Equal(new[] { 300, 700, 1500 }, QuickAmountsStore.Load());
        Assert.Equal(("OOREDOO", "BOUTIQUE"), (PayerThanksSms.LoadSettings().Operator, PayerThanksSms.LoadSettings().Signature));
        // A second screen shows the saved values when it opens.
        OnScreen(() => new ParametresView(), view =>
        {
            Assert.Contains(All(view).OfType<TextBox>(), box => box.Text == "*611*{phone}*{amount}*{pin}#");
            Assert.Equal("300, 700, 1500", Field<TextBox>(view, "quickAmountsBox").Text);
            Assert.True(Field<CheckBox>(view, "adbCheck").Checked);
        });
    }

    [Fact]
    public void TopBarOpensTheFullJournalAndSwitchesTheTheme()
    {
        Shop();
        var journal = 0;
        OnScreen(() => new ShellForm(), shell =>
        {
            var recharge = All(shell).OfType<RechargeView>().Single();
            // The clients screen is made active before the theme switch, and it is the only
            // ClientsView afterwards.
            shell.ActivateScreen("clients");
            Press(shell, "Journal complet");
            // The button text then becomes "Mode clair", which is what the later Press looks for.
            Press(shell, "Mode sombre");
            Assert.True(ThemeStore.LoadDark());
            Assert.Single(All(shell).OfType<ClientsView>());
            // The recharge screen, opened but not shown, is released with the old interface.
            Assert.True(recharge.IsDisposed);
            Press(shell, "Mode clair");
            Assert.False(ModernTheme.IsDark);
        }, form =>
        {
            // Window tells the journal window, which has a list, from a message box with the same
            // caption. Returning false lets the window close by default.
            if (Window(form, "Journal des opérations")) journal = All(form).OfType<ListView>().Single().Items.Count;
            return false;
        });
        // Three rows are Shop's three recharges.
        Assert.Equal(3, journal);
    }

    [Fact]
    public void ClosingTheProgramBacksUpWhenAutomaticBackupIsOn()
    {
        Shop();
        ApplicationBackupService.SaveSettings(new BackupSettings { AutoBackupEnabled = true });
        // The automatic backup is private, so reflection calls it directly as closing would,
        // without opening the shell.
        typeof(ShellForm).Assembly.GetType("FlexyUSSDWindows.Modern.ShellProgram")!.GetMethod("TryCreateAutomaticBackup", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);

        Assert.Single(Directory.GetFiles(ApplicationBackupService.GetBackupDirectory(ApplicationBackupService.LoadSettings()), "*.zip"));
    }
}
