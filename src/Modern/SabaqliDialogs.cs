/*
 * Builds three modal WinForms dialogs for the Sabaqli flow: a notice that the initial offer was
 * cancelled, a confirmation before credit is sent, and a chooser for the reply to Ooredoo's 1/2
 * prompt. Each public method creates a fixed-size form through CreateForm and puts one CardPanel
 * from CreateCard on it. It then adds themed controls built by ModernUi and blocks on ShowDialog
 * until the form closes. Button handlers set the form's DialogResult and close it, and the method
 * turns that result into nothing, a bool or an int code. The using declarations dispose each form
 * when its method returns.
 */
namespace FlexyUSSDWindows.Modern;

/// <summary>Explicit-consent dialogs for Ooredoo Sabaqli.</summary>
internal static class SabaqliDialogs
{
    /// <summary>Informs the operator that the initial offer was cancelled.</summary>
    /// <param name="owner">Owning window that receives the modal dialog.</param>
    /// <param name="amount">Detected Sabaqli amount in Algerian dinars.</param>
    public static void ShowDetected(IWin32Window? owner, decimal? amount)
    {
        // The card is 32 pixels smaller than the client area in both directions, so CreateCard's
        // fixed (16,16) position leaves a 16-pixel margin on every side (620 − 588 = 32, 342 − 310
        // = 32).
        using var form = CreateForm("OOREDOO ACTIV — Sabaqli détecté", 620, 342);
        var card = CreateCard("Sabaqli détecté", "l'offre initiale a été annulée", 588, 310);

        var notice = ModernUi.CreateNotice(
            "Aucune offre n'a été enregistrée pour ce client.",
            540,
            ModernTheme.WarningSoft,
            ModernTheme.WarningSoftBorder,
            ModernTheme.Warning,
            IconKind.Alert);
        // A y of 54 places the notice below the 44-pixel top padding that CreateCard gives every
        // card.
        notice.Location = new Point(16, 54);

        var amountBlock = new CardPanel
        {
            Location = new Point(16, 112),
            Size = new Size(540, 88),
            CardColor = ModernTheme.Surface,
            BorderColor = ModernTheme.Border,
            OuterColor = ModernTheme.Surface
        };
        amountBlock.Controls.Add(ModernUi.CreateText("Montant Sabaqli indiqué par Ooredoo", 16, 14, 500, ModernTheme.Small, ModernTheme.TextMuted));
        // A null amount shows "Non détecté" in the warning colour, so MoneyDa is only called when
        // a value exists.
        amountBlock.Controls.Add(ModernUi.CreateText(amount.HasValue ? ModernUi.MoneyDa(amount.Value) : "Non détecté", 16, 40, 500, ModernTheme.CompactAmount, amount.HasValue ? ModernTheme.Ooredoo : ModernTheme.Warning));

        var message = ModernUi.CreateText(
            "Le solde crédit Ooredoo sera contrôlé trois fois avant de proposer le montant ajusté.",
            16, 214, 540, ModernTheme.Body, ModernTheme.TextSecondary);
        message.Height = 40;

        var continueButton = ModernUi.CreateButton("CONTINUER", 150, IconKind.ArrowRight, true, default, 40);
        continueButton.Location = new Point(406, 254);
        // The handler only closes the form, because ShowDetected returns nothing and the caller
        // learns nothing about how the dialog ended.
        continueButton.Click += (_, _) =>
        {
            form.Close();
        };
        card.Controls.Add(notice);
        card.Controls.Add(amountBlock);
        card.Controls.Add(message);
        card.Controls.Add(continueButton);
        form.Controls.Add(card);
        // Enter triggers CONTINUER, and no CancelButton is assigned here.
        form.AcceptButton = continueButton;
        form.ShowDialog(owner);
    }

