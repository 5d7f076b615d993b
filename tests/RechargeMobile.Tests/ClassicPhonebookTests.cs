/*
 * Drives the classic window's phonebook through its buttons and context-menu items, then checks
 * the result in the saved stores and in what the window shows. Each test seeds the phonebook,
 * selects a client by name and presses a button or menu item. Where that opens a dialog, the
 * dialog's handling is registered with Window.Answer before the press, and Window.Answered follows
 * it. Outside dialog handlers, control reads and writes go through Window.Ui. Window.Sync or
 * Window.Settle comes after an action and before its effects are read.
 */
namespace FlexyUSSDWindows.Tests;

using System.Globalization;

/// <summary>
/// The classic window's phonebook: its buttons (add, edit, delete, search, use, SMS) and its
/// context menu (settlements, number choice, payer, settlement management).
/// </summary>
public class ClassicPhonebookTests : ClassicJobs
{
    public ClassicPhonebookTests(ClassicWindow window) : base(window)
    {
    }

    /// <summary>
    /// Reads the Text of every phonebookListBox item in display order, so tests can check the view
    /// as well as the stored file.
    /// </summary>
    private List<string> ListedNames() => Window.Ui(() => Control<ListView>("phonebookListBox").Items.Cast<ListViewItem>().Select(item => item.Text).ToList());

    [Fact]
    public void AddSavesTheNewClient()
    {
        // Seeding no clients starts from an empty phonebook, so the Single() below proves exactly
        // one entry was written.
        Seed();
        Type("0771112233");
        Window.Ui(() => Control<TextBox>("nameTextBox").Text = "NADIA");
        Press("addPhonebookButton");
        Window.Sync();

        var saved = PhonebookStore.Load().Single();
        Assert.Equal(("NADIA", "0771112233"), (saved.Name, saved.PhoneNumber));
        Assert.Equal(new[] { "NADIA" }, ListedNames());
        // A successful add also clears the phone box.
        Assert.Equal(string.Empty, Window.Ui(() => Control<TextBox>("phoneTextBox").Text));
    }

    [Fact]
    public void EditReplacesTheFieldsAndKeepsTheRest()
    {
        var client = Client("KARIM", "0551234567", "0661234567");
        // The total and the fee exemption are not fields of the edit form; setting them lets the
        // test prove that saving an edit keeps them.
        client.TotalSentAmount = 700;
        client.RechargeFeeExempt = true;
        Seed(client);
        Select("KARIM");
        Press("editPhonebookButton");
        Window.Settle();
        // Edit loads the name into nameTextBox and relabels the add button "Update", so the next
        // press on addPhonebookButton saves over KARIM instead of adding a client.
        Assert.Equal(("KARIM", "Update"), Window.Ui(() => (Control<TextBox>("nameTextBox").Text, Control<Button>("addPhonebookButton").Text)));
        Window.Ui(() => Control<TextBox>("nameTextBox").Text = "KARIM B");
        Press("addPhonebookButton");
        Window.Sync();

        var saved = PhonebookStore.Load().Single();
        Assert.Equal(("KARIM B", 700m, true), (saved.Name, saved.TotalSentAmount, saved.RechargeFeeExempt));
        // Both numbers survive the rename, in their original order.
        Assert.Equal(new[] { "0551234567", "0661234567" }, saved.Numbers);
        // After saving, the button reads "Add" again.
        Assert.Equal("Add", Window.Ui(() => Control<Button>("addPhonebookButton").Text));
    }

    [Fact]
    public void DeleteRemovesTheSelectedClientOnceConfirmed()
    {
        Seed(Client("ALI", "0661112233"), Client("SARA", "0552223344"));
        Select("ALI");
        // The "Supprimer" confirmation is answered Yes before the press that asks it.
        Window.Answer("Supprimer", ClassicWindow.Yes);
        Press("deletePhonebookButton");
        Window.Answered();

        // ALI is gone from both the stored file and the list; SARA is untouched.
        Assert.Equal(new[] { "SARA" }, PhonebookStore.Load().Select(entry => entry.Name));
        Assert.Equal(new[] { "SARA" }, ListedNames());
    }

    [Fact]
    public void SearchKeepsTheClientsWhoseNameOrNumberMatches()
    {
        Seed(Client("ALI", "0661112233"), Client("SARA", "0552223344"), Client("SALIM", "0773334455"));
        Window.Ui(() => Control<TextBox>("searchPhonebookTextBox").Text = "SA");
        Press("searchPhonebookButton");
        // "SA" matches SARA and SALIM by name, and they come back in name order, SALIM before
        // SARA, not in seed order.
        Assert.Equal(new[] { "SALIM", "SARA" }, ListedNames());
        Window.Ui(() => Control<TextBox>("searchPhonebookTextBox").Text = "0661");
        Press("searchPhonebookButton");
        // "0661" matches only ALI's number, so number search works as well as name search.
        Assert.Equal(new[] { "ALI" }, ListedNames());
        // The search is cleared and pressed once more; nothing is asserted on that last press.
        Window.Ui(() => Control<TextBox>("searchPhonebookTextBox").Text = string.Empty);
        Press("searchPhonebookButton");
    }

