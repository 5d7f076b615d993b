namespace FlexyUSSDWindows.Tests;

using System.Text.Json.Nodes;

/// <summary>
/// The classic window's modem jobs, each from its control to its result on the stand-in's SIMs:
/// ports and signal, operator choice, Envoyer, quick amounts, OOREDOO offers, MOBILIS and DJEZZY
/// buttons and the three balances.
/// </summary>
public class ClassicJobsTests : ClassicJobs
{
    public ClassicJobsTests(ClassicWindow window) : base(window)
    {
    }

    [Fact]
    public void RescanFindsTheModemsAgain()
    {
        // A port no modem uses is planted in the live settings so the wait below can tell when the
        // rescan has replaced it.
        Window.Ui(() => Window.Get<UssdSettings>("ussdSettings").OoredooPort = "COM12");
        Press("refreshButton");
        Window.WaitFor(() => Control<Button>("refreshButton").Enabled && Window.Get<UssdSettings>("ussdSettings").OoredooPort != "COM12");
        Assert.Equal(Window.Modem!.Ports["OOREDOO"], UssdSettingsStore.Load().OoredooPort);
        // The adb entry is listed among the ports next to the serial ones.
        Assert.Contains("ADB (DJEZZY phone)", Window.Ui(() => Control<ComboBox>("portComboBox").Items.Cast<string>().ToList()));
        // Lets the refreshes started by the rescan finish before the next test resets the window.
        Window.Settle();
    }

    [Fact]
    public void SignalBarsFollowTheModems()
    {
        Window.Modem!.Change("OOREDOO", sim => sim["signal"] = 12);
        Window.Modem.Change("DJEZZY", sim => sim["signal"] = 31);
        Menu("autoDetectToolStripMenuItem");
        // A reading of 12 lights two bars and 31 lights all five.
        Window.WaitFor(() => Control<SignalBarsControl>("ooredooSignalBars").ActiveSegments == 2 && Control<SignalBarsControl>("operatorCSignalBars").ActiveSegments == 5);
        // -89 dBm is -113 + 2 × 12, the usual conversion of a modem's signal-quality reading.
        Assert.Equal("OOREDOO" + Environment.NewLine + "-89 dBm", Window.Ui(() => Control<Label>("ooredooSignalLabel").Text));
        // The signal is set to 21 and the window settles before the test leaves, so later tests do
        // not start from the low value.
        Window.Modem.Change("OOREDOO", sim => sim["signal"] = 21);
        Window.Settle();
    }

    [Fact]
    public void PhoneNumberChoosesTheOperatorItsPortAndPin()
    {
        // Typing another operator's number first forces the second Type to switch operator, port
        // and PIN instead of keeping the ones already chosen.
        Type("0661000000");
        Type("0551234567");
        Assert.Equal("OOREDOO", Window.Ui(() => Control<ComboBox>("operatorComboBox").Text));
        Assert.Equal(Window.Modem!.Ports["OOREDOO"], Window.Ui(() => Control<ComboBox>("portComboBox").Text));
        Assert.Equal("<ooredoo-pin>", Window.Ui(() => Control<TextBox>("pinTextBox").Text));
        // The label shows the SIM's balance with two decimals and a dot.
        Assert.Equal($"Sold credits (OOREDOO): {Money(Balance("OOREDOO"))}", Window.Ui(() => Control<Label>("soldCreditsLabel").Text));
    }

