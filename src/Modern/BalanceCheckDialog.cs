/*
 * A dialog that compares a SIM balance with an amount to send and reports the user's choice
 * through DialogResult. The constructor lays out a coloured band, three figure cards, a coverage
 * bar, a hint and three buttons, then calls UpdateFigures. UpdateFigures derives every shown
 * figure, text and colour from the mutable balance and balanceInfo fields. RefreshAsync replaces
 * those fields with a new reading from the refresh delegate, reruns UpdateFigures, and closes with
 * OK once the balance reaches the amount. Cancel closes with Cancel, and the send-anyway button,
 * shown only for an unknown balance, closes with Yes.
 */
using System.Drawing.Drawing2D;

namespace FlexyUSSDWindows.Modern;

/// <summary>
/// Bloque l'envoi quand le solde de la SIM ne couvre pas le montant : on montre
/// exactement le manque et on ne lance pas l'opération.
///
/// « Actualiser le solde » relit le solde ; dès qu'il couvre le montant, la
/// fenêtre se ferme et l'opération continue. Sinon on affiche la nouvelle lecture.
/// </summary>
internal sealed class BalanceCheckDialog : Form
{
    private readonly string operatorName;
    private readonly Color operatorColor;
    private readonly decimal amount;
    /// <summary>
    /// When this delegate is null, the refresh button is hidden, RefreshAsync returns at once, and
    /// the unknown-balance hint tells the user to check on the phone instead.
    /// </summary>
    private readonly Func<Task<(decimal? Balance, string Info)>>? refresh;
    /// <summary>
    /// A null balance means the balance is unknown. RefreshAsync overwrites this field and the next
    /// one, so neither is readonly.
    /// </summary>
    private decimal? balance;
    private string balanceInfo;

    private readonly Panel band;
    private readonly Label title;
    private readonly Label subtitle;
    private readonly Label balanceValue;
    private readonly Label balanceNote;
    private readonly Label missingValue;
    private readonly CardPanel missingCard;
    private readonly Panel bar;
    private readonly Label barText;
    private readonly Label hint;
    private readonly Label status;
    private readonly FlatActionButton refreshButton;
    private readonly FlatActionButton sendAnyway;
    private readonly FlatActionButton cancel;

    public BalanceCheckDialog(
        string operatorName,
        Color operatorColor,
        string label,
        decimal amount,
        decimal? balance,
        string balanceInfo,
        Func<Task<(decimal? Balance, string Info)>>? refresh)
    {
        this.operatorName = operatorName;
        this.operatorColor = operatorColor;
        this.amount = amount;
        this.balance = balance;
        this.balanceInfo = balanceInfo;
        this.refresh = refresh;

        Text = "Vérification du solde";
        ClientSize = new Size(600, 408);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        ShowInTaskbar = false;
        BackColor = ModernTheme.PageBackground;
        Font = ModernTheme.Body;

        band = new Panel
        {
            Location = new Point(0, 0),
            Size = new Size(600, 88),
            BackColor = ModernTheme.DangerSurface
        };
        // The handler reads this.balance each time it paints, so a known balance gets a red
        // medallion and an unknown one an orange medallion. UpdateFigures invalidates the band
        // after each change so the medallion follows the current reading.
        band.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var medallion = new Rectangle(24, 20, 48, 48);
            var known = this.balance.HasValue;
            using (var back = new SolidBrush(known ? ModernTheme.DangerSoft : ModernTheme.WarningSoft))
            {
                g.FillEllipse(back, medallion);
            }

            ModernIcons.Draw(g, IconKind.Alert, new RectangleF(36, 32, 24, 24), known ? ModernTheme.Danger : ModernTheme.Warning, 2f);
            using var line = new Pen(known ? ModernTheme.DangerSoftBorder : ModernTheme.WarningSoftBorder);
            // The line is drawn at Height - 1 so the bottom border stays inside the panel.
            g.DrawLine(line, 0, band.Height - 1, band.Width, band.Height - 1);
        };

        title = ModernUi.CreateText("Solde insuffisant", 88, 18, textColor: ModernTheme.DangerText, font: ModernTheme.ScreenTitle);
        // The suffix must match exactly the phrase that UpdateFigures replaces when it switches
        // between the insufficient and unknown wordings.
        subtitle = ModernUi.CreateText(label + " · l'opération n'est pas envoyée", 90, 54, 480, ModernTheme.Small, ModernTheme.TextSecondary);
        // These labels sit on the band, so their background must match it. UpdateFigures recolours
        // all three together.
        title.BackColor = subtitle.BackColor = ModernTheme.DangerSurface;
        band.Controls.Add(title);
        band.Controls.Add(subtitle);