    [Fact]
    public void UseCopiesTheNumberAndChoosesItsOperator()
    {
        Seed(Client("NADIA", "0771112233"));
        Select("NADIA");
        Press("usePhonebookButton");
        Window.Settle();
        // The number starting 077 sets the operator box to DJEZZY as well as filling the phone
        // box.
        Assert.Equal(("0771112233", "DJEZZY"), Window.Ui(() => (Control<TextBox>("phoneTextBox").Text, Control<ComboBox>("operatorComboBox").Text)));
    }

    [Fact]
    public void SmsIsSentByTheChosenSim()
    {
        Seed(Client("KARIM", "0551234567", "0661234567"));
        Select("KARIM");
        // The dialog title carries the client's name. Index 1 picks the second number, 0661234567,
        // and the send button is named after the SIM that will send it.
        Window.Answer("Envoyer un SMS - KARIM", dialog =>
        {
            ClassicWindow.Find<ComboBox>(dialog).SelectedIndex = 1;
            ClassicWindow.Find<TextBox>(dialog, box => box.Multiline).Text = "Votre solde est regle, merci.";
            ClassicWindow.Click(dialog, "Envoyer par MOBILIS");
        });
        // The "SMS" message that follows the send is closed.
        Window.Answer("SMS", dialog => dialog.Close());
        Press("sendSmsButton");
        Window.Answered();

        // The modem keeps each SIM's sent messages in a JSON "sent" array, and the last element is
        // this SMS.
        var sent = Window.Modem!.Sim("MOBILIS")["sent"]!.AsArray().Last()!;
        Assert.Equal(("0661234567", "Votre solde est regle, merci."), ((string)sent["to"]!, (string)sent["body"]!));
        var logged = SentSmsStore.Load().First();
        // The log records the send as type "Manuel", with the SIM's operator and the chosen
        // number.
        Assert.Equal(("MOBILIS", "0661234567", "Manuel"), (logged.Operator, logged.Recipient, logged.Type));
    }

    [Fact]
    public void TotalSettlementRecordsWhatTheClientStillOwes()
    {
        var client = Client("ALI", "0661112233");
        // With 1500 sent and no payments, the client owes 1500.
        client.TotalSentAmount = 1500;
        Seed(client);
        Select("ALI");
        // The dialog is saved without typing an amount, so the recorded 1500 is the amount the
        // dialog proposes.
        Window.Answer("Règlement total du client", dialog => ClassicWindow.Click(dialog, "Enregistrer"));
        Window.Answer("Règlement client", dialog => dialog.Close());
        Item("Règlement total du client...");
        Window.Answered();

        var payment = PayerPaymentStore.Load().Last();
        Assert.Equal(("REGLEMENT", 1500m, "0661112233"), (payment.PaymentType, payment.Amount, payment.PhoneNumber));
        // SubItems[4] shows what is still owed: 1500 - 1500 = "0.00 DA".
        Assert.Equal("0.00 DA", Window.Ui(() => Control<ListView>("phonebookListBox").Items[0].SubItems[4].Text));
    }