    /// <summary>Asks the operator before Mobilis credit is sent to Ooredoo.</summary>
    /// <param name="owner">Owning window that receives the modal dialog.</param>
    /// <param name="phone">Ooredoo recipient for the credit transfer.</param>
    /// <param name="debt">Sabaqli amount in Algerian dinars.</param>
    /// <param name="adjusted">Credit amount to transfer in Algerian dinars.</param>
    public static bool ConfirmCredit(IWin32Window owner, string phone, decimal debt, decimal adjusted)
    {
        using var form = CreateForm("Crédit requis pour Sabaqli", 650, 390);
        var card = CreateCard("Envoyer le crédit requis ?", "vérifiez le montant avant l'envoi", 618, 358);
        var notice = ModernUi.CreateNotice(
            "Après l'envoi, choisissez manuellement : 1 — Non ou 2 — Oui.",
            570,
            ModernTheme.AccentSoft,
            ModernTheme.AccentSoftBorder,
            ModernTheme.AccentDark,
            IconKind.Check);
        notice.Location = new Point(16, 54);

        // The two figures sit side by side at x 16 and 300, and each is 272 wide, so 16 + 272 =
        // 288 leaves a 12-pixel gap before the second one.
        var debtFigure = Figure("Sabaqli détecté", ModernUi.MoneyDa(debt), 16, ModernTheme.Ooredoo);
        var creditFigure = Figure("Crédit ajusté", ModernUi.MoneyDa(adjusted), 300, ModernTheme.Mobilis);
        var recipient = ModernUi.CreateText("Numéro destinataire : " + ModernUi.Phone(phone), 16, 220, 570, ModernTheme.BodyStrong, ModernTheme.TextPrimary);

        var cancel = ModernUi.CreateButton("ANNULER", 150, IconKind.None, false, default, 42);
        cancel.Location = new Point(248, 294);
        cancel.Click += (_, _) =>
        {
            // Setting DialogResult before Close makes ShowDialog return No, which the final
            // comparison turns into false.
            form.DialogResult = DialogResult.No;
            form.Close();
        };

        var send = ModernUi.CreateButton("ENVOYER LE CRÉDIT", 190, IconKind.ArrowRight, true, default, 42);
        send.Location = new Point(408, 294);
        send.Click += (_, _) =>
        {
            form.DialogResult = DialogResult.Yes;
            form.Close();
        };
        card.Controls.Add(notice);
        card.Controls.Add(debtFigure);
        card.Controls.Add(creditFigure);
        card.Controls.Add(recipient);
        card.Controls.Add(cancel);
        card.Controls.Add(send);
        form.Controls.Add(card);
        // Enter sends and Escape cancels, and closing through the title bar also yields something
        // other than Yes.
        form.AcceptButton = send;
        form.CancelButton = cancel;
        // Only the send button produces true, and every other way of dismissing the dialog returns
        // false.
        return form.ShowDialog(owner) == DialogResult.Yes;
    }

