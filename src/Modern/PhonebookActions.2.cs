/*
 * Builds the modal WinForms dialogs used around phonebook clients: showing an operator's USSD
 * reply, picking one of a client's numbers, recording cash payments, attaching or detaching
 * payers, and the steps that follow a transfer. After a transfer, SaveSuccessfulTransfer updates
 * the matched client and appends a row to the operation log. IsTransferRecorded and
 * PromptPaymentAfterTransfer later read that same log, the second one to reuse the fee stored
 * there. FindUsualOffer groups a client's logged rows using HistoricalOfferLabel, and
 * UsualOfferNotice compares that result with an offer about to be sent. Stores are loaded and
 * saved within each call, and the caller's phonebook list is changed in place and saved whole.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FlexyUSSDWindows.Modern;

/// <summary>Dialogues du répertoire : réponse opérateur, choix du numéro, versements, payeurs et transferts.</summary>
internal static class PhonebookActions
{
    /// <summary>Affiche la réponse réelle du modem : commande exacte, texte nettoyé et trame brute.</summary>
    public static void ShowOperatorResponse(IWin32Window owner, string title, string ussd,
        string rawResponse, string extraLine = null, bool autoCloseOnSuccess = true)
    {
        // The raw frame is cleaned first. A blank result is replaced by an acceptance message so
        // the response box never shows empty. Failure detection runs on this final text, so the
        // substituted message is tested too.
        var response = UssdGateway.CleanResponse(rawResponse);
        if (string.IsNullOrWhiteSpace(response))
            response = "Commande acceptée par le modem (aucun texte renvoyé).";
        // This flag drives the banner colours and icon, the response text colour, and whether the
        // auto-close countdown is armed.
        bool failure = UssdGateway.LooksLikeFailure(response);

        // Because of `using var`, the form is disposed when the method returns, which happens only
        // after ShowDialog returns.
        using var form = new Form
        {
            Text = title + " — réponse opérateur",
            ClientSize = new Size(640, 470),
            FormBorderStyle = FormBorderStyle.SizableToolWindow,
            StartPosition = FormStartPosition.CenterParent,
            MinimumSize = new Size(560, 400),
            MinimizeBox = false,
            MaximizeBox = true,
            ShowIcon = false,
            BackColor = ModernTheme.PageBackground,
            Font = ModernTheme.Body
        };

        var page = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16), BackColor = ModernTheme.PageBackground };
        // The top padding of 44 leaves room for the card title. Child controls use absolute
        // positions starting below it, at y = 50.
        var card = new CardPanel
        {
            Dock = DockStyle.Fill,
            Title = "Réponse de l'opérateur",
            Padding = new Padding(16, 44, 16, 16)
        };
        var banner = ModernUi.CreateNotice(failure
            ? "Réponse négative ou erreur signalée par l'opérateur."
            : "Commande transmise à l'opérateur.",
            560,
            failure ? ModernTheme.DangerSurface : ModernTheme.AccentSoft,
            failure ? ModernTheme.DangerSoftBorder : ModernTheme.AccentSoftBorder,
            failure ? ModernTheme.Danger : ModernTheme.AccentDark,
            failure ? IconKind.Warning : IconKind.Check);
        banner.Location = new Point(16, 50);

        card.Controls.Add(ModernUi.CreateCaption("Commande envoyée", 16, 108));
        var commandBox = new TextBox
        {
            Location = new Point(16, 130),
            Size = new Size(560, 26),
            ReadOnly = true,
            BorderStyle = BorderStyle.FixedSingle,
            Font = ModernTheme.Mono,
            BackColor = ModernTheme.SurfaceMuted,
            ForeColor = ModernTheme.TextPrimary,
            Text = ussd ?? "—"
        };

        card.Controls.Add(ModernUi.CreateCaption("Réponse de l'opérateur", 16, 168));
        var responseBox = new TextBox
        {
            Location = new Point(16, 190),
            Size = new Size(560, 150),
            ReadOnly = true,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.FixedSingle,
            Font = ModernTheme.Body,
            BackColor = ModernTheme.Surface,
            ForeColor = failure ? ModernTheme.Danger : ModernTheme.TextPrimary,
            Text = string.IsNullOrWhiteSpace(extraLine)
                ? response
                : response + Environment.NewLine + Environment.NewLine + extraLine
        };

        // This caption text must stay identical to the string searched for in the Resize handler,
        // or the caption will no longer follow the raw box.
        card.Controls.Add(ModernUi.CreateCaption("Trame brute du modem", 16, 352));
        var rawBox = new TextBox
        {
            Location = new Point(16, 374),
            Size = new Size(560, 56),
            ReadOnly = true,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.FixedSingle,
            Font = ModernTheme.Mono,
            BackColor = ModernTheme.SurfaceMuted,
            ForeColor = ModernTheme.TextSecondary,
            Text = rawResponse ?? string.Empty
        };

        var copy = ModernUi.CreateButton("COPIER LA RÉPONSE", 220, IconKind.None, false, default, 38);
        // Clipboard errors are swallowed so that a failed copy never closes or crashes the dialog.
        copy.Click += (_, _) => { try { Clipboard.SetText(responseBox.Text); } catch { } };
        var close = ModernUi.CreateButton("FERMER", 140, IconKind.None, true, default, 38);
        close.Click += (_, _) => form.Close();

        // Successful responses close on their own after a short countdown; failures stay until dismissed.
        using var autoCloseTimer = new Timer { Interval = 1000 };
        // The countdown starts at 4. With 1000 ms ticks the button reads 4, 3, 2, 1, and the
        // fourth tick reaches 0, stops the timer and closes the form about four seconds after it
        // appears.
        int secondsBeforeClose = 4;
        if (!failure && autoCloseOnSuccess)
        {
            close.Text = $"FERMER ({secondsBeforeClose})";
            autoCloseTimer.Tick += (_, _) =>
            {
                secondsBeforeClose--;
                if (secondsBeforeClose <= 0)
                {
                    autoCloseTimer.Stop();
                    form.Close();
                    return;
                }
                close.Text = $"FERMER ({secondsBeforeClose})";
            };
            // The countdown starts on Shown, so it only runs while the dialog is visible.
            // FormClosed stops it if the user closes earlier. When the countdown is not armed, the
            // timer is never started and is simply disposed.
            form.Shown += (_, _) => autoCloseTimer.Start();
            form.FormClosed += (_, _) => autoCloseTimer.Stop();
        }

        card.Controls.Add(banner);
        card.Controls.Add(commandBox);
        card.Controls.Add(responseBox);
        card.Controls.Add(rawBox);
        card.Controls.Add(copy);
        card.Controls.Add(close);
        // Re-lays out the card on every resize with 16 px margins. The response box absorbs the
        // spare height with a floor of 90: a card height of 600 gives 600 − 190 − 162 = 248, while
        // a height of 400 gives 48, clamped to 90. The raw box sits 34 px below the response box,
        // its caption 22 px above it, and the buttons 14 px below it, right-aligned.
        card.Resize += (_, _) =>
        {
            int wide = card.Width - 32;
            banner.Width = wide;
            commandBox.Width = wide;
            rawBox.Width = wide;
            responseBox.Width = wide;
            responseBox.Height = Math.Max(90, card.Height - 190 - 162);
            int rawTop = responseBox.Bottom + 34;
            rawBox.Top = rawTop;
            rawBox.Height = 56;
            // No reference to the caption label is kept, so it is found by its exact text.
            foreach (Control child in card.Controls)
                if (child is Label label && label.Text == "Trame brute du modem") label.Top = rawTop - 22;
            close.Location = new Point(card.Width - 16 - close.Width, rawBox.Bottom + 14);
            copy.Location = new Point(close.Left - copy.Width - 10, rawBox.Bottom + 14);
        };
        page.Controls.Add(card);
        form.Controls.Add(page);
        form.ShowDialog(owner);
    }

    /// <summary>Choix du numéro à recharger quand le client en a plusieurs.</summary>
    public static string ChooseNumber(IWin32Window owner, PhonebookEntry client)
    {
        // With no numbers the method returns null without a dialog. With exactly one it returns
        // that number directly. Only two or more numbers open the chooser.
        var numbers = ModernUi.ClientNumbers(client);
        if (numbers.Count == 0) return null;
        if (numbers.Count == 1) return numbers[0];

        using var form = new Form
        {
            Text = "Choisir le numéro — " + client.Name,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowIcon = false,
            BackColor = ModernTheme.Surface,
            Font = ModernTheme.Body
        };
        form.Controls.Add(ModernUi.CreateText(client.Name, 20, 18, 0, ModernTheme.CardTitle, null));
        form.Controls.Add(ModernUi.CreateText($"{numbers.Count} numéros enregistrés — choisissez celui à recharger :",
            20, 46, 0, ModernTheme.Small, ModernTheme.TextSecondary));

        string selection = null;
        int top = 78;
        foreach (var number in numbers)
        {
            var op = UssdGateway.OperatorFromPhoneNumber(number);
            // When an operator is recognised from the number, the button shows its name and uses
            // its colour. Otherwise the button shows the bare number in the default colour.
            string label = op == null ? number : number + "      " + op;
            var button = ModernUi.CreateButton(label, 380, IconKind.None, false, op != null ? ModernUi.OperatorColor(op) : default, 40);
            button.Location = new Point(20, top);
            button.Font = ModernTheme.BodyStrong;
            // Each button's handler keeps the number it was built for, so clicking it returns that
            // exact string.
            string captured = number;
            button.Click += (_, _) => { selection = captured; form.DialogResult = DialogResult.OK; form.Close(); };
            form.Controls.Add(button);
            top += 48;
        }
        var cancel = ModernUi.CreateButton("ANNULER", 130, IconKind.None, false, default, 38);
        cancel.Location = new Point(20, top + 6);
        cancel.Click += (_, _) => { form.DialogResult = DialogResult.Cancel; form.Close(); };
        form.Controls.Add(cancel);
        form.CancelButton = cancel;
        // Height grows with the number count: top starts at 78 and adds 48 per button. For 3
        // numbers, top = 222, cancel sits at 228, and the client height is 280.
        form.ClientSize = new Size(420, top + 58);
        // Cancel, Escape or the window's close box all leave a non-OK result, so the caller
        // receives null.
        return form.ShowDialog(owner) == DialogResult.OK ? selection : null;
    }

    /// <summary>Versement en espèces ou règlement total.</summary>
    public static bool AddSettlement(IWin32Window owner, PhonebookEntry client, string paymentType)
    {
        // The amount due comes from both the operation log and the payment list. The new payment
        // is appended to this loaded list, and the whole list is saved back.
        var operations = ClientOperationStore.Load();
        var payments = PayerPaymentStore.Load();
        decimal due = ModernUi.Outstanding(client, operations, payments);
        // The type is compared with "REGLEMENT" ignoring case. Any other value, including null,
        // takes the partial-payment path.
        bool isFullPayment = string.Equals(paymentType, "REGLEMENT", StringComparison.OrdinalIgnoreCase);
        decimal amount;
        if (isFullPayment)
        {
            // A full settlement is refused with a warning when nothing is due.
            if (due <= 0m)
            {
                OperatorDialogs.ShowWarning(owner, "Règlement total", client.Name + " n'a rien à régler.");
                return false;
            }
            if (!OperatorDialogs.Confirm(owner, "Règlement total",
                $"Enregistrer un règlement total de {ModernUi.Money(due)} DA pour {client.Name} ?"))
                return false;
            amount = due;
        }
        else
        {
            // The partial path accepts any positive amount; it may exceed what is due, or be
            // entered when nothing is due.
            var prompted = PromptAmount(owner, client, due);
            if (prompted == null) return false;
            amount = prompted.Value;
        }

        // An empty payer is recorded as "DIRECT". The phone stored is the client's first number,
        // or an empty string.
        payments.Add(new PayerPaymentEntry
        {
            Timestamp = DateTime.Now,
            Payer = string.IsNullOrWhiteSpace(client.Payer) ? "DIRECT" : client.Payer,
            ClientName = client.Name,
            PhoneNumber = ModernUi.ClientNumbers(client).FirstOrDefault() ?? string.Empty,
            PaymentType = isFullPayment ? "REGLEMENT TOTAL" : "VERSEMENT",
            Amount = amount,
            Note = isFullPayment ? "Règlement total" : "Versement client"
        });
        PayerPaymentStore.Save(payments);
        return true;
    }

    private static decimal? PromptAmount(IWin32Window owner, PhonebookEntry client, decimal due)
    {
        using var form = new Form
        {
            Text = "Versement client",
            ClientSize = new Size(390, 214), FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false,
            ShowIcon = false, BackColor = ModernTheme.Surface, Font = ModernTheme.Body
        };
        form.Controls.Add(ModernUi.CreateText(client.Name, 20, 18, 0, ModernTheme.CardTitle, null));
        form.Controls.Add(ModernUi.CreateCaption("Montant reçu (DA)", 20, 48));
        var field = ModernUi.CreateField(out var box, 350, string.Empty, 42, ModernTheme.Input);
        field.Location = new Point(20, 70);
        // The prefill drops the fraction of the amount due, so 1250.75 shows as "1250". Nothing is
        // prefilled when nothing is due.
        box.Text = due > 0m ? ((int)due).ToString() : string.Empty;
        form.Controls.Add(field);
        form.Controls.Add(ModernUi.CreateText(due > 0m ? "Reste à payer : " + ModernUi.Money(due) + " DA" : "Aucun reste à payer",
            20, 122, 0, ModernTheme.Small, due > 0m ? ModernTheme.Danger : ModernTheme.TextMuted));

        decimal? result = null;
        var ok = ModernUi.CreateButton("VALIDER", 160, IconKind.Check, true, default, 40);
        ok.Location = new Point(210, 152);
        ok.Click += (_, _) =>
        {
            // A parsed amount of zero or less keeps the dialog open with a warning. Only a
            // positive amount sets the result and closes with OK.
            decimal amount = ModernUi.ParseAmount(box.Text);
            if (amount <= 0m) { OperatorDialogs.ShowWarning(form, "Versement", "Saisissez un montant supérieur à zéro."); return; }
            result = amount;
            form.DialogResult = DialogResult.OK;
            form.Close();
        };
        var cancel = ModernUi.CreateButton("ANNULER", 130, IconKind.None, false, default, 40);
        cancel.Location = new Point(20, 152);
        cancel.Click += (_, _) => { form.DialogResult = DialogResult.Cancel; form.Close(); };
        form.Controls.Add(ok);
        form.Controls.Add(cancel);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        // The result is only set in the OK handler, so cancelling or closing the window returns
        // null.
        return form.ShowDialog(owner) == DialogResult.OK ? result : null;
    }

    /// <summary>Attache un client existant à un payeur choisi dans la liste des payeurs.</summary>
    public static bool AttachToPayer(IWin32Window owner, PhonebookEntry client, List<PhonebookEntry> clients)
    {
        // With no payers declared, a warning is shown and nothing changes.
        var payers = PayerStore.Load();
        if (payers.Count == 0)
        {
            OperatorDialogs.ShowWarning(owner, "Attacher à un payeur",
                "Aucun payeur déclaré. Ajoutez-en un depuis l'écran Règlements (« Gérer les payeurs »).");
            return false;
        }

        using var form = new Form
        {
            Text = "Attacher le client à un payeur",
            ClientSize = new Size(420, 200),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowIcon = false,
            BackColor = ModernTheme.Surface,
            Font = ModernTheme.Body
        };
        form.Controls.Add(ModernUi.CreateText(client.Name, 20, 18, 0, ModernTheme.CardTitle, null));
        form.Controls.Add(ModernUi.CreateCaption("Payeur", 20, 52));
        var comboField = ModernUi.CreateCombo(out var combo, 380, 42);
        comboField.Location = new Point(20, 74);
        // Payer names are sorted case-insensitively under the current culture.
        foreach (var payerEntry in payers.OrderBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase))
            combo.Items.Add(payerEntry.Name);
        var currentPayer = client.Payer;
        // Contains uses string equality, which is case-sensitive. A current payer that matches a
        // list entry only up to case is not preselected, and the first entry is selected instead.
        combo.SelectedItem = !string.IsNullOrWhiteSpace(currentPayer) && combo.Items.Contains(currentPayer)
            ? currentPayer
            : (combo.Items.Count > 0 ? combo.Items[0] : null);
        form.Controls.Add(comboField);

        var ok = ModernUi.CreateButton("ATTACHER", 170, IconKind.Check, true, default, 40);
        ok.Location = new Point(230, 138);
        ok.Click += (_, _) => { form.DialogResult = DialogResult.OK; form.Close(); };
        var cancel = ModernUi.CreateButton("ANNULER", 130, IconKind.None, false, default, 40);
        cancel.Location = new Point(20, 138);
        cancel.Click += (_, _) => { form.DialogResult = DialogResult.Cancel; form.Close(); };
        form.Controls.Add(ok);
        form.Controls.Add(cancel);
        form.AcceptButton = ok;
        form.CancelButton = cancel;

        // A non-OK result or a selection that is not a string returns false without saving. The
        // client is changed in place, and the change reaches storage only through the clients list
        // that is saved.
        if (form.ShowDialog(owner) != DialogResult.OK || combo.SelectedItem is not string chosenPayer) return false;
        client.Payer = chosenPayer;
        PhonebookStore.Save(clients);
        return true;
    }

    /// <summary>Détache un client du payeur qui lui est attaché.</summary>
    public static bool DetachPayer(IWin32Window owner, PhonebookEntry client, List<PhonebookEntry> clients)
    {
        // A client with no payer returns false without asking. Detaching stores an empty string,
        // which the IsNullOrWhiteSpace checks elsewhere treat as no payer.
        if (string.IsNullOrWhiteSpace(client.Payer)) return false;
        if (!OperatorDialogs.Confirm(owner, "Détacher du payeur",
                $"Détacher {client.Name} du payeur {client.Payer} ?"))
            return false;
        client.Payer = string.Empty;
        PhonebookStore.Save(clients);
        return true;
    }

    /// <summary>
    /// Finds the first client owning a number equal to the sent one after Comparable normalisation,
    /// ignoring case, so with duplicate numbers the earlier client wins. For a match, it updates
    /// the last-send fields and the total, then saves the phonebook. It then appends a log row, and
    /// returns the matched client or null.
    /// </summary>
    public static PhonebookEntry SaveSuccessfulTransfer(
        List<PhonebookEntry> clients, string phoneNumber,
        string operatorName, string sentAmount, string ussd, string response,
        IWin32Window owner = null, string offerLabel = null)
    {
        PhonebookEntry matched = null;
        if (!string.IsNullOrWhiteSpace(phoneNumber))
        {
            string comparablePhone = ModernUi.Comparable(phoneNumber);
            matched = clients.FirstOrDefault(client => ModernUi.ClientNumbers(client)
                .Any(number => string.Equals(ModernUi.Comparable(number), comparablePhone, StringComparison.OrdinalIgnoreCase)));
        }
        if (matched != null)
        {
            // The exemption is asked only once per client, while the flag is still null. The
            // answer is stored before the phonebook save so it is persisted together with the
            // other updates.
            if (matched.RechargeFeeExempt == null)
                matched.RechargeFeeExempt = ChooseFeeExemption(owner, matched);
            matched.LastSentAmount = sentAmount;
            matched.LastSentDateTime = DateTime.Now;
            decimal parsed = ModernUi.ParseAmount(sentAmount);
            // Only a positive parsed amount is added to the running total.
            if (parsed > 0m) matched.TotalSentAmount += parsed;
            // A failed phonebook save is ignored here, unlike a failed log append below.
            try { PhonebookStore.Save(clients); } catch { }
        }

        try
        {
            // An unmatched number still gets a log row, with no client name or payer, and its fee
            // is computed as not exempt.
            ClientOperationStore.Append(new ClientOperationEntry
            {
                Timestamp = DateTime.Now, ClientName = matched?.Name, Payer = matched?.Payer, PhoneNumber = phoneNumber,
                Operator = operatorName, SentAmount = sentAmount, OfferLabel = offerLabel,
                ServiceFeeDzd = RechargePricing.Fee(ModernUi.ParseAmount(sentAmount), matched?.RechargeFeeExempt == true),
                Ussd = ussd, Response = response
            });
        }
        // Without this log line neither the debt nor the fee is counted, so the caller must show
        // the failure instead of a success.
        catch (Exception error) { throw new IOException("L'envoi n'a pas pu être inscrit au journal des opérations : " + error.Message, error); }
        return matched;
    }

    public static UsualOffer FindUsualOffer(PhonebookEntry client, IEnumerable<ClientOperationEntry> operations)
    {
        if (client == null) return null;
        // Blank normalised numbers are left out, so log rows with an empty phone never match a
        // client.
        var phones = ModernUi.ClientNumbers(client).Select(ModernUi.Comparable).Where(number => number.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Group by operator and displayed offer label.
        var successes = operations.Where(operation => phones.Contains(ModernUi.Comparable(operation.PhoneNumber))
            && !string.IsNullOrWhiteSpace(operation.SentAmount)).ToList();
        // Rows count only when their phone belongs to the client and their sent amount is not
        // blank. With none, there is no usual offer.
        if (successes.Count == 0) return null;
        // Groups by upper-cased, trimmed operator and label. The largest group wins, and ties go
        // to the group with the newest row. For example, with 3 rows of A/X and 3 of B/Y where B/Y
        // holds the latest timestamp, B/Y wins.
        var usual = successes
            .GroupBy(operation => ((operation.Operator ?? string.Empty).Trim().ToUpperInvariant(),
                HistoricalOfferLabel(operation).Trim().ToUpperInvariant()))
            .OrderByDescending(group => group.Count()).ThenByDescending(group => group.Max(operation => operation.Timestamp)).First();
        // Operator comes from the normalised key, while Offer is the untouched label of the
        // group's newest row. Total counts every matching row across all groups.
        return new UsualOffer
        {
            Operator = usual.Key.Item1,
            Offer = HistoricalOfferLabel(usual.OrderByDescending(operation => operation.Timestamp).First()),
            Count = usual.Count(), Total = successes.Count,
            Last = usual.Max(operation => operation.Timestamp)
        };
    }

    /// <summary>Libellé d'offre d'une opération, reconstitué pour les lignes historiques sans libellé.</summary>
    public static string HistoricalOfferLabel(ClientOperationEntry operation)
    {
        // A stored label is used as is, trimmed. A sent amount that is not a strict amount is
        // returned raw, or as an empty string when null. Operators other than the one named in the
        // next check get their sent amount back.
        if (!string.IsNullOrWhiteSpace(operation.OfferLabel)) return operation.OfferLabel.Trim();
        if (!ModernUi.TryParseStrictAmount(operation.SentAmount, out decimal amount)) return operation.SentAmount ?? string.Empty;
        if (!string.Equals(operation.Operator, "OOREDOO", StringComparison.OrdinalIgnoreCase))
            return operation.SentAmount;

        // Ooredoo rows: recover the offer from the code of the *585 command.
        var match = System.Text.RegularExpressions.Regex.Match(
            operation.Ussd ?? string.Empty, @"^\*585\*\d+\*(?<code>\d+)\*\d+#$");
        // The pattern takes the third field of a *585 command. For example, "*585*7*99*3#" yields
        // code "99", which has no entry below and becomes the generic "Offre 99 · … · famille non
        // identifiée" label. A command that does not match at all gives the free-credit label with
        // the amount.
        if (!match.Success) return "Crédit libre · " + ModernUi.MoneyDa(amount);
        string label = match.Groups["code"].Value switch
        {
            "18" => "Classic 1000",
            "19" => "Classic 2000",
            "15" => "Maxy Hadra 1000",
            "39" => "Ooredoo 500",
            "40" => "Ooredoo 500 x6 — 2500 DA",
            "41" => "Ooredoo 500 x9 — 3500 DA",
            "42" => "Ooredoo 500 x12 — 4500 DA",
            "17" => "Dima 2500",
            "27" => "Dima 500 (15J)",
            "1" => "Dima 750 (14J)",
            _ => "Offre " + match.Groups["code"].Value + " · " + ModernUi.MoneyDa(amount) + " · famille non identifiée"
        };
        return label;
    }

    public static string UsualOfferNotice(UsualOffer usual, string operatorName, string offer)
    {
        // Returns an empty string when there is no usual offer. Otherwise the text starts with two
        // line breaks so it can be appended to another message, and it uses UsualOffer.ToString.
        if (usual == null) return string.Empty;
        // A match needs the same operator, ignoring case. It also needs either the same label,
        // ignoring case and outer spaces, or, for operators other than the named one, equal
        // amounts extracted from both labels.
        bool matches = string.Equals(usual.Operator, operatorName, StringComparison.OrdinalIgnoreCase)
            && (string.Equals(usual.Offer, offer?.Trim(), StringComparison.OrdinalIgnoreCase)
                || (!string.Equals(operatorName, "OOREDOO", StringComparison.OrdinalIgnoreCase)
                    && ModernUi.TryParseStrictAmount(OoredooOffers.ExtractTransactionAmount(usual.Offer), out var usualAmount)
                    && ModernUi.TryParseStrictAmount(OoredooOffers.ExtractTransactionAmount(offer), out var currentAmount)
                    && usualAmount == currentAmount));
        return Environment.NewLine + Environment.NewLine + $"Offre habituelle du client : {usual}"
            + (matches ? "  ✓" : Environment.NewLine + "⚠ L'envoi est différent de l'offre habituelle.");
    }

    /// <summary>Indique si une opération avait déjà été consignée avant la clôture USSD.</summary>
    public static bool IsTransferRecorded(string phoneNumber, string operatorName, string sentAmount, string ussd)
    {
        // Exact-duplicate test over the whole log, which is loaded on each call. Phone (after
        // normalisation), operator and amount are compared ignoring case, while the USSD string
        // must match exactly.
        string comparablePhone = ModernUi.Comparable(phoneNumber);
        return ClientOperationStore.Load().Any(entry =>
            string.Equals(ModernUi.Comparable(entry.PhoneNumber), comparablePhone, StringComparison.OrdinalIgnoreCase)
            && string.Equals(entry.Operator, operatorName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(entry.SentAmount, sentAmount, StringComparison.OrdinalIgnoreCase)
            && string.Equals(entry.Ussd, ussd, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns true for an exempt client and false when fees apply. The FormClosing handler cancels
    /// every close until a button has set the choice, and with no CancelButton, Escape does
    /// nothing. The close box therefore cannot skip the question.
    /// </summary>
    private static bool ChooseFeeExemption(IWin32Window owner, PhonebookEntry client)
    {
        bool? choice = null;
        using var form = new Form
        {
            Text = "Frais de recharge — " + client.Name,
            ClientSize = new Size(560, 270),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowIcon = false,
            BackColor = ModernTheme.PageBackground,
            Font = ModernTheme.Body
        };
        var label = ModernUi.CreateText("Frais de ce client", 24, 24, 512, ModernTheme.CardTitle);
        var description = ModernUi.CreateText("10 DA par tranche de 1 000 DA de crédit envoyé.\r\n"
            + "Exemples : 500 DA → 10 DA ; 2 000 DA → 20 DA.\r\n\r\nLe choix sera mémorisé pour tous les numéros du client\r\net pourra être modifié dans sa fiche.", 24, 62, 512, ModernTheme.Body);
        description.Height = 122;
        var chargeButton = ModernUi.CreateButton("APPLIQUER LES FRAIS", 248, IconKind.None, true, default, 42);
        chargeButton.Location = new Point(24, 204);
        var exemptButton = ModernUi.CreateButton("CLIENT EXEMPTÉ", 248, IconKind.None, false, default, 42);
        exemptButton.Location = new Point(288, 204);
        chargeButton.Click += (_, _) => { choice = false; form.Close(); };
        exemptButton.Click += (_, _) => { choice = true; form.Close(); };
        form.FormClosing += (_, e) => { if (!choice.HasValue) e.Cancel = true; };
        form.Controls.AddRange(new Control[] { label, description, chargeButton, exemptButton });
        form.AcceptButton = chargeButton;
        form.ShowDialog(owner);
        return choice ?? false;
    }

    public static bool PromptPaymentAfterTransfer(IWin32Window owner, PhonebookEntry client,
        string phoneNumber, string sentAmount, string operatorName)
    {
        // A sent amount that is not a strict amount shows no dialog and returns false.
        if (!ModernUi.TryParseStrictAmount(sentAmount, out decimal credit)) return false;
        // The fee is reused from the last log row, in load order, with the same normalised phone,
        // the same operator ignoring case, and exactly the same amount string. It is recomputed
        // only when no such row exists. Example: a credit of 1000 with a stored fee of 10 gives a
        // total of 1010.
        var matching = ClientOperationStore.Load().LastOrDefault(operation =>
            ModernUi.Comparable(operation.PhoneNumber) == ModernUi.Comparable(phoneNumber)
            && string.Equals(operation.Operator, operatorName, StringComparison.OrdinalIgnoreCase)
            && operation.SentAmount == sentAmount);
        decimal fee = matching?.ServiceFeeDzd ?? RechargePricing.Fee(credit, client?.RechargeFeeExempt == true);
        decimal amount = credit + fee;
        string displayName = string.IsNullOrWhiteSpace(client?.Name) ? "CLIENT NON ENREGISTRÉ" : client.Name;

        using var form = new Form
        {
            Text = "État du paiement", ClientSize = new Size(520, 270),
            FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ShowIcon = false,
            BackColor = ModernTheme.Surface, Font = ModernTheme.Body
        };
        var heading = ModernUi.CreateText("Transfert confirmé par l'opérateur", 0, 24, 520, ModernTheme.CardTitle, ModernTheme.Mobilis);
        heading.TextAlign = ContentAlignment.MiddleCenter;
        var summary = ModernUi.CreateText($"{displayName}    ·    {phoneNumber}\r\nCrédit : {ModernUi.Money(credit)} DA    ·    Frais : {ModernUi.Money(fee)} DA\r\nTotal à payer : {ModernUi.Money(amount)} DA    ·    {operatorName}", 0, 58, 520, ModernTheme.Body);
        summary.Height = 72; summary.TextAlign = ContentAlignment.MiddleCenter;
        var question = ModernUi.CreateText("Le client a-t-il payé ce total ?", 0, 144, 520, ModernTheme.BodyStrong);
        question.TextAlign = ContentAlignment.MiddleCenter;

        var paid = ModernUi.CreateButton("PAYÉ", 210, IconKind.Check, false, default, 44);
        paid.Filled = true; paid.FillColor = ModernTheme.Mobilis; paid.Location = new Point(40, 188);
        var unpaid = ModernUi.CreateButton("AJOUTER AUX NON PAYÉS", 210, IconKind.None, false, default, 44);
        unpaid.Filled = true; unpaid.FillColor = ModernTheme.Danger; unpaid.Location = new Point(270, 188);
        paid.Click += (_, _) => { form.DialogResult = DialogResult.Yes; form.Close(); };
        unpaid.Click += (_, _) => { form.DialogResult = DialogResult.No; form.Close(); };
        form.Controls.AddRange(new Control[] { heading, summary, question, paid, unpaid });
        // Enter means paid, while Escape maps to the unpaid button.
        form.AcceptButton = paid;
        form.CancelButton = unpaid;
        // Only PAYÉ writes a payment. Unpaid, Escape or closing the window return false with
        // nothing written.
        if (form.ShowDialog(owner) != DialogResult.Yes) return false;

        try
        {
            var payments = PayerPaymentStore.Load();
            payments.Add(new PayerPaymentEntry
            {
                Timestamp = DateTime.Now, ClientName = displayName, PhoneNumber = phoneNumber,
                Payer = string.IsNullOrWhiteSpace(client?.Payer) ? "DIRECT" : client.Payer,
                PaymentType = "PAIEMENT TRANSFERT", Amount = amount,
                Note = "Paiement automatique après transfert " + operatorName + " confirmé"
            });
            PayerPaymentStore.Save(payments);
            return true;
        }
        catch (Exception ex)
        {
            OperatorDialogs.ShowWarning(owner, "État du paiement", "Le règlement n'a pas pu être enregistré : " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Result of FindUsualOffer. Count is the size of the winning group and Total is the number of
    /// matching rows across all groups.
    /// </summary>
    public sealed class UsualOffer
    {
        public string Operator;
        public string Offer;
        public int Count, Total;
        public DateTime Last;

        /// <summary>
        /// A label that is a pure amount is shown formatted as money; any other label is shown
        /// unchanged.
        /// </summary>
        public string Display =>
            ModernUi.TryParseStrictAmount(Offer, out decimal amount) ? ModernUi.MoneyDa(amount) : Offer;

        /// <summary>
        /// Text used in the usual-offer notice, for example "&lt;operator&gt; · &lt;offer&gt; (3
        /// fois sur 5)".
        /// </summary>
        public override string ToString() => $"{Operator} · {Display} ({Count} fois sur {Total})";
    }
}