    [Fact]
    public void DepositTypedWithADecimalCommaKeepsItsAmount()
    {
        Seed(Client("YACINE", "0669876543"));
        Select("YACINE");
        Window.Answer("Versement client", deposit =>
        {
            // Under en-US the comma is a thousands separator, so "12,5" read by that culture alone
            // would give 125. The culture is restored in finally even if the handler throws.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
            try
            {
                // The amount box is told apart from the others by its right alignment.
                ClassicWindow.Find<TextBox>(deposit, box => box.TextAlign == HorizontalAlignment.Right).Text = "12,5";
                ClassicWindow.Click(deposit, "Enregistrer");
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        });
        Window.Answer("Règlement client", box => box.Close());
        Item("Ajouter un versement client...");
        Window.Answered();

        // The stored amount is 12.5, so the comma was taken as the decimal mark.
        Assert.Equal(12.5m, PayerPaymentStore.Load().Last().Amount);
    }

    [Fact]
    public void ChooseANumberPutsItInThePhoneBox()
    {
        Seed(Client("KARIM", "0551234567", "0661234567"));
        Select("KARIM");
        Window.Answer("Choisir le numéro - KARIM", dialog =>
        {
            // Index 1 is KARIM's second number.
            ClassicWindow.Find<ComboBox>(dialog).SelectedIndex = 1;
            ClassicWindow.Click(dialog, "Utiliser");
        });
        Item("Choisir un numéro...");
        Window.Answered();
        // Settle runs after the dialog is answered and before the phone box is read.
        Window.Settle();
        Assert.Equal("0661234567", Window.Ui(() => Control<TextBox>("phoneTextBox").Text));
    }

    [Fact]
    public void PayerIsAttachedAndDetached()
    {
        // Two payers are saved, so the attach dialog's combo box offers a real choice.
        PayerStore.Save(new[] { new PayerEntry { Name = "ALPHA" }, new PayerEntry { Name = "BETA" } });
        Seed(Client("ALI", "0661112233"));
        Select("ALI");
        Window.Answer("Attacher le client à un payeur", dialog =>
        {
            ClassicWindow.Find<ComboBox>(dialog).SelectedItem = "BETA";
            ClassicWindow.Click(dialog, "Attacher");
        });
        Item("Attacher à un payeur...");
        Window.Answered();
        Assert.Equal("BETA", PhonebookStore.Load().Single().Payer);
        // The attached payer appears both in the stored entry and in payerTextBox.
        Assert.Equal("BETA", Window.Ui(() => Control<TextBox>("payerTextBox").Text));

        Window.Answer("Détacher du payeur", ClassicWindow.Yes);
        Item("Détacher du payeur");
        Window.Answered();
        // The failure message joins Window.Seen, so a failure shows which dialogs appeared.
        Assert.True(PhonebookStore.Load().Single().Payer == string.Empty, string.Join(" / ", Window.Seen));
    }

    [Fact]
    public void SettlementManagementRecordsAndDeletesAPayment()
    {
        // ALI owes 800 and is attached to ALPHA. SARA has no payer, and the payment store is
        // emptied so the only payment is the one made here.
        PayerStore.Save(new[] { new PayerEntry { Name = "ALPHA" } });
        var client = Client("ALI", "0661112233");
        client.TotalSentAmount = 800;
        client.Payer = "ALPHA";
        Seed(client, Client("SARA", "0552223344"));
        PayerPaymentStore.Save(Array.Empty<PayerPaymentEntry>());
        Form management = null!;
        // The handler only captures the dialog, leaving it open for the steps that follow.
        Window.Answer("Gestion des règlements clients et payeurs", dialog => management = dialog);
        Item("Gestion des règlements clients et payeurs");
        Window.Answered();
        // The two ListViews are told apart by their first column header.
        var accounts = Window.Ui(() => ClassicWindow.Find<ListView>(management, list => list.Columns[0].Text == "Client"));
        var payments = Window.Ui(() => ClassicWindow.Find<ListView>(management, list => list.Columns[0].Text == "Date"));
        Window.Ui(() =>
        {
            // With ALPHA chosen, only ALI is listed (rows below holds a single entry), so item 0
            // is ALI.
            ClassicWindow.Find<ComboBox>(management).SelectedItem = "ALPHA";
            accounts.Items[0].Selected = true;
        });
        Window.Answer("Versement client", deposit =>
        {
            ClassicWindow.Find<TextBox>(deposit, box => box.TextAlign == HorizontalAlignment.Right).Text = "300";
            ClassicWindow.Click(deposit, "Enregistrer");
        });
        Window.Answer("Règlement client", message => message.Close());
        // The click is posted because it opens the deposit dialog and its message; Answered then
        // waits for both.
        Window.Post(() => ClassicWindow.Click(management, "Versement libre"));
        Window.Answered();
        // This snapshot is taken after the deposit and before the deletion: 800 - 300 = 500.00 DA,
        // still NON PAYÉ.
        var rows = Window.Ui(() => accounts.Items.Cast<ListViewItem>().Select(item => item.Text + " " + item.SubItems[5].Text + " " + item.SubItems[6].Text).ToList());
        // The deposit is the only payment, so row 0 of the payments list is the one deleted.
        Window.Ui(() => payments.Items[0].Selected = true);
        Window.Answer("Confirmer la suppression", ClassicWindow.Yes);
        Window.Post(() => ClassicWindow.Click(management, "Supprimer règlement"));
        Window.Answered();
        Window.Ui(() => management.Close());

        Assert.Equal(new[] { "ALI 500.00 DA NON PAYÉ" }, rows);
        // Deleting the payment empties the store again.
        Assert.Empty(PayerPaymentStore.Load());
    }

    [Fact]
    public void PaymentAddWithAnEmptyPhonebookIsRefused()
    {
        Seed();
        // The inner answer is registered only once the management dialog is showing. The click on
        // "Ajout règlement" then gets its message closed, and the dialog is closed afterwards.
        Window.Answer("Gestion des règlements clients et payeurs", movements =>
        {
            Window.Answer("Règlement client", box => box.Close());
            ClassicWindow.Click(movements, "Ajout règlement");
            movements.Close();
        });
        // The dialog is opened by calling ShowPayerMovementsDialog by name, not through a menu
        // item.
        Window.Post(() => Window.Call("ShowPayerMovementsDialog"));
        Window.Answered();

        // With no client seeded, the refusal message names the missing client.
        Assert.Contains("Aucun client", Window.Last("Règlement client"));
    }
}
