/*
 * Shows a borderless, always-on-top confirmation near the bottom-right corner that closes by
 * itself after seven seconds or on any click. The static Show method builds the toast, places it
 * against the owner's form or the primary screen, and disposes of it when it closes. The timer
 * starts only once the form is shown, and ShowWithoutActivation leaves focus where the cashier was
 * working.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace FlexyUSSDWindows.Modern;

/// <summary>Notification discrète qui confirme l'envoi du remerciement sans attendre un geste du caissier.</summary>
internal sealed class SmsSentToast : Form
{
    /// <summary>
    /// Seven-second lifetime; its Tick closes the toast, and the FormClosed handler set in Show
    /// then disposes of it.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 7000 };

    private SmsSentToast(string payerName, string phone, string operatorName, string message)
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        ClientSize = new Size(440, 132);
        BackColor = ModernTheme.AccentSoftBorder;
        // The 1-pixel padding around the docked content panel leaves the form's own colour showing
        // as a thin border.
        Padding = new Padding(1);

        Panel content = new()
        {
            Dock = DockStyle.Fill,
            BackColor = ModernTheme.AccentSoft
        };
        content.Paint += delegate(object? _, PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush disc = new(ModernTheme.Surface))
            {
                e.Graphics.FillEllipse(disc, new Rectangle(16, 16, 36, 36));
            }

            ModernIcons.Draw(e.Graphics, IconKind.Check, new RectangleF(24, 24, 20, 20), ModernTheme.Mobilis, 2.2f);
        };

        Label title = ModernUi.CreateText("SMS envoyé à " + payerName, 64, 14, 360, ModernTheme.BodyStrong, ModernTheme.Mobilis);
        Label detail = ModernUi.CreateText(ModernUi.Phone(phone) + " · " + operatorName + " · " + DateTime.Now.ToString("HH:mm"), 64, 38, 360, ModernTheme.Small, ModernTheme.TextSecondary);
        Label preview = new()
        {
            Location = new Point(16, 64),
            Size = new Size(408, 60),
            Font = ModernTheme.Small,
            ForeColor = ModernTheme.TextPrimary,
            BackColor = ModernTheme.AccentSoft,
            Text = message,
            UseMnemonic = false
        };
        foreach (Label label in new[] { title, detail })
        {
            label.BackColor = ModernTheme.AccentSoft;
        }

        content.Controls.Add(title);
        content.Controls.Add(detail);
        content.Controls.Add(preview);
        Controls.Add(content);
        // Each child gets its own handler because a click on a label is not raised on the panel
        // beneath it.
        foreach (Control control in new Control[] { content, title, detail, preview })
        {
            control.Click += delegate { Close(); };
        }
        timer.Tick += delegate { Close(); };
    }

    protected override bool ShowWithoutActivation => true;

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Starting the timer here rather than in the constructor counts the seven seconds from the
        // moment the toast appears.
        timer.Start();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            timer.Dispose();
        }

        base.Dispose(disposing);
    }

    public static void Show(IWin32Window owner, string payerName, string phone, string operatorName, string message)
    {
        Form? parentForm = (owner as Control)?.FindForm();
        SmsSentToast toast = new(payerName, phone, operatorName, message);
        Rectangle area = parentForm?.Bounds ?? Screen.PrimaryScreen!.WorkingArea;
        // For example, with an area whose right edge is at x 1920 and bottom at y 1040, the
        // 440×132 toast lands at (1456, 860), 24 pixels from the right and 48 from the bottom.
        toast.Location = new Point(area.Right - toast.Width - 24, area.Bottom - toast.Height - 48);
        toast.FormClosed += delegate { toast.Dispose(); };
        // With a form to own it, the toast is shown as a window owned by that form; otherwise it
        // opens on its own over the primary screen's working area.
        if (parentForm is not null)
        {
            toast.Show(parentForm);
        }
        else
        {
            toast.Show();
        }
    }
}
