/*
 * Shared counter dialogs and bookkeeping around the phonebook: showing an operator reply, choosing
 * which of a client's numbers to top up, recording payments and payer links, and logging top-ups
 * with their service fee. Every top-up passes through SaveSuccessfulTransfer, whether the modem
 * confirmed it or it was typed in afterwards. That method updates the first phonebook entry
 * holding the number and appends one operation, with its fee, to ClientOperationStore. Payments go
 * to PayerPaymentStore under the client's payer or "DIRECT", and ModernUi.Outstanding reads both
 * stores to compute what is still due. FindUsualOffer and HistoricalOfferLabel read the operation
 * log to name the offer a client buys most, and UsualOfferNotice turns that into text appended to
 * a confirmation message. Every dialog is modal and laid out with absolute coordinates, so moving
 * one control usually means moving the ones below it.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace FlexyUSSDWindows.Modern;

/// <summary>
/// Actions du carnet téléphonique (rechargement USSD, historique d'un client, suppression…),
/// partagées entre plusieurs écrans.
/// </summary>
internal static class PhonebookActions
{
    /// <summary>
    /// Propriété réservée d'une entrée d'opérations — jamais envoyée au modem : elle signale une
    /// recharge <b>déjà faite</b> et saisie à la main (confirmation perdue, envoi depuis un
    /// téléphone…). L'entrée vaut pour une vraie dette : réconciliations, relevés et rapports
    /// la traitent comme n'importe quelle recharge non confirmée.
    /// </summary>
    public const string PastRechargeUssd = "(recharge déjà effectuée, ajoutée à la main)";

    /// <summary>
    /// Fenêtre de résultat commune à toute action réussie ou ratée : la réponse est lisible en
    /// grand (zone de texte sélectionnable, copiable), la trame brute du modem reste visible
    /// et les couleurs balisent le résultat.
    /// </summary>
    public static void ShowOperatorResponse(IWin32Window owner, string title, string ussd,
        string rawResponse, string? extraLine = null, bool autoCloseOnSuccess = true)
    {
        // The cleaned text drives the failure check and the large reply box, while rawResponse is
        // shown untouched in the lower box.
        var response = UssdGateway.CleanResponse(rawResponse);
        if (string.IsNullOrWhiteSpace(response))
        {
            // A blank cleaned reply is replaced before the failure check runs, so LooksLikeFailure
            // always sees this message instead of an empty string.
            response = "Commande acceptée par le modem (aucun texte renvoyé).";
        }

        // This one flag sets the banner wording and colours and the reply text colour, and it
        // decides whether the countdown is wired; a failed reply stays open until closed by hand.
        var failed = UssdGateway.LooksLikeFailure(response);

        using var form = new Form
        {
            Text = title + " — réponse opérateur",
            ClientSize = new Size(640, 470),
            FormBorderStyle = FormBorderStyle.Sizable,
            StartPosition = FormStartPosition.CenterParent,
            MinimumSize = new Size(560, 400),
            MinimizeBox = false,
            MaximizeBox = true,
            ShowIcon = false,
            BackColor = ModernTheme.PageBackground,
            Font = ModernTheme.Body,
        };

        // The same margin pads the page around the card and gives the x position of every control
        // inside the card.
        const int margin = 16;

        // Contenu en Fill dans un panel à marge : la carte suit la taille de la fenêtre.
        var page = new Panel { Dock = DockStyle.Fill, Padding = new Padding(margin), BackColor = ModernTheme.PageBackground };

        // The 44-pixel top padding leaves room for the card title; the children still use absolute
        // positions, which the Resize handler below recomputes.
        var card = new CardPanel
        {
            Dock = DockStyle.Fill,
            Title = "Réponse de l'opérateur",
            Padding = new Padding(16, 44, 16, 16),
        };

        var banner = ModernUi.CreateNotice(
            failed ? "Réponse négative ou erreur signalée par l'opérateur." : "Commande transmise à l'opérateur.",
            560,
            failed ? ModernTheme.DangerSurface : ModernTheme.AccentSoft,
            failed ? ModernTheme.DangerSoftBorder : ModernTheme.AccentSoftBorder,
            failed ? ModernTheme.Danger : ModernTheme.AccentDark,
            failed ? IconKind.XMark : IconKind.Check);
        // The fixed y of 50 puts the banner just under the card title, above the "Commande
        // envoyée" caption at 108.
        banner.Location = new Point(margin, 50);

        card.Controls.Add(ModernUi.CreateCaption("Commande envoyée", margin, 108));

        // A null ussd is shown as a dash so the box is never empty.
        var commandBox = new System.Windows.Forms.TextBox
        {
            Location = new Point(margin, 130),
            Size = new Size(560, 26),
            ReadOnly = true,
            BorderStyle = BorderStyle.FixedSingle,
            Font = ModernTheme.Mono,
            BackColor = ModernTheme.SurfaceMuted,
            ForeColor = ModernTheme.TextPrimary,
            Text = ussd ?? "—",
        };

        card.Controls.Add(ModernUi.CreateCaption("Réponse de l'opérateur", margin, 168));

        // The shown text is the cleaned reply, followed by extraLine after a blank line when one
        // is given; the copy button copies this whole text, extra line included.
        var responseBox = new System.Windows.Forms.TextBox
        {
            Location = new Point(margin, 190),
            Size = new Size(560, 150),
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.FixedSingle,
            Font = ModernTheme.Body,
            BackColor = ModernTheme.Surface,
            ForeColor = failed ? ModernTheme.Danger : ModernTheme.TextPrimary,
            Text = string.IsNullOrWhiteSpace(extraLine)
                ? response
                : response + Environment.NewLine + Environment.NewLine + extraLine,
        };

        card.Controls.Add(ModernUi.CreateCaption("Trame brute du modem", margin, 352));

        // A null raw response becomes an empty box rather than an exception.
        var rawBox = new System.Windows.Forms.TextBox
        {
            Location = new Point(margin, 374),
            Size = new Size(560, 56),
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.FixedSingle,
            Font = ModernTheme.Mono,
            BackColor = ModernTheme.SurfaceMuted,
            ForeColor = ModernTheme.TextSecondary,
            Text = rawResponse ?? string.Empty,
        };

        var copy = ModernUi.CreateButton("COPIER LA RÉPONSE", 220);
        copy.Click += (_, _) =>
        {
            // Clipboard.SetText throws when another process holds the clipboard; that failure is
            // ignored so the dialog stays usable.
            try { Clipboard.SetText(responseBox.Text); } catch { /* presse-papiers occupé */ }
        };

        // Close is the only filled button, and the countdown below rewrites its text.
        var close = ModernUi.CreateButton("FERMER", 140, primary: true);
        close.Click += (_, _) => form.Close();

        // La fenêtre se ferme seule après quelques secondes en cas de succès, comme pour les
        // recharges.
        var autoCloseTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        try
        {
            // Worked trace: the button starts at "FERMER (4)"; with a one-second tick it reads 3,
            // 2 and 1, and the form closes on the fourth tick, about four seconds after it
            // appears.
            var secondsBeforeClose = 4;
            // When the reply failed or auto-close is off, no handler is attached and the timer
            // never starts; it is still created and is disposed in the finally block.
            if (!failed && autoCloseOnSuccess)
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

                // Starting on Shown keeps the countdown from running before the window is visible,
                // and stopping on FormClosed means an early manual close leaves no tick to call
                // Close again.
                form.Shown += (_, _) => autoCloseTimer.Start();
                form.FormClosed += (_, _) => autoCloseTimer.Stop();
            }

            // The controls are added only after the timer wiring; their order of addition sets
            // their z-order inside the card.
            card.Controls.Add(banner);
            card.Controls.Add(commandBox);
            card.Controls.Add(responseBox);
            card.Controls.Add(rawBox);
            card.Controls.Add(copy);
            card.Controls.Add(close);

            // La réponse absorbe la hauteur de la fenêtre ; boutons ancrés en bas à droite.
            card.Resize += (_, _) =>
            {
                // 32 is the card's 16-pixel left and right padding; at the default size the form
                // is 640 wide, the page padding leaves a card of 608, and the content width is
                // 576.
                var contentWidth = card.Width - 32;
                banner.Width = contentWidth;
                commandBox.Width = contentWidth;
                rawBox.Width = contentWidth;
                responseBox.Width = contentWidth;
                // The reply box takes whatever height remains below its top at 190 and above the
                // fixed blocks; at the default client height the card is 470 − 32 = 438 high, 438
                // − 352 = 86, so the 90-pixel floor applies.
                responseBox.Height = Math.Max(90, card.Height - 190 - 96 - 52 - 14);

                // La trame suit la hauteur de la réponse et son intitulé aussi : tout reste
                // collé, sans trou, quelle que soit la taille de la fenêtre.
                var rawTop = responseBox.Bottom + 34;
                rawBox.Top = rawTop;
                rawBox.Height = 56;
                // The caption is found by its text because no reference to it was kept; changing
                // the caption string where it is created without changing this comparison would
                // leave it stranded.
                foreach (Control child in card.Controls)
                {
                    if (child is Label lbl && lbl.Text == "Trame brute du modem")
                    {
                        lbl.Top = rawTop - 22;
                    }
                }

                // Buttons are right-aligned under the raw box: close sits 16 pixels from the card
                // edge and copy sits 10 pixels to its left.
                close.Location = new Point(card.Width - 16 - close.Width, rawBox.Bottom + 14);
                copy.Location = new Point(close.Left - copy.Width - 10, rawBox.Bottom + 14);
            };

            page.Controls.Add(card);
            form.Controls.Add(page);
            // ShowDialog blocks until the form closes; the finally block disposes the timer even
            // if the dialog throws.
            form.ShowDialog(owner);
        }
        finally
        {
            autoCloseTimer?.Dispose();
        }
    }

    /// <summary>
    /// <para>
    /// Choix du numéro d'un client : sans objet s'il n'a qu'un seul numéro, sinon l'opérateur
    /// choisit explicitement celui à recharger.
    /// </para>
    /// <para>
    /// L'opérateur est décodé sous chaque numéro : un client peut avoir un mobile Ooredoo, un
    /// Mobilis et un Djezzy.
    /// </para>
    /// </summary>
    /// <returns>Le numéro choisi (première colonne du carnet), ou <c>null</c> si l'opérateur
    /// annule.</returns>
    public static string? ChooseNumber(IWin32Window owner, PhonebookEntry client)
    {
        // A client with no number returns null, the same value a cancel returns, so callers cannot
        // tell the two cases apart.
        var numbers = ModernUi.ClientNumbers(client);
        if (numbers.Count == 0)
        {
            return null;
        }

        if (numbers.Count == 1)
        {
            // With exactly one number, no dialog is shown and that number is returned directly.
            return numbers[0];
        }

        using var form = new Form
        {
            Text = "Choisir le numéro — " + client.Name,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowIcon = false,
            BackColor = ModernTheme.Surface,
            Font = ModernTheme.Body,
        };

        form.Controls.Add(ModernUi.CreateText(client.Name, 20, 18, 0, ModernTheme.CardTitle));
        form.Controls.Add(ModernUi.CreateText(
            $"{numbers.Count} numéros enregistrés — choisissez celui à recharger :", 20, 46, 0,
            ModernTheme.Small, ModernTheme.TextSecondary));

        string? selection = null;
        var top = 78;
        foreach (var number in numbers)
        {
            // When OperatorFromPhoneNumber returns null, the button shows the bare number with the
            // default colour.
            var op = UssdGateway.OperatorFromPhoneNumber(number);
            var display = op is null ? number : $"{number}      {op}";
            var button = ModernUi.CreateButton(display, 380, IconKind.None, false,
                op is null ? default : ModernUi.OperatorColor(op), 40);
            button.Location = new Point(20, top);
            button.Font = ModernTheme.BodyStrong;
            var captured = number;
            button.Click += (_, _) =>
            {
                // The clicked button stores its own number and closes with OK; selection is read
                // only after ShowDialog returns.
                selection = captured;
                form.DialogResult = DialogResult.OK;
                form.Close();
            };
            form.Controls.Add(button);
            // Each row steps by 48 pixels, a 40-pixel button plus a gap; with three numbers the
            // buttons sit at 78, 126 and 174, cancel sits at 228, and the client height is 280.
            top += 48;
        }

        var cancel = ModernUi.CreateButton("ANNULER", 130);
        cancel.Location = new Point(20, top + 6);
        cancel.Click += (_, _) =>
        {
            form.DialogResult = DialogResult.Cancel;
            form.Close();
        };
        form.Controls.Add(cancel);

        // Escape triggers the cancel button, so it gives the same null result as clicking it.
        form.CancelButton = cancel;
        form.ClientSize = new Size(420, top + 58);

        // Any result other than OK, including closing from the title bar, returns null even if
        // selection was somehow set.
        return form.ShowDialog(owner) == DialogResult.OK ? selection : null;
    }

    /// <summary>
    /// Versement ou règlement total enregistré par l'opérateur pour un client (ou directement
    /// pour son payeur s'il n'en a pas) : vient en déduction du total dû dans les rapports et le
    /// reçu groupé, puis signalé au payeur par SMS si demandé (<see cref="PayerThanksSms"/>).
    /// </summary>
    public static bool AddSettlement(IWin32Window owner, PhonebookEntry client, string paymentType)
    {
        // Both stores are read fresh on each call, so the due amount reflects every operation and
        // payment saved so far.
        var operations = ClientOperationStore.Load();
        var payments = PayerPaymentStore.Load();
        var due = ModernUi.Outstanding(client, operations, payments);
        // Only "REGLEMENT", in any case, means a full settlement; any other paymentType value
        // records a partial payment.
        var fullSettlement = string.Equals(paymentType, "REGLEMENT", StringComparison.OrdinalIgnoreCase);
        decimal amount;
        bool sendSms;

        if (fullSettlement)
        {
            // A due of zero or less, meaning nothing owed or already overpaid, ends with a warning
            // and records nothing.
            if (due <= 0)
            {
                OperatorDialogs.ShowWarning(owner, "Règlement total", client.Name + " n'a rien à régler.");
                return false;
            }

            // Here the dialog's value serves only to detect a cancel; the recorded amount is
            // always the exact due.
            if (PromptAmount(owner, client, due, out sendSms, fixedAmount: true) is null)
            {
                return false;
            }

            amount = due;
        }
        else
        {
            var prompted = PromptAmount(owner, client, due, out sendSms);
            if (prompted is null)
            {
                return false;
            }

            amount = prompted.Value;
        }

        // A client without a payer is booked under "DIRECT", and the phone is the client's first
        // number or empty; the list loaded at the start, now with the new entry, is saved back
        // whole.
        payments.Add(new PayerPaymentEntry
        {
            Timestamp = DateTime.Now,
            Payer = string.IsNullOrWhiteSpace(client.Payer) ? "DIRECT" : client.Payer,
            ClientName = client.Name,
            PhoneNumber = ModernUi.ClientNumbers(client).FirstOrDefault() ?? string.Empty,
            PaymentType = fullSettlement ? "REGLEMENT TOTAL" : "VERSEMENT",
            Amount = amount,
            Note = fullSettlement ? "Règlement total" : "Versement client",
        });
        PayerPaymentStore.Save(payments);

        // Le versement du client vient d'être enregistré : on prévient son payeur par SMS si
        // la case était cochée.
        if (sendSms)
        {
            // sendSms can only be true for a client with a payer, because the dialog disables the
            // option otherwise; the call is not awaited, so this method returns true without
            // waiting for it.
            PayerThanksSms.NotifyAsync(owner, client.Payer, amount, [(client.Name, amount)], DateTime.Now);
        }

        return true;
    }

    /// <summary>Dialogue de saisie du montant reçu du client, avec la case « Envoyer SMS au payeur ».</summary>
    /// <param name="fixedAmount">
    /// <c>true</c> pour un règlement total : le montant est imposé et non modifiable.
    /// </param>
    private static decimal? PromptAmount(IWin32Window owner, PhonebookEntry client, decimal due,
        out bool sendSms, bool fixedAmount = false)
    {
        using var form = new Form
        {
            Text = fixedAmount ? "Règlement total" : "Versement client",
            ClientSize = new Size(390, 248),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowIcon = false,
            BackColor = ModernTheme.Surface,
            Font = ModernTheme.Body,
        };

        form.Controls.Add(ModernUi.CreateText(client.Name, 20, 18, 0, ModernTheme.CardTitle));
        form.Controls.Add(ModernUi.CreateCaption(
            fixedAmount ? "Règlement total (DA)" : "Montant reçu (DA)", 20, 48));
        var field = ModernUi.CreateField(out var box, 350, string.Empty, 42, ModernTheme.Input);
        field.Location = new Point(20, 70);
        // The prefill drops the decimals: a due of 1250.75 shows "1250", whereas a full settlement
        // ignores the field and records the exact 1250.75.
        box.Text = due > 0 ? ((int)due).ToString() : string.Empty;
        box.ReadOnly = fixedAmount;
        form.Controls.Add(field);
        form.Controls.Add(ModernUi.CreateText(
            due > 0 ? "Reste à payer : " + ModernUi.Money(due) + " DA" : "Aucun reste à payer", 20, 122, 0,
            ModernTheme.Small, due > 0 ? ModernTheme.Danger : ModernTheme.TextMuted));

        decimal? result = null;

        var sendSmsBox = PayerThanksSms.CreateSendOption(20, 148);
        // With no payer, the SMS option is unchecked and disabled, so the sendSms output stays
        // false for such clients.
        if (string.IsNullOrWhiteSpace(client.Payer))
        {
            // Pas de payeur : rien à prévenir, la case n'a pas sa place.
            sendSmsBox.Checked = false;
            sendSmsBox.Enabled = false;
            sendSmsBox.Text = "Client sans payeur : pas de SMS";
        }

        form.Controls.Add(sendSmsBox);

        var ok = ModernUi.CreateButton("VALIDER", 160, IconKind.Check, true, default, 40);
        ok.Location = new Point(210, 186);
        ok.Click += (_, _) =>
        {
            // A full settlement takes due directly; a partial payment is read from the field, and
            // any value ParseAmount reads as zero or less keeps the dialog open with a warning.
            var amount = fixedAmount ? due : ModernUi.ParseAmount(box.Text);
            if (amount <= 0)
            {
                OperatorDialogs.ShowWarning(form, "Versement", "Saisissez un montant supérieur à zéro.");
                return;
            }

            result = amount;
            form.DialogResult = DialogResult.OK;
            form.Close();
        };

        var cancel = ModernUi.CreateButton("ANNULER", 130, IconKind.None, false, default, 40);
        cancel.Location = new Point(20, 186);
        cancel.Click += (_, _) =>
        {
            form.DialogResult = DialogResult.Cancel;
            form.Close();
        };

        form.Controls.Add(ok);
        form.Controls.Add(cancel);

        form.AcceptButton = ok;
        form.CancelButton = cancel;

        var accepted = form.ShowDialog(owner) == DialogResult.OK;
        // sendSms is assigned on every path after the dialog closes, so it is false whenever the
        // user cancels, whatever the checkbox showed.
        sendSms = accepted && sendSmsBox.Checked;
        return accepted ? result : null;
    }

    /// <summary>
    /// Attache le client à un payeur (<see cref="PayerStore"/>) — édition en masse, sans repasser
    /// par chaque fiche une à une.
    /// </summary>
    /// <returns><c>true</c> si le payeur a été choisi et enregistré.</returns>
    public static bool AttachToPayer(IWin32Window owner, PhonebookEntry client, List<PhonebookEntry> clients)
    {
        // Attaching requires at least one declared payer; otherwise the user is pointed to where
        // payers are managed, and nothing changes.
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
            Font = ModernTheme.Body,
        };

        form.Controls.Add(ModernUi.CreateText(client.Name, 20, 18, 0, ModernTheme.CardTitle));
        form.Controls.Add(ModernUi.CreateCaption("Payeur", 20, 52));

        var field = ModernUi.CreateCombo(out var combo, 380, 42);
        field.Location = new Point(20, 74);
        // Payers are listed by name, sorted with the current culture and ignoring case; only the
        // name is stored in the combo, and that name is what gets written to the client.
        foreach (var payer in payers.OrderBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            combo.Items.Add(payer.Name);
        }

        var currentPayer = client.Payer;
        // Contains uses exact string equality, so a current payer whose name is not in the list,
        // for example with different casing, falls back to the first name in the list.
        combo.SelectedItem = !string.IsNullOrWhiteSpace(currentPayer) && combo.Items.Contains(currentPayer)
            ? currentPayer
            : combo.Items.Count > 0
                ? combo.Items[0]
                : null;
        form.Controls.Add(field);

        var ok = ModernUi.CreateButton("ATTACHER", 170, IconKind.Check, true, default, 40);
        ok.Location = new Point(230, 138);
        ok.Click += (_, _) =>
        {
            form.DialogResult = DialogResult.OK;
            form.Close();
        };

        var cancel = ModernUi.CreateButton("ANNULER", 130, IconKind.None, false, default, 40);
        cancel.Location = new Point(20, 138);
        cancel.Click += (_, _) =>
        {
            form.DialogResult = DialogResult.Cancel;
            form.Close();
        };

        form.Controls.Add(ok);
        form.Controls.Add(cancel);
        form.AcceptButton = ok;
        form.CancelButton = cancel;

        // Cancel, or a selection that is not a string, leaves the client untouched.
        if (form.ShowDialog(owner) != DialogResult.OK || combo.SelectedItem is not string newPayer)
        {
            return false;
        }

        // The change is written by saving the whole clients list, so client must be the same
        // object held in that list for the save to persist it.
        client.Payer = newPayer;
        PhonebookStore.Save(clients);
        return true;
    }

    /// <summary>
    /// Détache le client de son payeur actuel — sans le supprimer du carnet.
    /// </summary>
    /// <returns><c>true</c> si le client avait un payeur et l'a quitté.</returns>
    public static bool DetachPayer(IWin32Window owner, PhonebookEntry client, List<PhonebookEntry> clients)
    {
        // A client with no payer returns false at once, without showing any dialog.
        if (string.IsNullOrWhiteSpace(client.Payer))
        {
            return false;
        }

        if (!OperatorDialogs.Confirm(owner, "Détacher du payeur",
                $"Détacher {client.Name} du payeur {client.Payer} ?"))
        {
            return false;
        }

        // Only the Payer field is cleared; payments and operations already recorded under the old
        // payer are not touched here.
        client.Payer = string.Empty;
        PhonebookStore.Save(clients);
        return true;
    }

    /// <summary>
    /// Saisie manuelle d'une recharge <b>déjà faite</b> chez l'opérateur (confirmation perdue,
    /// envoi depuis un téléphone…) : numéro, opérateur, montant et date sont saisis à la main.
    /// L'entrée est identique à une confirmation automatique — elle rapporte les frais,
    /// nourrit les relevés et pèse dans le total dû — après confirmation explicite.
    /// </summary>
    public static bool AddPastRecharge(IWin32Window owner, PhonebookEntry client, List<PhonebookEntry> clients)
    {
        // At least one number is required, because the number combo below is set to index 0 and
        // read by index.
        var numbers = ModernUi.ClientNumbers(client);
        if (numbers.Count == 0)
        {
            OperatorDialogs.ShowWarning(owner, "Recharge déjà effectuée", "Ce client n'a aucun numéro enregistré.");
            return false;
        }

        using var form = new Form
        {
            Text = "Recharge déjà effectuée",
            ClientSize = new Size(470, 452),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowIcon = false,
            ShowInTaskbar = false,
            BackColor = ModernTheme.Surface,
            Font = ModernTheme.Body,
        };

        form.Controls.Add(ModernUi.CreateText(client.Name, 20, 16, 430, ModernTheme.CardTitle));
        var explanation = ModernUi.CreateText(
            "Recharge envoyée mais non enregistrée (confirmation perdue, envoi depuis un téléphone…). " +
            "Elle sera due, comme une recharge non payée.",
            20, 44, 430, ModernTheme.Small, ModernTheme.TextMuted);
        explanation.Height = 36;
        form.Controls.Add(explanation);

        form.Controls.Add(ModernUi.CreateCaption("Numéro rechargé", 20, 88));
        var numberField = ModernUi.CreateCombo(out var numberCombo, 210, 38);
        numberField.Location = new Point(20, 110);
        foreach (var number in numbers)
        {
            // The combo shows formatted numbers, while the original list is read back by index, so
            // the formatting never has to be undone.
            numberCombo.Items.Add(ModernUi.Phone(number));
        }

        numberCombo.SelectedIndex = 0;

        form.Controls.Add(ModernUi.CreateCaption("Opérateur", 240, 88));
        var operatorField = ModernUi.CreateCombo(out var operatorCombo, 210, 38);
        operatorField.Location = new Point(240, 110);
        operatorCombo.Items.AddRange(["MOBILIS", "OOREDOO", "DJEZZY"]);
        // This runs again on every number change and picks the detected operator, or "MOBILIS"
        // when detection returns null; the user can still change it afterwards.
        void SelectOperatorForNumber()
        {
            var detected = UssdGateway.OperatorFromPhoneNumber(ModernUi.Digits(numbers[numberCombo.SelectedIndex]));
            operatorCombo.SelectedItem = detected ?? "MOBILIS";
        }

        numberCombo.SelectedIndexChanged += (_, _) => SelectOperatorForNumber();
        SelectOperatorForNumber();

        form.Controls.Add(ModernUi.CreateCaption("Montant envoyé (DA)", 20, 160));
        var amountField = ModernUi.CreateField(out var amountBox, 210, "800", 42, ModernTheme.Input);
        amountField.Location = new Point(20, 182);

        form.Controls.Add(ModernUi.CreateCaption("Date et heure de l'envoi", 240, 160));
        // MaxDate is one minute past the moment the dialog opens, which rules out future send
        // times but still accepts the current time.
        var datePicker = new DateTimePicker
        {
            Location = new Point(240, 190),
            Width = 210,
            Format = DateTimePickerFormat.Custom,
            CustomFormat = "dd/MM/yyyy  HH:mm",
            MaxDate = DateTime.Now.AddMinutes(1),
            Value = DateTime.Now,
            Font = ModernTheme.Body,
        };
        form.Controls.Add(datePicker);

        form.Controls.Add(ModernUi.CreateCaption("Note (n° de transaction, motif…)", 20, 236));
        var noteField = ModernUi.CreateField(out var noteBox, 430,
            "Ex. : transaction Mobilis 04332900001392607849", 38, null);
        noteField.Location = new Point(20, 258);

        // Les frais ne s'affichent que si le choix d'exemption du client est déjà enregistré ;
        // sinon ils seront demandés à l'enregistrement.
        var feeLabel = ModernUi.CreateText(string.Empty, 20, 306, 430, ModernTheme.Small, ModernTheme.TextSecondary);
        form.Controls.Add(feeLabel);
        // The fee preview appears only once the client's exemption choice is known; otherwise
        // SaveSuccessfulTransfer asks for it when the top-up is saved.
        void RefreshFeeLabel()
        {
            var amount = ModernUi.ParseAmount(amountBox.Text);
            var fee = amount > 0 && client.RechargeFeeExempt.HasValue
                ? RechargePricing.Fee(amount, client.RechargeFeeExempt.GetValueOrDefault())
                : 0m;

            feeLabel.Text = amount <= 0
                ? "Saisissez le montant envoyé."
                : client.RechargeFeeExempt.HasValue
                    ? "Dû par le client : " + ModernUi.MoneyDa(amount + fee) +
                      (fee > 0 ? " (dont frais " + ModernUi.MoneyDa(fee) + ")" : string.Empty)
                    : "Les frais de service seront demandés à l'enregistrement.";
        }

        // The preview is recomputed on every keystroke, using the lenient ParseAmount; the save
        // button applies the stricter parse on its own.
        amountBox.TextChanged += (_, _) => RefreshFeeLabel();
        RefreshFeeLabel();

        var save = ModernUi.CreateButton("ENREGISTRER LA RECHARGE", 250, IconKind.Check, true, default, 42);
        save.Location = new Point(200, 392);
        var cancelButton = ModernUi.CreateButton("ANNULER", 150, IconKind.None, false, default, 42);
        cancelButton.Location = new Point(40, 392);
        cancelButton.Click += (_, _) =>
        {
            form.DialogResult = DialogResult.Cancel;
            form.Close();
        };

        var saved = false;

        save.Click += (_, _) =>
        {
            // The trimmed text must pass TryParseStrictAmount; on failure the dialog stays open
            // with a warning.
            if (!ModernUi.TryParseStrictAmount(amountBox.Text.Trim(), out var amount))
            {
                OperatorDialogs.ShowWarning(form, "Recharge déjà effectuée", "Saisissez le montant envoyé (nombre de DA).");
                return;
            }

            // Only the digits of the chosen number are stored, the same form that confirmed
            // transfers log.
            var phoneNumber = ModernUi.Digits(numbers[numberCombo.SelectedIndex]);
            var operatorName = operatorCombo.SelectedItem as string ?? "MOBILIS";
            var timestamp = datePicker.Value;
            var note = (noteBox.Text ?? string.Empty).Trim();
            // This second confirmation restates operator, amount, number and time, and names the
            // client and any payer who will owe the amount; declining keeps the dialog open.
            if (!OperatorDialogs.Confirm(
                    form,
                    "Recharge déjà effectuée",
                    $"Ajouter une recharge {operatorName} de {ModernUi.MoneyDa(amount)} vers {ModernUi.Phone(phoneNumber)}, " +
                    $"faite le {timestamp:dd/MM/yyyy à HH:mm} ?" +
                    Environment.NewLine + Environment.NewLine +
                    "Elle s'ajoute à la dette de " + client.Name +
                    (string.IsNullOrWhiteSpace(client.Payer) ? "." : " et de son payeur " + client.Payer + ".")))
            {
                return;
            }

            // The top-up is logged through the same path as modem confirmations, with the marker
            // constant as USSD and the chosen send time; SaveSuccessfulTransfer looks up its own
            // phonebook entry by number and may show the fee dialog owned by this form. A log that
            // cannot be written is shown and keeps the dialog open.
            try
            {
                PhonebookActions.SaveSuccessfulTransfer(
                    clients,
                    phoneNumber,
                    operatorName,
                    amount.ToString("0.##", CultureInfo.InvariantCulture),
                    PastRechargeUssd,
                    $"Recharge ajoutée à la main le {DateTime.Now:dd/MM/yyyy HH:mm}" +
                        (note.Length > 0 ? " — " + note : string.Empty),
                    form,
                    offerLabel: null,
                    timestamp: timestamp);
            }
            catch (IOException error)
            {
                OperatorDialogs.ShowWarning(form, "Recharge déjà effectuée", error.Message);
                return;
            }

            // saved becomes true only after confirmation; every other way of closing returns
            // false.
            saved = true;
            form.DialogResult = DialogResult.OK;
            form.Close();
        };

        // The fields and buttons are added after their handlers are wired; with AcceptButton set,
        // pressing Enter triggers the same checks as clicking save.
        foreach (var control in new Control[] { numberField, operatorField, amountField, noteField, save, cancelButton })
        {
            form.Controls.Add(control);
        }

        form.AcceptButton = save;
        form.CancelButton = cancelButton;
        form.ShowDialog(owner);
        return saved;
    }

    /// <summary>
    /// Offre rechargée le plus souvent par ce client, tous numéros confondus, d'après toutes
    /// les opérations portant un montant envoyé. À égalité, la plus récente l'emporte.
    /// </summary>
    public static UsualOffer? FindUsualOffer(PhonebookEntry? client,
        IEnumerable<ClientOperationEntry> operations)
    {
        // A null client has no usual offer.
        if (client is null)
        {
            return null;
        }

        // Numbers are reduced to their comparable form and blanks are dropped, so an empty phone
        // on an operation never matches.
        var phones = ModernUi.ClientNumbers(client).Select(ModernUi.Comparable)
            .Where(number => number.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Every operation with a non-blank sent amount on one of the client's numbers counts,
        // including top-ups entered by hand afterwards.
        var confirmed = operations.Where(operation =>
                phones.Contains(ModernUi.Comparable(operation.PhoneNumber)) &&
                !string.IsNullOrWhiteSpace(operation.SentAmount))
            .ToList();

        if (confirmed.Count == 0)
        {
            return null;
        }

        // Groups are keyed on the trimmed, upper-cased operator and label, and ranked by count and
        // then by latest timestamp; 4 uses beat 3, and with a 3–3 tie the group whose latest use
        // is newer wins.
        var winner = confirmed
            .GroupBy(operation => (
                Operator: (operation.Operator ?? string.Empty).Trim().ToUpperInvariant(),
                Offer: HistoricalOfferLabel(operation).Trim().ToUpperInvariant()))
            .OrderByDescending(group => group.Count())
            .ThenByDescending(group => group.Max(operation => operation.Timestamp))
            .First();
        // The label comes from the newest operation in the winning group, which keeps its original
        // casing since the group key is upper-cased.
        var exact = winner.OrderByDescending(operation => operation.Timestamp).First();

        // Count and Total give, for example, 3 uses of this offer out of 5 counted operations.
        return new UsualOffer
        {
            Operator = winner.Key.Operator,
            Offer = HistoricalOfferLabel(exact),
            Count = winner.Count(),
            Total = confirmed.Count,
            Last = winner.Max(operation => operation.Timestamp),
        };
    }

    /// <summary>
    /// Reconstitue l'étiquette pour d'anciennes confirmations qui n'en portent pas. Les
    /// codes Ooredoo connus rendent l'offre lisible ; sinon l'historique reste exploitable par
    /// opérateur et montant, sans prétendre deviner une promotion ambiguë.
    /// </summary>
    public static string HistoricalOfferLabel(ClientOperationEntry operation)
    {
        // A stored label always wins and is returned trimmed.
        if (!string.IsNullOrWhiteSpace(operation.OfferLabel))
        {
            return operation.OfferLabel.Trim();
        }

        // A sent amount that fails the strict parse is returned as it stands, or empty when it is
        // null.
        if (!ModernUi.TryParseStrictAmount(operation.SentAmount, out var amount))
        {
            return operation.SentAmount ?? string.Empty;
        }

        // For any operator other than "OOREDOO", the label is the raw amount text, which
        // UsualOffer.Display later formats as money.
        if (!string.Equals(operation.Operator, "OOREDOO", StringComparison.OrdinalIgnoreCase))
        {
            return operation.SentAmount;
        }

        // The pattern needs the whole string: "*585*", digits, a code of one number or two joined
        // by a star, then a final star, digits and "#"; "*585*1*40*2#" yields code "40", and
        // "*585*1*18*3*2#" yields "18*3".
        var match = Regex.Match(operation.Ussd ?? string.Empty, @"^\*585\*\d+\*(?<code>\d+(?:\*\d+)?)\*\d+#$");
        if (!match.Success)
        {
            // A USSD that does not fit the pattern, including PastRechargeUssd, gives a
            // free-credit label built from the amount.
            return "Crédit libre · " + ModernUi.MoneyDa(amount);
        }

        // Only the part before the first star is used, so "18*3" is looked up as "18".
        var code = match.Groups["code"].Value.Split('*')[0];
        // Unknown codes still produce a label that shows the code and the amount, so they never
        // group with a named offer.
        var family = code switch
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
            _ => "Offre " + code + " · " + ModernUi.MoneyDa(amount) + " · famille non identifiée",
        };
        return family;
    }

    /// <summary>
    /// Result of FindUsualOffer: Operator is the upper-cased group key, Offer is the label of the
    /// group's latest operation, Count out of Total is how many counted operations it covers, and
    /// Last is its latest time.
    /// </summary>
    public sealed class UsualOffer
    {
        public string Operator;
        public string Offer;
        public int Count;
        public int Total;
        public DateTime Last;

        /// <summary>
        /// Labels that parse as plain amounts, the kind stored for operators other than "OOREDOO",
        /// are shown as money; named offers are shown as they are.
        /// </summary>
        public string Display => ModernUi.TryParseStrictAmount(Offer, out var amount)
            ? ModernUi.MoneyDa(amount)
            : Offer;

        /// <summary>
        /// ToString produces text such as "OOREDOO · Classic 1000 (3 fois sur 5)", which
        /// UsualOfferNotice embeds.
        /// </summary>
        public override string ToString() => $"{Operator} · {Display} ({Count} fois sur {Total})";
    }

    /// <summary>
    /// Prévient l'opérateur quand l'offre choisie sort de la famille que le client utilise
    /// habituellement. L'opérateur garde toujours le dernier mot : ceci guide, ne bloque pas.
    /// </summary>
    public static string UsualOfferNotice(UsualOffer? usual, string operatorName, string? offer)
    {
        // An empty string lets callers append the result without checking for a client with no
        // history.
        if (usual is null)
        {
            return string.Empty;
        }

        // The offers match when the operator is the same and either the labels are equal ignoring
        // case or, for operators other than "OOREDOO", both labels yield equal amounts through
        // ExtractTransactionAmount; for "OOREDOO" only an exact label match counts.
        var samePackage = string.Equals(usual.Operator, operatorName, StringComparison.OrdinalIgnoreCase) &&
            (string.Equals(usual.Offer, offer?.Trim(), StringComparison.OrdinalIgnoreCase) ||
                (!string.Equals(operatorName, "OOREDOO", StringComparison.OrdinalIgnoreCase) &&
                    ModernUi.TryParseStrictAmount(OoredooOffers.ExtractTransactionAmount(usual.Offer), out var usualAmount) &&
                    ModernUi.TryParseStrictAmount(OoredooOffers.ExtractTransactionAmount(offer), out var selectedAmount) &&
                    usualAmount == selectedAmount));
        // The two leading line breaks set the notice apart from the message it is appended to; a
        // match adds a check mark, and a mismatch adds a warning line.
        return Environment.NewLine + Environment.NewLine + $"Offre habituelle du client : {usual}" +
            (samePackage ? "  ✓" : Environment.NewLine + "⚠ L'envoi est différent de l'offre habituelle.");
    }

    /// <summary>
    /// Enregistre un transfert réussi : la première fiche portant ce numéro reçoit le dernier
    /// envoi et le total livré, puis l'opération est ajoutée au journal avec ses frais.
    /// </summary>
    public static PhonebookEntry? SaveSuccessfulTransfer(List<PhonebookEntry> clients,
        string phoneNumber, string operatorName, string sentAmount, string ussd, string response,
        IWin32Window? owner = null, string? offerLabel = null, DateTime? timestamp = null)
    {
        PhonebookEntry? client = null;
        // A past top-up passes its real send time, so the log entry and the last-send fields use
        // that time instead of now.
        var now = timestamp ?? DateTime.Now;

        // With a blank phone number no entry is looked up, and the operation is logged without
        // client or payer.
        if (!string.IsNullOrWhiteSpace(phoneNumber))
        {
            var key = ModernUi.Comparable(phoneNumber);
            // Only the first entry holding the number is updated, even if several entries share
            // it.
            client = clients.FirstOrDefault(entry =>
                ModernUi.ClientNumbers(entry).Any(number =>
                    string.Equals(ModernUi.Comparable(number), key, StringComparison.OrdinalIgnoreCase)));
        }

        if (client is not null)
        {
            // The exemption question is asked only while the flag is unset; the answer is saved
            // with the entry just below, and owner may be null.
            client.RechargeFeeExempt ??= ChooseFeeExemption(owner, client);
            // A back-dated top-up earlier than the recorded last send leaves those fields alone,
            // while an equal timestamp overwrites them.
            if (!client.LastSentDateTime.HasValue || client.LastSentDateTime.Value <= now)
            {
                client.LastSentAmount = sentAmount;
                client.LastSentDateTime = now;
            }

            // Total livré : alimente la ligne « livré » du récapitulatif avant paiement.
            var delivered = ModernUi.ParseAmount(sentAmount);
            // Only positive amounts are added to the delivered total; an unparsable or zero amount
            // leaves it unchanged.
            if (delivered > 0)
            {
                client.TotalSentAmount += delivered;
            }

            try
            {
                PhonebookStore.Save(clients);
            }
            catch
            {
                // Le journal des opérations porte aussi le montant : une écriture manquante du
                // champ « dernier envoi » sur la fiche ne doit pas masquer une confirmation réussie.
            }
        }

        try
        {
            // The fee waiver applies only when the flag is true; an unknown client is charged the
            // fee, and a matched client always has its flag set by the question above.
            var sentNumber = ModernUi.ParseAmount(sentAmount);
            ClientOperationStore.Append(new ClientOperationEntry
            {
                Timestamp = now,
                ClientName = client?.Name,
                Payer = client?.Payer,
                PhoneNumber = phoneNumber,
                Operator = operatorName,
                SentAmount = sentAmount,
                OfferLabel = offerLabel,
                ServiceFeeDzd = RechargePricing.Fee(
                    sentNumber,
                    client?.RechargeFeeExempt == true),
                Ussd = ussd,
                Response = response,
            });
        }
        catch (Exception error)
        {
            // Without this log line neither the debt nor the fee is counted, so the caller must
            // show the failure instead of a success.
            throw new IOException("L'envoi n'a pas pu être inscrit au journal des opérations : " + error.Message, error);
        }

        // The matched entry is returned so callers can go on with the same client, for example
        // into the payment prompt; it is null when no entry holds the number.
        return client;
    }

    /// <summary>
    /// The whole operation log is reloaded on each call, and an entry must match all four values:
    /// phone in comparable form, operator and amount ignoring case, and USSD exactly; amounts are
    /// compared as text, so "800" and "800.00" differ.
    /// </summary>
    public static bool IsTransferRecorded(string phoneNumber, string operatorName, string sentAmount,
        string ussd)
    {
        var comparablePhone = ModernUi.Comparable(phoneNumber);
        return ClientOperationStore.Load().Any(entry =>
            string.Equals(ModernUi.Comparable(entry.PhoneNumber), comparablePhone, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(entry.Operator, operatorName, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(entry.SentAmount, sentAmount, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(entry.Ussd, ussd, StringComparison.Ordinal));
    }

    /// <summary>
    /// Première recharge d'un client : on n'impose pas les frais sans demander.
    /// Le choix est enregistré une fois pour tous ses numéros.
    /// </summary>
    private static bool ChooseFeeExemption(IWin32Window? owner, PhonebookEntry client)
    {
        // choice stays null until one of the two buttons is pressed.
        bool? choice = null;
        using var form = new Form
        {
            Text = "Frais de recharge — " + client.Name,
            ClientSize = new Size(560, 270), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ShowIcon = false,
            BackColor = ModernTheme.PageBackground, Font = ModernTheme.Body,
        };
        var title = ModernUi.CreateText("Frais de ce client", 24, 24, 512, ModernTheme.CardTitle);
        var message = ModernUi.CreateText(
            "10 DA par tranche de 1 000 DA de crédit envoyé.\r\nExemples : 500 DA → 10 DA ; 2 000 DA → 20 DA.\r\n\r\nLe choix sera mémorisé pour tous les numéros du client\r\net pourra être modifié dans sa fiche.",
            24, 62, 512, ModernTheme.Body);
        message.Height = 122;
        // "Apply fees" stores false, meaning not exempt; the exempt button stores true.
        var payFee = ModernUi.CreateButton("APPLIQUER LES FRAIS", 248, IconKind.None, true, default, 42);
        payFee.Location = new Point(24, 204);
        var exempt = ModernUi.CreateButton("CLIENT EXEMPTÉ", 248, IconKind.None, false, default, 42);
        exempt.Location = new Point(288, 204);
        payFee.Click += (_, _) => { choice = false; form.Close(); };
        exempt.Click += (_, _) => { choice = true; form.Close(); };
        // Closing is cancelled while no choice exists, so the title-bar close and Alt+F4 do
        // nothing; only the two buttons end the dialog, and no cancel button is set.
        form.FormClosing += (_, e) => { if (choice is null) e.Cancel = true; };
        form.Controls.AddRange(new Control[] { title, message, payFee, exempt });
        // Pressing Enter chooses to apply the fees.
        form.AcceptButton = payFee;
        form.ShowDialog(owner);
        return choice ?? false;
    }

    /// <summary>
    /// Après confirmation du transfert par l'opérateur : pendant que le client est encore là,
    /// l'opérateur indique s'il a payé tout de suite.
    /// </summary>
    public static bool PromptPaymentAfterTransfer(IWin32Window owner, PhonebookEntry? client,
        string phoneNumber, string sentAmount, string operatorName)
    {
        // A sent amount that fails the strict parse returns false without showing a dialog or
        // recording a payment.
        if (!ModernUi.TryParseStrictAmount(sentAmount, out var credit))
        {
            return false;
        }

        // LE DÛ = CRÉDIT + FRAIS, le même montant que la fiche, le rapport et le reçu : la
        // même formule partout, sinon l'opérateur voit un autre dû selon l'endroit d'où il
        // regarde. Les frais viennent de l'entrée elle-même ; à défaut, ils sont recalculés.
        var entry = ClientOperationStore.Load().LastOrDefault(operation =>
            ModernUi.Comparable(operation.PhoneNumber) == ModernUi.Comparable(phoneNumber) &&
            string.Equals(operation.Operator, operatorName, StringComparison.OrdinalIgnoreCase) &&
            operation.SentAmount == sentAmount);
        // Worked case: a credit of 2000 with a fee of 20 stored on the entry makes credit 2020,
        // shown as credit 2000, fees 20, total 2020; the fee is recomputed only when no entry
        // matches.
        var fee = entry?.ServiceFeeDzd ?? RechargePricing.Fee(
            credit, client?.RechargeFeeExempt == true);
        credit += fee;

        // An unknown client is labelled as unregistered, and that label is also written on the
        // payment below.
        var clientName = string.IsNullOrWhiteSpace(client?.Name) ? "CLIENT NON ENREGISTRÉ" : client!.Name;

        using var form = new Form
        {
            Text = "État du paiement",
            ClientSize = new Size(520, 270),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ShowIcon = false,
            BackColor = ModernTheme.Surface, Font = ModernTheme.Body,
        };
        var title = ModernUi.CreateText("Transfert confirmé par l'opérateur", 0, 24, 520,
            ModernTheme.CardTitle, ModernTheme.Mobilis);
        title.TextAlign = ContentAlignment.MiddleCenter;
        var details = ModernUi.CreateText(
            $"{clientName}    ·    {phoneNumber}\r\nCrédit : {ModernUi.Money(credit - fee)} DA    ·    Frais : {ModernUi.Money(fee)} DA\r\nTotal à payer : {ModernUi.Money(credit)} DA    ·    {operatorName}",
            0, 58, 520, ModernTheme.Body);
        details.Height = 72;
        details.TextAlign = ContentAlignment.MiddleCenter;
        var question = ModernUi.CreateText("Le client a-t-il payé ce total ?", 0, 144, 520, ModernTheme.BodyStrong);
        question.TextAlign = ContentAlignment.MiddleCenter;
        var paid = ModernUi.CreateButton("PAYÉ", 210, IconKind.Check, false, default, 44);
        paid.Filled = true;
        paid.FillColor = ModernTheme.Mobilis;
        paid.Location = new Point(40, 188);
        var unpaid = ModernUi.CreateButton("AJOUTER AUX NON PAYÉS", 210, IconKind.None, false, default, 44);
        unpaid.Filled = true;
        unpaid.FillColor = ModernTheme.Danger;
        unpaid.Location = new Point(270, 188);
        paid.Click += (_, _) => { form.DialogResult = DialogResult.Yes; form.Close(); };
        unpaid.Click += (_, _) => { form.DialogResult = DialogResult.No; form.Close(); };
        form.Controls.Add(title);
        form.Controls.Add(details);
        form.Controls.Add(question);
        form.Controls.Add(paid);
        form.Controls.Add(unpaid);
        form.AcceptButton = paid;
        // Unpaid is the cancel button, so Escape counts as not paid; a title-bar close also
        // returns Cancel and is treated the same way.
        form.CancelButton = unpaid;

        // Anything but Yes records nothing here, so the logged operation stays unpaid.
        if (form.ShowDialog(owner) != DialogResult.Yes)
        {
            return false;
        }

        // Le paiement couvre crédit et frais : il est enregistré au nom du payeur (ou DIRECT).
        try
        {
            var payments = PayerPaymentStore.Load();
            // The payment covers credit plus fee and is booked under the payer, or "DIRECT" when
            // there is none, at the current time rather than the transfer time.
            payments.Add(new PayerPaymentEntry
            {
                Timestamp = DateTime.Now,
                ClientName = clientName,
                PhoneNumber = phoneNumber,
                Payer = string.IsNullOrWhiteSpace(client?.Payer) ? "DIRECT" : client!.Payer,
                PaymentType = "PAIEMENT TRANSFERT",
                Amount = credit,
                Note = "Paiement automatique après transfert " + operatorName + " confirmé",
            });
            PayerPaymentStore.Save(payments);
            return true;
        }
        catch (Exception error)
        {
            // A store failure is shown with its message and returns false, so the caller sees the
            // transfer as unpaid.
            OperatorDialogs.ShowWarning(
                owner,
                "État du paiement",
                "Le règlement n'a pas pu être enregistré : " + error.Message);
            return false;
        }
    }
}