        // The cards sit at x 24, 214 and 404 and are each 172 wide, which leaves 18 px gaps and a
        // 24 px margin on both sides of the 600 px client area.
        var balanceCard = Figure(24, "Solde SIM " + operatorName, out balanceValue, operatorColor, out balanceNote);
        var amountCard = Figure(214, "Montant demandé", out var amountValue, ModernTheme.TextPrimary, out var amountNote);
        amountValue.Text = ModernUi.MoneyDa(amount);
        amountNote.Text = "à envoyer";
        missingCard = Figure(404, "Manque", out missingValue, ModernTheme.Danger, out var missingNote);
        missingCard.CardColor = ModernTheme.DangerSurface;
        missingCard.BorderColor = ModernTheme.DangerSoftBorder;
        missingNote.Text = "à recharger sur la SIM";
        // The child labels take the card's danger colour so they don't show the default background
        // on the recoloured card.
        foreach (Control control in missingCard.Controls)
        {
            control.BackColor = ModernTheme.DangerSurface;
        }

        bar = new Panel
        {
            Location = new Point(24, 222),
            Size = new Size(552, 12),
            BackColor = ModernTheme.PageBackground
        };
        bar.Paint += (_, e) => PaintBar(e.Graphics);

        barText = ModernUi.CreateText("—", 24, 240, 552, ModernTheme.Small, ModernTheme.TextMuted);
        hint = new Label
        {
            Location = new Point(24, 274),
            Size = new Size(552, 44),
            Font = ModernTheme.Body,
            ForeColor = ModernTheme.TextSecondary,
            BackColor = Color.Transparent,
            UseMnemonic = false
        };
        status = ModernUi.CreateText(string.Empty, 24, 322, 552, ModernTheme.SmallStrong, ModernTheme.AccentDark);