    [Fact]
    public void EnvoyerTransfersAndShowsTheBalanceBeforeAndAfter()
    {
        // The client is seeded with the typed number, so the operation, the phonebook total and
        // the payment are booked to that client.
        Seed(Client("KARIM", "0551234567"));
        Type("0551234567", "500");
        decimal before = Balance("OOREDOO");
        // Answers are queued in the order the dialogs come: the USSD confirmation, the success
        // message, then the payment-status question, where PAYÉ is chosen.
        ConfirmUssd();
        Window.Answer("Transfert réussi", dialog => dialog.Close());
        Window.Answer("État du paiement", dialog => ClassicWindow.Click(dialog, "PAYÉ"));
        Press("sendButton");
        Window.Answered();

        Assert.Equal(before - 500, Balance("OOREDOO"));
        // The success message gives the balance before and after, separated by CRLF.
        Assert.Contains($"Solde avant : {Money(before)}\r\nSolde après : {Money(before - 500)}", Window.Last("Transfert réussi"));
        var operation = ClientOperationStore.Load().Last();
        // The stored USSD is the transfer code built from the number, the amount and the PIN.
        Assert.Equal(("KARIM", "500", "*580*0551234567*500*<ooredoo-pin>#"), (operation.ClientName, operation.SentAmount, operation.Ussd));
        Assert.Equal(500m, Phonebook().Single().TotalSentAmount);
        // Choosing PAYÉ records a payment of the amount sent, of type PAIEMENT TRANSFERT.
        Assert.Equal(("PAIEMENT TRANSFERT", 500m), PayerPaymentStore.Load().Select(payment => (payment.PaymentType, payment.Amount)).Last());
    }

    [Fact]
    public void EnvoyerGoesThroughTheOperatorsPortWhenAnotherIsSelected()
    {
        Type("0551234567", "500");
        // Another operator's port is picked by hand; the debit landing on the number's own SIM
        // shows the send still went through that operator's port.
        Window.Ui(() => Control<ComboBox>("portComboBox").SelectedItem = Window.Modem!.Ports["MOBILIS"]);
        decimal before = Balance("OOREDOO");
        ConfirmUssd();
        Window.Answer("Transfert réussi", dialog => dialog.Close());
        Window.Answer("État du paiement", dialog => dialog.Close());
        Press("sendButton");
        Window.Answered();

        Assert.Equal(before - 500, Balance("OOREDOO"));
    }

    [Fact]
    public void MobilisTransferIsConfirmedBySmsAndTheBalanceComputed()
    {
        Type("0661234567", "1000");
        decimal before = Balance("MOBILIS");
        ConfirmUssd();
        Window.Answer("Transfert réussi", dialog => dialog.Close());
        Window.Answer("État du paiement", dialog => ClassicWindow.Click(dialog, "AJOUTER AUX NON PAYÉS"));
        Press("sendButton");
        Window.Answered();

        Assert.Equal(before - 1000, Balance("MOBILIS"));
        // The balance button shows the balance before the send less the 1000 sent.
        Assert.Equal($"MOBILIS GTS: {Money(before - 1000)} DZD", Window.Ui(() => Control<Button>("mobilisSoldButton").Text));
        // The confirming SMS is added to the operation's stored response.
        Assert.Contains("SMS Mobilis :\r\nVous avez recharge le 0661234567 d'un montant de 1000.00 DZD.", ClientOperationStore.Load().Last().Response);
    }

    [Fact]
    public void RefusedTransferIsNeitherRecordedNorDebited()
    {
        Type("0551234567", "500");
        // A wrong PIN makes the operator refuse, so the window shows Transfert non confirmé and no
        // payment-status question follows.
        Window.Ui(() => Control<TextBox>("pinTextBox").Text = "0000");
        decimal before = Balance("OOREDOO");
        int operations = ClientOperationStore.Load().Count;
        ConfirmUssd();
        Window.Answer("Transfert non confirmé", dialog => dialog.Close());
        Press("sendButton");
        Window.Answered();

        Assert.Contains("Code PIN incorrect", Window.Last("Transfert non confirmé"));
        Assert.Equal(before, Balance("OOREDOO"));
        Assert.Equal(operations, ClientOperationStore.Load().Count);
    }

    [Fact]
    public void TransferLeftAtTheSabaqliQuestionIsNeitherRecordedNorDebited()
    {
        // A sabaqli entry for this number leaves the transfer waiting at that question, which the
        // window must treat as not confirmed.
        Window.Modem!.Change("OOREDOO", sim => sim["sabaqli"] = new JsonObject { ["0551234567"] = 200 });
        Type("0551234567", "500");
        decimal before = Balance("OOREDOO");
        int operations = ClientOperationStore.Load().Count;
        ConfirmUssd();
        Window.Answer("Transfert non confirmé", dialog => dialog.Close());
        Press("sendButton");
        Window.Answered();
        // The entry is cleared before the asserts, so a failing assert does not leave it for later
        // tests.
        Window.Modem.Change("OOREDOO", sim => sim["sabaqli"] = new JsonObject());

        Assert.Equal(before, Balance("OOREDOO"));
        Assert.Equal(operations, ClientOperationStore.Load().Count);
    }