    /// <summary>Lets the operator choose the exact visible Ooredoo option.</summary>
    /// <param name="owner">Owning window that receives the modal dialog.</param>
    /// <param name="operatorResponse">Operator message; result 1 is Non and 2 is Oui.</param>
    public static int ChooseOperatorOption(IWin32Window owner, string operatorResponse)
    {
        using var form = CreateForm("Sabaqli — confirmation opérateur", 680, 430);
        var card = CreateCard("Choisissez la réponse à envoyer", "la session USSD reste ouverte", 648, 398);
        var notice = ModernUi.CreateNotice(
            "Ooredoo attend une réponse. Aucun choix ne sera envoyé automatiquement.",
            600,
            ModernTheme.WarningSoft,
            ModernTheme.WarningSoftBorder,
            ModernTheme.Warning,
            IconKind.Alert);
        notice.Location = new Point(16, 54);
        card.Controls.Add(ModernUi.CreateCaption("Message de l'opérateur", 16, 116));
        // The box is read-only and multiline with a vertical scroll bar so a long operator message
        // can be read in full without being edited, and a null message is shown as empty text.
        var messageBox = new TextBox
        {
            Location = new Point(16, 138),
            Size = new Size(600, 118),
            ReadOnly = true,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = ModernTheme.Surface,
            ForeColor = ModernTheme.TextPrimary,
            Font = ModernTheme.Body,
            Text = operatorResponse ?? string.Empty
        };
        var cancel = ModernUi.CreateButton("ANNULER", 120, IconKind.None, false, default, 42);
        cancel.Location = new Point(16, 330);
        // DialogResult.Cancel is mapped to 0 by the return expression, the same as closing the
        // window or pressing Escape.
        cancel.Click += (_, _) => { form.DialogResult = DialogResult.Cancel; form.Close(); };
        var notPay = ModernUi.CreateButton("1 — NON", 205, IconKind.ArrowRight, true, default, 42);
        notPay.Location = new Point(146, 330);
        notPay.AccessibleDescription = "Envoyer le crédit sans payer Sabaqli";
        // No maps to the return value 1, matching the "1 — Non" option in the operator's menu.
        notPay.Click += (_, _) => { form.DialogResult = DialogResult.No; form.Close(); };
        var pay = ModernUi.CreateButton("2 — OUI", 205, IconKind.Check, false, ModernTheme.Ooredoo, 42);
        pay.Location = new Point(361, 330);
        pay.AccessibleDescription = "Accepter de payer Sabaqli";
        // Yes maps to the return value 2, matching "2 — Oui". Unlike "1 — NON", this button is
        // created without the primary flag and takes the Ooredoo colour.
        pay.Click += (_, _) => { form.DialogResult = DialogResult.Yes; form.Close(); };
        var explanation = ModernUi.CreateText("1 — Non : envoyer le crédit sans payer Sabaqli     ·     2 — Oui : payer Sabaqli", 16, 274, 600, ModernTheme.Small, ModernTheme.TextSecondary);
        card.Controls.Add(notice);
        card.Controls.Add(messageBox);
        card.Controls.Add(explanation);
        card.Controls.Add(cancel);
        card.Controls.Add(notPay);
        card.Controls.Add(pay);
        form.Controls.Add(card);
        // Unlike the other two dialogs, no AcceptButton is assigned, so neither option is the
        // form's default.
        form.CancelButton = cancel;
        var result = form.ShowDialog(owner);
        // For example, clicking "2 — OUI" ends with Yes and returns 2. "1 — NON" returns 1, and
        // Cancel, Escape or the close box return 0.
        return result == DialogResult.No ? 1 : result == DialogResult.Yes ? 2 : 0;
    }

    /// <summary>
    /// Makes a non-resizable dialog centred on its owner and kept off the taskbar. The size given
    /// is the client area, so the window border comes on top of it.
    /// </summary>
    private static Form CreateForm(string title, int width, int height)
    {
        return new Form
        {
            Text = title,
            ClientSize = new Size(width, height),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowIcon = false,
            ShowInTaskbar = false,
            BackColor = ModernTheme.PageBackground,
            Font = ModernTheme.Body
        };
    }

    /// <summary>
    /// Every card is placed at (16,16). The 44-pixel top padding is matched by the y of 54 that the
    /// callers use for their first notice.
    /// </summary>
    private static CardPanel CreateCard(string title, string hint, int width, int height)
    {
        return new CardPanel
        {
            Location = new Point(16, 16),
            Size = new Size(width, height),
            Title = title,
            Hint = hint,
            Padding = new Padding(16, 44, 16, 16)
        };
    }

    /// <summary>
    /// Builds a 272 × 78 amount panel at a fixed y of 126 and the given x. It holds a small muted
    /// caption at the top and the value in the compact amount font and the given colour below it.
    /// </summary>
    private static CardPanel Figure(string caption, string value, int x, Color color)
    {
        return new CardPanel
        {
            Location = new Point(x, 126), Size = new Size(272, 78),
            CardColor = ModernTheme.Surface, BorderColor = ModernTheme.Border, OuterColor = ModernTheme.Surface,
            Controls =
            {
                ModernUi.CreateText(caption, 14, 12, 240, ModernTheme.Small, ModernTheme.TextMuted),
                ModernUi.CreateText(value, 14, 36, 240, ModernTheme.CompactAmount, color)
            }
        };
    }
}