        cancel = ModernUi.CreateButton("ANNULER", 130);
        cancel.Location = new Point(446, 350);
        cancel.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };

        refreshButton = ModernUi.CreateButton("ACTUALISER LE SOLDE", 220, IconKind.Refresh, primary: true);
        refreshButton.Location = new Point(216, 350);
        refreshButton.Click += async (_, _) => await RefreshAsync();
        refreshButton.Visible = refresh != null;

        // UpdateFigures sets this button's visibility.
        sendAnyway = ModernUi.CreateButton("ENVOYER QUAND MÊME", 190, IconKind.None, false, ModernTheme.Danger, 40);
        sendAnyway.Location = new Point(24, 350);
        sendAnyway.Click += (_, _) =>
        {
            DialogResult = DialogResult.Yes;
            Close();
        };

        Controls.Add(band);
        Controls.Add(balanceCard);
        Controls.Add(amountCard);
        Controls.Add(missingCard);
        Controls.Add(bar);
        Controls.Add(barText);
        Controls.Add(hint);
        Controls.Add(status);
        Controls.Add(sendAnyway);
        Controls.Add(refreshButton);
        Controls.Add(cancel);
        // Pressing Escape triggers the cancel button.
        CancelButton = cancel;

        // This call must run after every label and card it writes to has been created.
        UpdateFigures();
    }

    /// <summary>
    /// Figure builds a card at y 108 with a caption, a large value label and a note. It returns the
    /// value and note labels through out parameters so callers can fill and recolour them later.
    /// </summary>
    private static CardPanel Figure(int x, string caption, out Label value, Color valueColor, out Label note)
    {
        var card = new CardPanel
        {
            Location = new Point(x, 108),
            Size = new Size(172, 98),
            OuterColor = ModernTheme.PageBackground,
            Padding = Padding.Empty
        };

        card.Controls.Add(ModernUi.CreateText(caption, 14, 12, 150, ModernTheme.Small, ModernTheme.TextMuted));
        value = ModernUi.CreateText("—", 12, 36, 156, ModernTheme.CompactAmount, valueColor);
        value.Height = 30;
        note = ModernUi.CreateText(string.Empty, 14, 70, 150, ModernTheme.Tiny, ModernTheme.TextMuted);
        card.Controls.Add(value);
        card.Controls.Add(note);

        return card;
    }

    private void UpdateFigures()
    {
        var known = balance.HasValue;
        // The shortfall is floored at zero. With an amount of 1000 and a balance of 400 it is 600,
        // and with a balance of 1200 it is 0. An unknown balance gives 0, but the missing card is
        // hidden then.
        var missing = known ? Math.Max(0, amount - balance!.Value) : 0;

        balanceValue.Text = known ? ModernUi.MoneyDa(balance!.Value) : "Inconnu";
        balanceNote.Text = string.IsNullOrWhiteSpace(balanceInfo) ? string.Empty : balanceInfo;
        missingValue.Text = known ? ModernUi.MoneyDa(missing) : "—";
        missingCard.Visible = known;

        if (known)
        {
            // With an amount of 1000 and a balance of 333, the ratio is 0.333, which gives a
            // floored 33 %. A balance above the amount is capped at 100 %. An amount of zero or
            // less shows 100 and avoids dividing by zero.
            var percent = amount <= 0 ? 100 : (int)Math.Floor(Math.Min(1m, balance!.Value / amount) * 100m);
            barText.Text = $"Le solde couvre {percent} % du montant demandé.";
            title.Text = "Solde insuffisant";
            subtitle.Text = subtitle.Text.Replace("vérifiez avant d'envoyer", "l'opération n'est pas envoyée");
            hint.Text = "Rechargez la SIM " + operatorName + ", puis actualisez le solde : l'opération reprend automatiquement dès que le solde suffit.";
        }
        else
        {
            title.Text = "Solde inconnu";
            // The subtitle wording is swapped by text replacement, so running this branch again
            // leaves the text unchanged; a known balance swaps it back.
            subtitle.Text = subtitle.Text.Replace("l'opération n'est pas envoyée", "vérifiez avant d'envoyer");
            barText.Text = "Le solde de la SIM n'a pas pu être lu.";
            hint.Text = refresh != null
                ? "Actualisez le solde pour le vérifier, ou envoyez quand même : un refus de l'opérateur ne sera pas enregistré."
                : "Ce solde ne peut pas être lu depuis l'ordinateur. Vérifiez-le sur le téléphone avant d'envoyer.";
        }

        // The send-anyway button is offered only while the balance is unknown. A known shortfall
        // leaves only refresh or cancel.
        sendAnyway.Visible = !known;

        // Le bandeau passe du rouge d'un solde insuffisant à l'orange d'un solde inconnu.
        band.BackColor = title.BackColor = subtitle.BackColor = known ? ModernTheme.DangerSurface : ModernTheme.WarningSoft;
        title.ForeColor = known ? ModernTheme.DangerText : ModernTheme.Warning;
        band.Invalidate();
        bar.Invalidate();
    }

    private void PaintBar(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(ModernTheme.PageBackground);
        var full = new Rectangle(0, 0, bar.Width - 1, bar.Height - 1);
        using (var background = ModernTheme.RoundedRectangle(full, 6))
        using (var brush = new SolidBrush(ModernTheme.Track))
        {
            g.FillPath(brush, background);
        }

        // The bar gets no fill for an unknown balance, a non-positive amount or a non-positive
        // balance. This check also guards the division below.
        if (balance == null || amount <= 0 || balance <= 0)
        {
            return;
        }

        // The fill width is the coverage ratio times the track width. A balance of 500 against
        // 1000 gives 551 × 0.5 = 275.5, which rounds to 276.
        var width = (int)Math.Round(full.Width * (double)Math.Min(1m, balance.Value / amount));
        // The width never drops below 12 px, so a small balance still draws a visible pill with
        // its radius-6 corners.
        width = Math.Max(12, width);
        using var fill = ModernTheme.RoundedRectangle(new Rectangle(0, 0, width, full.Height), 6);
        using var fillBrush = new SolidBrush(operatorColor);
        g.FillPath(fillBrush, fill);
    }

    /// <summary>Relit le solde de la SIM puis ferme la fenêtre dès qu'il couvre le montant.</summary>
    private async Task RefreshAsync()
    {
        if (refresh == null)
        {
            return;
        }

        // Disabling all three buttons while the read is pending stops a second refresh or a close
        // mid-await. The finally block restores the buttons and the cursor even if refresh throws,
        // but the rest of the method is skipped in that case.
        refreshButton.Enabled = cancel.Enabled = sendAnyway.Enabled = false;
        UseWaitCursor = true;
        status.ForeColor = ModernTheme.AccentDark;
        // The operator name is compared case-insensitively to choose the longer waiting message.
        status.Text = string.Equals(operatorName, "MOBILIS", StringComparison.OrdinalIgnoreCase)
            ? "Lecture du solde MOBILIS par SMS… (jusqu'à 90 secondes)"
            : "Lecture du solde " + operatorName + "…";

        try
        {
            (balance, balanceInfo) = await refresh();
        }
        finally
        {
            UseWaitCursor = false;
            refreshButton.Enabled = cancel.Enabled = sendAnyway.Enabled = true;
        }

        UpdateFigures();
        // A balance equal to the amount counts as enough. The 900 ms pause keeps the confirmation
        // visible before the dialog closes with OK.
        if (balance is { } now && now >= amount)
        {
            status.ForeColor = ModernTheme.Mobilis;
            status.Text = "Solde suffisant : " + ModernUi.MoneyDa(now) + ". L'opération continue…";
            await Task.Delay(900);
            DialogResult = DialogResult.OK;
            Close();
            return;
        }

        status.ForeColor = ModernTheme.DangerText;
        // A successful read stamps the local time as hours and minutes. A null reading reports
        // that the balance could not be read.
        status.Text = balance.HasValue ? $"Solde actualisé à {DateTime.Now:HH:mm} : toujours insuffisant." : "Le solde n'a pas pu être lu.";
    }
}