    [Fact]
    public void QuickAmountSendsAndConfirmsTheOoredooTransfer()
    {
        Type("0551234567");
        decimal before = Balance("OOREDOO");
        ConfirmUssd();
        Window.Answer("Transfert réussi", dialog => dialog.Close());
        Window.Answer("État du paiement", dialog => dialog.Close());
        // The quick button carries its own amount of 1200, so the amount box stays empty.
        Press("ooredoo1200Button");
        Window.Answered();

        Assert.Equal(before - 1200, Balance("OOREDOO"));
        Assert.Equal("*580*0551234567*1200*<ooredoo-pin>#", ClientOperationStore.Load().Last().Ussd);
    }

    [Fact]
    public void OoredooOffersBrowsesThePagesAndActivatesTheChosenOffer()
    {
        Window.Modem!.Change("OOREDOO", sim => sim["offers"] = JsonNode.Parse("[[\"40\",\"Classic 1000\",1000],[\"41\",\"Classic 2000\",2000],[\"42\",\"Dima 1500\",1500],[\"50\",\"Hadra 500\",500]]"));
        Seed(Client("SAMIR", "0557654321"));
        // The typed number differs from SAMIR's; the offer goes to the selected client, as the
        // reply checked below shows.
        Type("0661234567");
        Select("SAMIR");
        decimal before = Balance("OOREDOO");
        var menus = new List<string>();
        Window.Answer("OOREDOO *585# - Offres", offers =>
        {
            // Records the heading of each menu page before choosing, for the check below.
            menus.AddRange(ClassicWindow.All<GroupBox>(offers).Select(menu => menu.Text));
            // The reply's Answer is queued inside the offers handler, before the click that opens
            // it; its handler closes both dialogs.
            Window.Answer("Ooredoo offer - Menu 2 / 1", reply => { reply.Close(); offers.Close(); });
            ClassicWindow.Click(offers, "1 - Hadra 500 500DA");
        });
        Press("ooredooOffersButton");
        Window.Answered();

        Assert.Equal(new[] { "Menu 1 (0 = Plus)", "Menu 2", "Menu 3" }, menus);
        Assert.Equal(before - 500, Balance("OOREDOO"));
        Assert.Contains("Offre Hadra 500 activee avec succes pour 0557654321", Window.Last("Ooredoo offer"));
        // The order log keeps the API record, whose Montant holds the chosen offer's item number
        // rather than its price.
        Assert.Contains("\"Montant\":\"offer:1\"", File.ReadAllText(ApplicationDataPaths.GetFilePath("ussd-api-orders.log")));
    }

    [Fact]
    public void OoredooActivSendsTheOfferCodeOfItsButton()
    {
        Window.Modem!.Change("OOREDOO", sim => sim["offers"] = JsonNode.Parse("[[\"18\",\"Classic 1000\",1000]]"));
        Type("0551234567");
        decimal before = Balance("OOREDOO");
        Window.Answer("OOREDOO ACTIV", activ =>
        {
            // The confirmation and the result are queued from inside the ACTIV dialog before its
            // button is clicked; that button's offer code, 18, is set in the SIM's offers and must
            // appear in the sent USSD.
            ConfirmUssd();
            Window.Answer("Transfert réussi", reply => { reply.Close(); activ.Close(); });
            ClassicWindow.Click(activ, "Classic 1000");
        });
        Press("ooredooActivButton");
        Window.Answered();

        Assert.Equal(before - 1000, Balance("OOREDOO"));
        Assert.Equal("*585*0551234567*18*<ooredoo-pin>#", ClientOperationStore.Load().Last().Ussd);
    }

