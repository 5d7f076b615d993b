/*
 * Drives the dashboard and Clients screens through the Screens helpers and checks both what they
 * show and what they write to the phonebook, payment and operation stores. Each test first calls
 * Shop(), opens a screen with OnScreen, presses buttons and menu items by their caption, and
 * answers the dialogs that appear in the optional form callback. The dialog texts that OnScreen
 * returns are checked after the screen is done. The dues used across these tests are NADIA 2 000
 * DA, ALI 1 000 DA and SAMI 520 DA, which add up to the 3 520 DA over 3 clients shown on the
 * dashboard.
 */
namespace FlexyUSSDWindows.Tests;

using FlexyUSSDWindows.Modern;
using static Screens;

/// <summary>The Tableau de bord and Clients screens, on the small shop of Screens.Shop.</summary>
public class ScreensClientsTests
{
    [Fact]
    public void DashboardShowsTheFiguresAndLeadsToTheScreens()
    {
        Shop();
        OnScreen(() => new ShellForm(), shell =>
        {
            shell.ActivateScreen("dashboard");
            var texts = Texts(shell);
            // Ventes du jour, volume, clients actifs, à recouvrer.
            Assert.Contains("2 000,00 DA | 1 opération(s)", texts);
            Assert.Contains("3 520,00 DA", texts);
            Assert.Contains("3 520,00 DA | 3 client(s)", texts);
            Assert.Equal("NADIA", All(shell).OfType<ListView>().Single().Items[0].SubItems[1].Text);
            // The button swaps the shell's content: the Clients view replaces the dashboard
            // instead of opening beside it.
            Press(shell, "GÉRER LES CLIENTS");
            Assert.Single(All(shell).OfType<ClientsView>());
            Assert.Empty(All(shell).OfType<DashboardView>());
            // A recharge made now for SAMI through KARIM is counted when the dashboard is shown
            // again: 2 000 + 500 = 2 500 DA over 2 operations.
            Recharge("SAMI", "0770000001", "KARIM", 500, DateTime.Now);
            shell.ActivateScreen("dashboard");
            Assert.Contains("2 500,00 DA | 2 opération(s)", Texts(shell));
        });
    }

    [Fact]
    public void NewClientIsSavedWithItsNumbersPayerAndFeeThenFoundAndDeleted()
    {
        Shop();
        var dialogs = OnScreen(() => new ClientsView(), view =>
        {
            Press(view, "NOUVEAU CLIENT");
            // The name typed first stays while the numbers are added.
            Field<TextBox>(view, "nameBox").Text = "MOURAD";
            // The third number equals the second once its spaces are removed, so AJOUTER rejects
            // it with the "déjà enregistré" dialog checked at the end, and the first is stored as
            // 0550112233.
            foreach (var number in new[] { "0550 11 22 33", "0661999888", "0661 99 98 88" })
            {
                Field<TextBox>(view, "newNumberBox").Text = number;
                Press(view, "AJOUTER");
            }
            Field<ComboBox>(view, "payerCombo").SelectedItem = "OMAR";
            // The fee choice at index 2 is the one saved as RechargeFeeExempt = true.
            Field<ComboBox>(view, "feeCombo").SelectedIndex = 2;
            Press(view, "ENREGISTRER LA FICHE");
            var saved = PhonebookStore.Load().Single(client => client.Name == "MOURAD");
            Assert.Equal(("0550112233 0661999888", "OMAR", (bool?)true), (string.Join(" ", saved.Numbers), saved.Payer, saved.RechargeFeeExempt));

            // The search also looks in the numbers: 999 is found inside 0661999888, not in any
            // name.
            Field<TextBox>(view, "searchBox").Text = "999";
            var table = Field<ListView>(view, "table");
            Assert.Equal("MOURAD", table.Items.Cast<ListViewItem>().Single().Text);
            Select(table, "MOURAD");
            // Deletion asks for confirmation, and that question is the second expected dialog.
            Press(view, "SUPPRIMER");
            Assert.DoesNotContain(PhonebookStore.Load(), client => client.Name == "MOURAD");
        });
        // The Replace turns a ": | " separator into ": " so each dialog compares as "title:
        // message".
        Assert.Equal(new[] { "Numéro: Ce numéro est déjà enregistré pour ce client.", "Supprimer le client: Supprimer définitivement « MOURAD » du carnet ?" },
            dialogs.Select(dialog => dialog.Replace(": | ", ": ")));
    }

    [Fact]
    public void FullSettlementPaysTheDueAndAFreeDepositTheAmountTyped()
    {
        Shop();
        OnScreen(() => new ClientsView(), view =>
        {
            var table = Field<ListView>(view, "table");
            Select(table, "SAMI");
            // RÈGLEMENT TOTAL pays SAMI's whole due of 520 DA, while VERSEMENT LIBRE takes the
            // amount typed in its form.
            Press(view, "RÈGLEMENT TOTAL");
            Select(table, "ALI");
            Press(view, "VERSEMENT LIBRE");
            // KPIs: 3 clients, 3 520 DA in total, 820 DA paid (520 + 300) and 3 520 − 820 = 2 700
            // DA left.
            Assert.Equal(new[] { "3", "3 520,00 DA", "820,00 DA", "2 700,00 DA" }, Field<Label[]>(view, "kpiValues").Select(label => Plain(label.Text)));
        }, form =>
        {
            // Fills the single text box of the deposit form with 300 DA.
            All(form).OfType<TextBox>().Single().Text = "300";
            return false;
        });

        // Both payments are booked under KARIM, the payer of SAMI and ALI.
        Assert.Equal(new[] { ("KARIM", "SAMI", "REGLEMENT TOTAL", 520m), ("KARIM", "ALI", "VERSEMENT", 300m) },
            PayerPaymentStore.Load().Select(payment => (payment.Payer, payment.ClientName, payment.PaymentType, payment.Amount)));
        // ALI owed 1 000 DA, so the 300 DA deposit leaves 700.
        Assert.Equal(700m, Due("ALI"));
    }

