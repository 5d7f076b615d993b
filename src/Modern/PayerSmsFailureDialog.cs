/*
 * Presents a fixed-size dialog that reports a failed payer SMS and lets the cashier resend it
 * through the supplied retry callback. The constructor lays out a coloured header band, a
 * three-cell card with payer, number and SIM, a reason line, a technical detail line, the message
 * preview and a status line, then fills in the reason through ShowError. RetryAsync awaits the
 * callback and treats a null result as success and any string as the new error text. On success it
 * sets the shared sent flag that the band's paint handler reads, switches the header to the
 * confirmation style, and closes the dialog by itself after a short pause.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace FlexyUSSDWindows.Modern;

/// <summary>
/// Affichée quand le règlement est bien enregistré mais que le SMS de remerciement
/// n'a pas pu partir. Permet de corriger une puce défaillante puis de réessayer immédiatement.
/// </summary>
internal sealed class PayerSmsFailureDialog : Form
{
    /// <summary>
    /// Callback that performs the resend; its result is null when the SMS went out and otherwise
    /// carries the error text to show the cashier.
    /// </summary>
    private readonly Func<Task<string>> retry;
    private readonly string operatorName;
    private readonly string port;
    private readonly Panel band;
    private readonly Label title;
    private readonly Label subtitle;
    private readonly Label reason;
    private readonly Label technical;
    private readonly Label status;
    private readonly FlatActionButton retryButton;
    private readonly FlatActionButton close;
    /// <summary>
    /// Set only after a successful retry; the band's Paint handler reads it to choose the check
    /// icon over the alert icon, so any change to it must be followed by band.Invalidate.
    /// </summary>
    private bool sent;

    /// <summary>Indique si le payeur a fini par être prévenu après un nouvel essai.</summary>
    public bool Sent => sent;

    public PayerSmsFailureDialog(
        string payerName,
        string phone,
        string operatorName,
        string port,
        string message,
        string error,
        Func<Task<string>> retry)
    {
        this.retry = retry;
        this.operatorName = operatorName;
        this.port = port;

        Text = "SMS au payeur";
        ClientSize = new Size(600, 452);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        ShowInTaskbar = false;
        BackColor = ModernTheme.PageBackground;
        Font = ModernTheme.Body;

        band = new Panel { Location = new Point(0, 0), Size = new Size(600, 88), BackColor = ModernTheme.WarningSoft };
        band.Paint += delegate(object? _, PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Read at paint time, so the same handler draws the warning state first and the
            // success state once RetryAsync has set sent and invalidated the band.
            bool ok = sent;
            using (SolidBrush disc = new(ModernTheme.Surface))
            {
                graphics.FillEllipse(disc, new Rectangle(24, 20, 48, 48));
            }

            ModernIcons.Draw(graphics, ok ? IconKind.CheckCircle : IconKind.Alert, new RectangleF(36, 32, 24, 24), ok ? ModernTheme.Mobilis : ModernTheme.Warning, 2f);
            using (Pen edge = new(ok ? ModernTheme.AccentSoftBorder : ModernTheme.WarningSoftBorder))
            {
                graphics.DrawLine(edge, 0, band.Height - 1, band.Width, band.Height - 1);
            }
        };

        title = ModernUi.CreateText("SMS de remerciement non envoyé", 88, 18, 0, ModernTheme.ScreenTitle, ModernTheme.Warning);
        subtitle = ModernUi.CreateText(
            "Le règlement est bien enregistré : seul le SMS au payeur n'est pas parti.",
            90,
            54,
            490,
            ModernTheme.Small,
            ModernTheme.TextSecondary);
        // Both labels sit inside the band, so they take its soft warning colour; RetryAsync
        // recolours all three together when it switches to the success style.
        title.BackColor = subtitle.BackColor = ModernTheme.WarningSoft;
        band.Controls.Add(title);
        band.Controls.Add(subtitle);

        // Cells start 180 pixels apart (16, 196, 376), and each value label is 176 wide, so the
        // three columns fill the 552-pixel card without overlapping.
        CardPanel info = new() { Location = new Point(24, 104), Size = new Size(552, 74), OuterColor = ModernTheme.PageBackground, Padding = new Padding(0) };
        Cell(info, 16, "Payeur", payerName, ModernTheme.TextPrimary);
        Cell(info, 196, "Numéro", ModernUi.Phone(phone), ModernTheme.TextPrimary);
        Cell(info, 376, "Puce", operatorName + " · " + port, ModernUi.OperatorColor(operatorName));

        // UseMnemonic is off here and on the preview so that an ampersand in an explanation or
        // message is shown as typed instead of marking a shortcut key.
        reason = new Label
        {
            Location = new Point(24, 192),
            Size = new Size(552, 48),
            Font = ModernTheme.Body,
            ForeColor = ModernTheme.TextPrimary,
            BackColor = Color.Transparent,
            UseMnemonic = false
        };

        technical = ModernUi.CreateText(string.Empty, 24, 242, 552, ModernTheme.Tiny, ModernTheme.TextMuted);

        CardPanel bodyCard = new()
        {
            Location = new Point(24, 266),
            Size = new Size(552, 86),
            OuterColor = ModernTheme.PageBackground,
            CardColor = ModernTheme.SurfaceMuted,
            Padding = new Padding(0)
        };
        bodyCard.Controls.Add(ModernUi.CreateText("Texte du SMS", 14, 8, 200, ModernTheme.Tiny, ModernTheme.TextMuted));
        Label preview = new()
        {
            Location = new Point(14, 28),
            Size = new Size(524, 52),
            Font = ModernTheme.Small,
            ForeColor = ModernTheme.TextSecondary,
            BackColor = ModernTheme.SurfaceMuted,
            Text = message,
            UseMnemonic = false
        };
        bodyCard.Controls.Add(preview);

        status = ModernUi.CreateText(string.Empty, 24, 362, 552, ModernTheme.SmallStrong, ModernTheme.AccentDark);

        close = ModernUi.CreateButton("FERMER", 130, IconKind.Close);
        close.Location = new Point(446, 394);
        close.Click += delegate { Close(); };

        retryButton = ModernUi.CreateButton("RÉESSAYER L'ENVOI", 200, IconKind.Refresh, true);
        retryButton.Location = new Point(236, 394);
        retryButton.Click += async delegate { await RetryAsync(); };

        Controls.Add(band);
        Controls.Add(info);
        Controls.Add(reason);
        Controls.Add(technical);
        Controls.Add(bodyCard);
        Controls.Add(status);
        Controls.Add(retryButton);
        Controls.Add(close);

        // Escape closes and Enter retries; RetryAsync disables both buttons while a send is in
        // progress.
        CancelButton = close;
        AcceptButton = retryButton;

        ShowError(error);
    }

    private void ShowError(string error)
    {
        reason.Text = PayerThanksSms.Explain(error, operatorName, port);
        // A multi-line error is flattened onto one line, so "Timeout\r\nPort busy" becomes "Détail
        // : Timeout Port busy"; a blank or whitespace-only error leaves the detail line empty.
        technical.Text = string.IsNullOrWhiteSpace(error) ? string.Empty : "Détail : " + error.Replace(Environment.NewLine, " ").Trim();
    }

    private async Task RetryAsync()
    {
        // Disabling both buttons blocks a second concurrent send and keeps the dialog from being
        // closed while the callback is still running.
        retryButton.Enabled = close.Enabled = false;
        UseWaitCursor = true;
        status.ForeColor = ModernTheme.AccentDark;
        status.Text = $"Envoi par {operatorName} ({port})…";

        string? next;
        // The finally block re-enables the buttons and clears the wait cursor even if the callback
        // throws.
        try
        {
            next = await retry();
        }
        finally
        {
            UseWaitCursor = false;
            retryButton.Enabled = close.Enabled = true;
        }

        // Only null counts as delivered; any other string, even an empty one, is handled as a new
        // failure below.
        if (next is null)
        {
            sent = true;
            band.BackColor = title.BackColor = subtitle.BackColor = ModernTheme.AccentSoft;
            title.ForeColor = ModernTheme.Mobilis;
            title.Text = "SMS de remerciement envoyé";
            subtitle.Text = "Le payeur a reçu le détail de son règlement.";
            reason.Text = string.Empty;
            technical.Text = string.Empty;
            status.ForeColor = ModernTheme.Mobilis;
            status.Text = $"Envoyé à {DateTime.Now:HH:mm}.";
            retryButton.Visible = false;
            // Forces the band to repaint so that its icon changes from alert to check now that
            // sent is true.
            band.Invalidate();
            // Keeps the confirmation on screen for 1.2 seconds before the dialog closes by itself;
            // Sent then reports true to the caller.
            await Task.Delay(1200);
            Close();
            return;
        }

        // After a repeated failure the dialog stays open with the new explanation and a red status
        // line, so the cashier can fix the SIM and try again.
        ShowError(next);
        status.ForeColor = ModernTheme.DangerText;
        status.Text = $"Nouvel échec à {DateTime.Now:HH:mm}.";
    }

    /// <summary>
    /// Adds a muted caption at y 12 and its value 24 pixels lower inside the card, both starting at
    /// the given x.
    /// </summary>
    private static void Cell(CardPanel panel, int x, string caption, string value, Color color)
    {
        panel.Controls.Add(ModernUi.CreateText(caption, x, 12, 170, ModernTheme.Small, ModernTheme.TextMuted));
        panel.Controls.Add(ModernUi.CreateText(value, x, 36, 176, ModernTheme.BodyStrong, color));
    }
}