    [Fact]
    public void MobilisFactureAndActivSendTheirTemplates()
    {
        Seed(Client("MOHAMED", "0661234567"));
        Type("0551234567", "300");
        // With a client selected, the send goes to that client's number at the typed amount of
        // 300, not to the typed number.
        Select("MOHAMED");
        decimal before = Balance("MOBILIS");
        foreach (var button in new[] { "mobilisFactureButton", "mobilisActivButton" })
        {
            ConfirmUssd();
            Window.Answer("Transfert réussi", dialog => dialog.Close());
            Window.Answer("État du paiement", dialog => dialog.Close());
            Press(button);
            Window.Answered();
        }

        // Two sends of 300 take 600 off the balance.
        Assert.Equal(before - 600, Balance("MOBILIS"));
        // The last two operations are compared in send order: the invoice template first, then the
        // activation one.
        Assert.Equal(new[] { "*633*0661234567*04*300*<mobilis-pin>#", "*696*1*0661234567*04*300*<mobilis-pin>#" }, ClientOperationStore.Load().Skip(ClientOperationStore.Load().Count - 2).Select(operation => operation.Ussd));
    }

    [Fact]
    public void DjezzyRowRechargesAndAnswersItsServiceCodes()
    {
        Type("0770123456", "400");
        // The connection group's buttons are keyed by the text before any colon, so the balance
        // button, whose text is a name, a colon and an amount, is found by its name alone.
        var row = Window.Ui(() => ClassicWindow.All<Button>(Control<GroupBox>("connectionGroupBox")).ToDictionary(button => button.Text.Split(':')[0]));
        decimal before = Balance("DJEZZY");
        ConfirmUssd();
        Window.Answer("Transfert réussi", dialog => dialog.Close());
        Window.Answer("État du paiement", dialog => dialog.Close());
        Window.Post(() => row["DJEZZY RECHARGE"].PerformClick());
        Window.Answered();
        Assert.Equal(before - 400, Balance("DJEZZY"));
        // After the recharge, the balance button shows the balance before it less the 400 sent.
        Assert.Equal($"DJEZZY: {Money(before - 400)} DA", Window.Ui(() => row["DJEZZY"].Text));

        foreach (var (button, reply) in new[] { ("FLEXY BONUS *764#", "Votre bonus Flexy"), ("DJEZZY VÉRIFICATION *762#", "recharge 400.00 DA vers 0770123456") })
        {
            ConfirmUssd();
            Window.Answer("DJEZZY", dialog => dialog.Close());
            Window.Post(() => row[button].PerformClick());
            Window.Answered();
            Assert.Contains(reply, Window.Last("DJEZZY"));
            // The last USSD the SIM received must be the code at the end of the button's text, for
            // example *764# for the bonus button.
            Assert.Equal(button.Split(' ').Last(), (string)Window.Modem!.Sim("DJEZZY")["ussd"]!.AsArray().Last()!);
        }

        ConfirmUssd();
        Window.Answer("DJEZZY ACTIV - Réponse opérateur", dialog =>
        {
            // The activation reply is split into a list with one line per offer.
            Assert.Equal(new[] { "1-Hadra 100DA", "2-Hadra Max 500DA", "3-Mix 1000DA" }, ClassicWindow.Find<ListBox>(dialog).Items.Cast<string>());
            dialog.Close();
        });
        Window.Post(() => row["DJEZZY ACTIV"].PerformClick());
        Window.Answered();
    }

    [Fact]
    public void SoldButtonsReadTheThreeBalances()
    {
        Window.Modem!.Change("MOBILIS", sim => sim["balance"] = 12345);
        Window.Modem.Change("OOREDOO", sim => sim["balance"] = 2222);
        Window.Modem.Change("DJEZZY", sim => sim["balance"] = 3333);
        Menu("refreshAllSoldToolStripMenuItem");
        // The test waits until one button shows 3333.00 DA, then reads the other two.
        Window.WaitFor(() => Control<Button>("djezzySoldButton").Text == "DJEZZY: 3333.00 DA");
        Assert.Equal("MOBILIS GTS: 12345.00 DZD", Window.Ui(() => Control<Button>("mobilisSoldButton").Text));
        Assert.Equal("OOREDOO: 2222.00", Window.Ui(() => Control<Button>("ooredooSoldButton").Text));
    }
}
