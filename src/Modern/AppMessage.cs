/*
 * Shows a themed modal dialog in place of MessageBox and returns the button the user chose. Every
 * Show overload ends in the full one, which builds a MessageForm, falls back to the active form as
 * owner and disposes the form once ShowDialog returns. MessageForm lays itself out from top to
 * bottom: a coloured band with a painted icon and the title, a read-only text box sized to the
 * measured text, then buttons placed from right to left. A button click sets DialogResult and
 * closes the form, and FormClosing maps any other way of closing to the cancel-like choice.
 */
using System.Drawing.Drawing2D;

namespace FlexyUSSDWindows.Modern;

// Message de l'application, mis en forme. La mise en forme : une pastille d'icône, un titre en police
// claire, le texte dans une zone défilante (elle n'est pas tronquée pour autant), puis les actions
// groupées à droite, l'action principale en accent.
internal static class AppMessage
{
    public static DialogResult Show(string text)
    {
        return Show(null, text, "Recharge Mobile");
    }

    public static DialogResult Show(string text, string caption, MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
    {
        return Show(null, text, caption, buttons, icon, defaultButton);
    }

    /// <summary>
    /// A null owner becomes Form.ActiveForm, and if there is still none the dialog is shown
    /// unowned. Null text becomes empty and a null caption becomes the default caption.
    /// </summary>
    public static DialogResult Show(IWin32Window? owner, string text, string caption, MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
    {
        using var form = new MessageForm(text ?? string.Empty, caption ?? "Recharge Mobile", buttons, icon, defaultButton);
        owner ??= Form.ActiveForm;
        return owner is null ? form.ShowDialog() : form.ShowDialog(owner);
    }

    /// <summary>
    /// The form is returned unshown, with the first button as default, so the caller must show and
    /// dispose it.
    /// </summary>
    internal static Form Create(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        return new MessageForm(text, caption, buttons, icon, MessageBoxDefaultButton.Button1);
    }

    private sealed class MessageForm : Form
    {
        private const int FormWidth = 540;

        public MessageForm(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            Text = caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            ShowInTaskbar = false;
            BackColor = ModernTheme.PageBackground;
            Font = ModernTheme.Body;

            // Error and Warning get their own palettes and Question gets a check glyph. Every
            // other icon, None included, uses the accent palette with the alert glyph.
            var (band, accent, border, glyph) = icon switch
            {
                MessageBoxIcon.Error => (ModernTheme.DangerSurface, ModernTheme.Danger, ModernTheme.DangerSoftBorder, IconKind.Alert),
                MessageBoxIcon.Warning => (ModernTheme.WarningSoft, ModernTheme.Warning, ModernTheme.WarningSoftBorder, IconKind.Alert),
                MessageBoxIcon.Question => (ModernTheme.AccentSoft, ModernTheme.AccentDark, ModernTheme.AccentSoftBorder, IconKind.Check),
                _ => (ModernTheme.AccentSoft, ModernTheme.AccentDark, ModernTheme.AccentSoftBorder, IconKind.Alert)
            };
            var titleColor = icon == MessageBoxIcon.Error ? ModernTheme.DangerText : accent;

            var bandPanel = new Panel { Location = new Point(0, 0), Size = new Size(FormWidth, 76), BackColor = band };
            // The 44-pixel circle starts at (22,16) and the 22-pixel glyph at (33,27), so the
            // glyph sits centred in the circle (22+11, 16+11). The border line is drawn at
            // Height-1 so that it stays inside the panel.
            bandPanel.Paint += (_, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var fill = new SolidBrush(ModernTheme.Surface))
                    g.FillEllipse(fill, new Rectangle(22, 16, 44, 44));
                ModernIcons.Draw(g, glyph, new RectangleF(33, 27, 22, 22), accent, 2f);
                using var pen = new Pen(border);
                g.DrawLine(pen, 0, bandPanel.Height - 1, bandPanel.Width, bandPanel.Height - 1);
            };
            // The title starts at x=82, just past the circle's right edge at 66, and ends at 522,
            // inside the 540-pixel form.
            var titleLabel = ModernUi.CreateText(caption, 82, 25, 440, ModernTheme.CardTitle, titleColor);
            titleLabel.Height = 28;
            titleLabel.BackColor = band;
            bandPanel.Controls.Add(titleLabel);

            const int padding = 24;
            const int textWidth = FormWidth - padding * 2;
            // Width is fixed at 492 (540-48) and height is left unbounded, so the measured height
            // is what the wrapped text needs.
            var textSize = TextRenderer.MeasureText(text, ModernTheme.Body, new Size(textWidth, int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            // An 8-pixel margin is added, then the height is clamped to 36..380. A 500-pixel
            // measurement becomes 508, is clamped to 380, and the vertical scrollbar is turned on
            // by the same test.
            var textHeight = Math.Clamp(textSize.Height + 8, 36, 380);
            // CRLF is first reduced to LF and every LF is then expanded, so lone LFs still break
            // lines and existing CRLFs do not gain an extra CR.
            var textBox = new TextBox
            {
                Location = new Point(padding, bandPanel.Bottom + 18),
                Size = new Size(textWidth, textHeight),
                Multiline = true,
                ReadOnly = true,
                WordWrap = true,
                BorderStyle = BorderStyle.None,
                BackColor = ModernTheme.PageBackground,
                ForeColor = ModernTheme.TextPrimary,
                Font = ModernTheme.Body,
                TabStop = false,
                ScrollBars = textSize.Height + 8 > 380 ? ScrollBars.Vertical : ScrollBars.None,
                Text = text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine)
            };

            // Any other button set, such as AbortRetryIgnore, falls back to a single OK.
            var choices = buttons switch
            {
                MessageBoxButtons.OKCancel => new[] { ("VALIDER", DialogResult.OK), ("ANNULER", DialogResult.Cancel) },
                MessageBoxButtons.YesNo => new[] { ("OUI", DialogResult.Yes), ("NON", DialogResult.No) },
                MessageBoxButtons.YesNoCancel => new[] { ("OUI", DialogResult.Yes), ("NON", DialogResult.No), ("ANNULER", DialogResult.Cancel) },
                MessageBoxButtons.RetryCancel => new[] { ("RÉESSAYER", DialogResult.Retry), ("ANNULER", DialogResult.Cancel) },
                _ => new[] { ("OK", DialogResult.OK) }
            };
            var defaultIndex = defaultButton switch { MessageBoxDefaultButton.Button2 => 1, MessageBoxDefaultButton.Button3 => 2, _ => 0 };
            // The default is clamped to the last button: Button3 with OKCancel gives 2, which
            // becomes 1.
            defaultIndex = Math.Min(defaultIndex, choices.Length - 1);
            var created = new List<FlatActionButton>();
            var buttonTop = textBox.Bottom + 22;
            var x = FormWidth - padding;
            // Building from the last choice puts it rightmost, with a 10-pixel gap between
            // buttons. Insert(0) keeps created in choices order so the indices line up. Labels
            // over 8 characters, such as RÉESSAYER, get 150 pixels.
            for (var i = choices.Length - 1; i >= 0; i--)
            {
                var (label, result) = choices[i];
                var button = ModernUi.CreateButton(label, (label.Length > 8 ? 150 : 120), IconKind.None, primary: i == defaultIndex, height: 40);
                button.Location = new Point(x - button.Width, buttonTop);
                x = button.Left - 10;
                button.Click += (_, _) =>
                {
                    DialogResult = result;
                    Close();
                };
                Controls.Add(button);
                created.Insert(0, button);
            }
            AcceptButton = created[defaultIndex];
            // The last Cancel or No choice is the close choice: Cancel for YesNoCancel, No for
            // YesNo, and none (-1) for OK alone, in which case the OK button and OK result are
            // used.
            var closeChoiceIndex = Array.FindLastIndex(choices, choice => choice.Item2 == DialogResult.Cancel || choice.Item2 == DialogResult.No);
            CancelButton = created[closeChoiceIndex >= 0 ? closeChoiceIndex : 0];
            var closeResult = closeChoiceIndex >= 0 ? choices[closeChoiceIndex].Item2 : DialogResult.OK;
            // Closing from the title bar leaves DialogResult None or Cancel, and it is rewritten
            // to the close choice. With YesNo that gives No, and with OK alone it gives OK.
            FormClosing += (_, _) =>
            {
                if (DialogResult == DialogResult.None || (DialogResult == DialogResult.Cancel && closeResult != DialogResult.Cancel))
                    DialogResult = closeResult;
            };

            Controls.Add(bandPanel);
            Controls.Add(textBox);
            // The height is the top of the buttons plus their 40-pixel height and a 20-pixel
            // bottom margin.
            ClientSize = new Size(FormWidth, buttonTop + 40 + 20);
            // Focus is set once the form is visible, so the default button holds the keyboard
            // focus.
            Shown += (_, _) => created[defaultIndex].Focus();
        }
    }
}