    [Fact]
    public void ClientMenuAttachesDetachesAndAddsAPastRecharge()
    {
        Shop();
        var dialogs = OnScreen(() => new ClientsView(), view =>
        {
            var table = Field<ListView>(view, "table");
            Select(table, "NADIA");
            Menu(table, "Attacher à un payeur...");
            Assert.Equal("OMAR", PhonebookStore.Load().Single(client => client.Name == "NADIA").Payer);
            Select(table, "ALI");
            Menu(table, "Détacher du payeur");
            Assert.Equal("", PhonebookStore.Load().Single(client => client.Name == "ALI").Payer);
            Select(table, "NADIA");
            Menu(table, "Recharge déjà effectuée...");
        }, form =>
        {
            // The attach dialog is recognised by its title, and its payer list is set to OMAR.
            if (form.Text == "Attacher le client à un payeur") All(form).OfType<ComboBox>().Single().SelectedItem = "OMAR";
            // The past-recharge form is the one with a date picker, and its amount goes in the
            // first empty single-line box.
            if (All(form).OfType<DateTimePicker>().Any()) All(form).OfType<TextBox>().First(box => !box.Multiline && box.Text.Length == 0).Text = "800";
            // The fee question that follows is answered by exempting the client, so the due grows
            // by exactly the 800 DA.
            if (form.Text.StartsWith("Frais de recharge")) return Press(form, "CLIENT EXEMPTÉ");
            return false;
        });

        var past = ClientOperationStore.Load().Last();
        // The operation takes NADIA's new payer OMAR, set by the attach step above, and is marked
        // with PastRechargeUssd.
        Assert.Equal(("NADIA", "OMAR", "800", PhonebookActions.PastRechargeUssd), (past.ClientName, past.Payer, past.SentAmount, past.Ussd));
        // 2 000 DA already due + 800 = 2 800 DA.
        Assert.Equal(2800m, Due("NADIA"));
        // Detaching goes through a confirmation dialog.
        Assert.Contains(dialogs, dialog => dialog.StartsWith("Détacher du payeur: "));
    }

    [Fact]
    public void APastRechargeThatTheLogCannotTakeIsReportedAndNotSaved()
    {
        Shop();
        // The operation log cannot be written: a folder stands where its file goes.
        var log = ApplicationDataPaths.GetFilePath("client-operations.json");
        // The file is removed first so that the directory can take its path.
        File.Delete(log);
        Directory.CreateDirectory(log);
        var status = new List<string>();
        var dialogs = OnScreen(() => new ClientsView(), view =>
        {
            // Subscribed before any action, so every status text the view raises is recorded.
            view.StatusChanged += (_, text) => status.Add(text);
            Select(Field<ListView>(view, "table"), "NADIA");
            Menu(Field<ListView>(view, "table"), "Recharge déjà effectuée...");
        }, form =>
        {
            if (form.Text.StartsWith("Frais de recharge")) return Press(form, "CLIENT EXEMPTÉ");
            if (!All(form).OfType<DateTimePicker>().Any()) return false;
            All(form).OfType<TextBox>().First(box => !box.Multiline && box.Text.Length == 0).Text = "800";
            Press(form, "ENREGISTRER LA RECHARGE");
            // The save did not go through, so the form is still open and is cancelled.
            return Press(form, "ANNULER");
        });

        Assert.Contains(dialogs, dialog => dialog.StartsWith("Recharge déjà effectuée: ") && dialog.Contains("journal des opérations"));
        // No "mis à jour" status is raised for NADIA, so the failed recharge is not reported as
        // saved.
        Assert.DoesNotContain("NADIA — mis à jour", status);
    }

    [Fact]
    public void RechargeThisClientOpensTheRechargeScreenOnItsNumber()
    {
        Shop();
        var clients = PhonebookStore.Load();
        // A second number for ALI makes "Choisir un numéro..." offer a choice, which the form
        // callback answers with the button for 0550112233.
        clients.Single(client => client.Name == "ALI").PhoneNumbers!.Add("0550112233");
        PhonebookStore.Save(clients);
        OnScreen(() => new ShellForm(), shell =>
        {
            shell.ActivateScreen("clients");
            var view = All(shell).OfType<ClientsView>().Single();
            Select(Field<ListView>(view, "table"), "SAMI");
            // The shell moves to the recharge screen with SAMI's number already filled in.
            Press(view, "RECHARGER CE CLIENT");
            var recharge = All(shell).OfType<RechargeView>().Single();
            Assert.Equal("0770000001", Field<TextBox>(recharge, "phoneBox").Text);
            // The same RechargeView instance is reused on the second trip, so its phoneBox is read
            // again after the menu.
            shell.ActivateScreen("clients");
            Select(Field<ListView>(view, "table"), "ALI");
            Menu(Field<ListView>(view, "table"), "Choisir un numéro...");
            Assert.Equal("0550112233", Field<TextBox>(recharge, "phoneBox").Text);
        }, form => Press(form, "0550112233      OOREDOO"));
    }
}
