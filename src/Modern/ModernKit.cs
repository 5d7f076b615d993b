/*
 * Owner-drawn building blocks of the Modern screens: the flat button (also the operator command
 * buttons, which OperatorCommandsPanel paints), the rounded card with its painted header, the pill
 * badge, the bordered field container handed out by ModernUi.CreateField/CreateCombo, colour
 * mixing, and the warning/confirmation shortcuts over AppMessage.
 */
using System.Drawing.Drawing2D;

namespace FlexyUSSDWindows.Modern;

/// <summary>
/// Rounded flat button: outlined by default, accent-filled when Primary, FillColor-filled when
/// Filled; Accented tints the text and icon of an outlined button.
/// </summary>
internal class FlatActionButton : Control, IButtonControl
{
    /// <summary>
    /// Raw style state behind the properties below; each setter stores the value and calls
    /// Invalidate so the next paint shows the change.
    /// </summary>
    private IconKind icon;
    private bool primary;
    private bool filled;
    private Color fillColor;
    /// <summary>
    /// Color.Empty means unset. The Accented getter turns that into the theme accent, but OnPaint
    /// also reads this field directly, so an unset value still gives an outlined button TextPrimary
    /// text.
    /// </summary>
    private Color accented;
    private bool uppercase = true;
    /// <summary>
    /// Mouse state kept by the mouse handlers below; OnPaint reads it, and so does
    /// OperatorCommandsPanel.PaintButton for operator-style buttons.
    /// </summary>
    private bool hovered;
    private bool pressed;

    public FlatActionButton()
    {
        // With UserPaint and AllPaintingInWmPaint, OnPaint draws the whole button without a
        // separate background erase, and double buffering keeps hover repaints from flickering.
        // Selectable lets the button take focus, which the Space key handling and the focus
        // rectangle both need.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        Size = new Size(140, 40);
        Font = ModernTheme.SmallStrong;
        Cursor = Cursors.Hand;
        TabStop = true;
    }

    public IconKind Icon { get => icon; set { icon = value; Invalidate(); } }
    public bool Primary { get => primary; set { primary = value; Invalidate(); } }
    public bool Filled { get => filled; set { filled = value; Invalidate(); } }
    public Color FillColor { get => fillColor; set { fillColor = value; Invalidate(); } }

    /// <summary>Unset (Color.Empty) reads as the theme accent.</summary>
    public Color Accented { get => accented.IsEmpty ? ModernTheme.Accent : accented; set { accented = value; Invalidate(); } }

    public bool Uppercase { get => uppercase; set { uppercase = value; Invalidate(); } }
    /// <summary>
    /// Unlike the other style properties, setting this does not call Invalidate; the change shows
    /// at the next repaint.
    /// </summary>
    public bool OperatorStyle { get; set; }
    /// <summary>
    /// Part of IButtonControl; OnClick copies any value other than None to the owning form.
    /// </summary>
    public DialogResult DialogResult { get; set; }

    /// <summary>
    /// Becoming a form's default button does not change how this button draws.
    /// </summary>
    public void NotifyDefault(bool value) { }

    /// <summary>
    /// The form calls this for its AcceptButton and CancelButton, and OnKeyUp calls it for Space.
    /// CanSelect is false while the button is disabled or hidden, so no click is raised then.
    /// </summary>
    public void PerformClick()
    {
        if (CanSelect) OnClick(EventArgs.Empty);
    }

    protected override void OnClick(EventArgs e)
    {
        // The form's DialogResult is set before the Click handlers run. The handlers still run,
        // and a modal form closes with this result afterwards.
        if (DialogResult != DialogResult.None && FindForm() is Form form) form.DialogResult = DialogResult;
        base.OnClick(e);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        // Only Space triggers a click here; Enter and Escape reach the button through the form's
        // accept and cancel handling.
        if (e.KeyCode == Keys.Space) PerformClick();
        base.OnKeyUp(e);
    }

    protected override void OnMouseEnter(EventArgs e) { hovered = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving the control also clears pressed, so a drag that ends outside the button does not
    /// leave it drawn pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { hovered = false; pressed = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Only the left mouse button marks the button pressed.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { pressed = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    /// <summary>
    /// Focus changes repaint because OnPaint draws the focus rectangle only while the button is
    /// focused.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        if (OperatorStyle)
        {
            // Operator-style buttons are painted entirely by OperatorCommandsPanel, including no
            // focus rectangle from here.
            OperatorCommandsPanel.PaintButton(this, g, hovered, pressed);
            return;
        }

        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Clearing to the parent's background colour fills the corners outside the rounded shape
        // so they blend with the container.
        g.Clear(Parent?.BackColor ?? ModernTheme.Surface);
        var solid = Filled || Primary;
        Color fill, border, text;
        // A disabled button always uses the muted colours, whatever Primary or Filled say.
        if (!Enabled)
        {
            (fill, border, text) = (ModernTheme.SurfaceMuted, ModernTheme.Border, ModernTheme.TextMuted);
        }
        else if (solid)
        {
            // Filled wins over Primary, and Primary uses the Accented getter. For a channel value
            // of 200, pressing gives 200 × 0.82 = 164 and hovering gives 180.
            fill = Filled ? FillColor : Accented;
            fill = pressed ? ColorMath.Darken(fill, 0.82f) : hovered ? ColorMath.Darken(fill, 0.9f) : fill;
            (border, text) = (fill, ModernTheme.OnAccent);
        }
        else
        {
            fill = pressed ? ModernTheme.SurfacePressed : hovered ? ModernTheme.SurfaceHover : ModernTheme.Surface;
            border = hovered ? ModernTheme.BorderStrong : ModernTheme.Border;
            // Outlined text uses the raw field, so only an explicitly set accent tints it.
            text = accented.IsEmpty ? ModernTheme.TextPrimary : accented;
        }

        using (var path = ModernTheme.StrokedRectangle(Width, Height, 8, 1))
        using (var brush = new SolidBrush(fill))
        using (var pen = new Pen(border))
        {
            g.FillPath(brush, path);
            g.DrawPath(pen, path);
        }

        // Icon and text are centred together; a text too long for one line wraps instead.
        const TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter;
        // Upper-casing uses the ModernUi.French culture rather than the current culture.
        var caption = Uppercase ? Text.ToUpper(ModernUi.French) : Text;
        // Icon size is 17 px on buttons at least 34 px tall and 15 px on shorter ones, and
        // iconRoom adds a 6-px gap after the icon. For a 140 × 40 button with an icon, iconRoom is
        // 23 and room is 140 − 12 − 23 = 105.
        var iconSize = Height >= 34 ? 17 : 15;
        var iconRoom = Icon == IconKind.None ? 0 : iconSize + 6;
        var room = Width - 12 - iconRoom;
        var measured = TextRenderer.MeasureText(g, caption, Font, Size.Empty, flags | TextFormatFlags.SingleLine).Width;
        var textWidth = Math.Min(measured, room);
        // Continuing that example: text measuring 80 px gives x = (140 − 23 − 80) / 2 = 18, so the
        // icon starts at 18 and the text at 41. Text measuring 130 px is capped at 105 and starts
        // at x = 6.
        var x = (Width - iconRoom - textWidth) / 2;
        if (Icon != IconKind.None)
            ModernIcons.Draw(g, Icon, new RectangleF(x, (Height - iconSize) / 2f, iconSize, iconSize), solid || !Enabled ? text : Accented, 1.9f);
        // SingleLine is used only when the measured text fits; otherwise the text wraps and is
        // centred within its capped width.
        TextRenderer.DrawText(g, caption, Font, new Rectangle(x + iconRoom, 0, textWidth + 2, Height), text,
            flags | (measured <= room ? TextFormatFlags.SingleLine : TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter));
        // The focus rectangle is inset 4 px and appears only when the window shows keyboard cues.
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(ClientRectangle, -4, -4), text, fill);
    }
}

/// <summary>
/// Rounded card; a non-null Title (and its Hint) is painted in the 46-px header band, so the
/// caller's top padding keeps children below it.
/// </summary>
internal class CardPanel : Panel
{
    private Color cardColor;

    public CardPanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        // Setting CardColor through its property also sets BackColor, so children get the card
        // colour from the start.
        CardColor = ModernTheme.Surface;
        BorderColor = ModernTheme.Border;
        OuterColor = ModernTheme.PageBackground;
    }

    public string? Title { get; set; }
    public string? Hint { get; set; }
    /// <summary>
    /// Unlike CardColor, these properties do not call Invalidate; a change shows at the next
    /// repaint.
    /// </summary>
    public int CornerRadius { get; set; } = 12;
    public Color BorderColor { get; set; }
    public Color OuterColor { get; set; }

    /// <summary>Also the BackColor, so child controls sit on the card colour.</summary>
    public Color CardColor
    {
        get => cardColor;
        set { cardColor = value; BackColor = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The corners are filled with OuterColor, not the parent's colour, so a card placed on
        // something other than the page background needs OuterColor set to match.
        g.Clear(OuterColor);
        using (var path = ModernTheme.StrokedRectangle(Width, Height, CornerRadius, 1))
        using (var brush = new SolidBrush(CardColor))
        using (var pen = new Pen(BorderColor))
        {
            g.FillPath(brush, path);
            g.DrawPath(pen, path);
        }

        if (Title is not null)
        {
            const TextFormatFlags flags = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis;
            // The title is capped at Width − 32, which keeps 16 px on each side. For a 400-px card
            // whose title measures 150 px, the hint starts at 178 and is 206 px wide, ending at
            // 384.
            var titleWidth = Math.Min(TextRenderer.MeasureText(g, Title, ModernTheme.CardTitle, Size.Empty, flags).Width, Width - 32);
            TextRenderer.DrawText(g, Title, ModernTheme.CardTitle, new Rectangle(16, 10, titleWidth + 2, 26), ModernTheme.TextPrimary, flags);
            if (!string.IsNullOrEmpty(Hint))
                TextRenderer.DrawText(g, Hint, ModernTheme.Small, new Rectangle(16 + titleWidth + 12, 11, Width - titleWidth - 44, 26), ModernTheme.TextMuted, flags);
        }
        // The base call raises the Paint event after the card has been drawn.
        base.OnPaint(e);
    }
}

/// <summary>Rounded badge with its Text centred.</summary>
internal class PillLabel : Control
{
    public PillLabel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        PillColor = ModernTheme.SurfaceMuted;
        BorderColor = ModernTheme.Border;
    }

    /// <summary>
    /// Changing these properties does not repaint by itself; only a Text change does.
    /// </summary>
    public Color PillColor { get; set; }
    public Color BorderColor { get; set; }
    public int CornerRadius { get; set; } = 10;

    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? ModernTheme.Surface);
        using (var path = ModernTheme.StrokedRectangle(Width, Height, CornerRadius, 1))
        using (var brush = new SolidBrush(PillColor))
        using (var pen = new Pen(BorderColor))
        {
            g.FillPath(brush, path);
            g.DrawPath(pen, path);
        }
        // Text is drawn in ForeColor, centred in the whole control.
        ModernTheme.DrawCenteredText(g, Text, Font, ClientRectangle, ForeColor);
    }
}

/// <summary>
/// Bordered box around one TextBox or ComboBox. It keeps the inner control centred and as wide as
/// itself, and shows the placeholder while the empty TextBox is not focused.
/// </summary>
internal sealed class FieldBox : Panel
{
    private readonly Control inner;
    /// <summary>
    /// This is null unless the inner control is a TextBox and a non-empty placeholder was given.
    /// </summary>
    private readonly Label? placeholder;

    public FieldBox(Control inner, string placeholder)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        this.inner = inner;
        BackColor = ModernTheme.Surface;
        Controls.Add(inner);
        // Focus changes repaint the border, which is drawn in the accent colour while the inner
        // control is focused, and show or hide the placeholder.
        inner.GotFocus += (_, _) => { Invalidate(); UpdatePlaceholder(); };
        inner.LostFocus += (_, _) => { Invalidate(); UpdatePlaceholder(); };
        // When the inner control's size changes, for example through a new font height, layout
        // runs again to re-centre it.
        inner.Resize += (_, _) => PerformLayout();
        if (inner is TextBox box && !string.IsNullOrEmpty(placeholder))
        {
            // UseMnemonic = false shows an '&' in the placeholder text as written, and the copied
            // BackColor lets the label cover the empty box.
            this.placeholder = new Label { Text = placeholder, Font = box.Font, ForeColor = ModernTheme.TextMuted, BackColor = BackColor, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft, Cursor = Cursors.IBeam };
            // The label sits over the TextBox, so a click on it passes focus to the box.
            this.placeholder.Click += (_, _) => box.Focus();
            box.TextChanged += (_, _) => UpdatePlaceholder();
            Controls.Add(this.placeholder);
            this.placeholder.BringToFront();
        }
        // A click on the padding around the inner control also focuses it.
        Click += (_, _) => inner.Focus();
    }

    private void UpdatePlaceholder()
    {
        // The placeholder is shown only when the box is empty and does not have focus.
        if (placeholder is not null) placeholder.Visible = inner.Text.Length == 0 && !inner.Focused;
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        // A multiline box fills the frame, inset 10 px horizontally and 6 px vertically. A
        // single-line control is centred vertically: in a 36-px frame, a 23-px TextBox gets top
        // (36 − 23) / 2 = 6. A ComboBox is inset only 4 px per side.
        if (inner is TextBox { Multiline: true })
            inner.SetBounds(10, 6, Width - 20, Height - 12);
        else
            inner.SetBounds(inner is ComboBox ? 4 : 10, (Height - inner.Height) / 2, Width - (inner is ComboBox ? 8 : 20), inner.Height);
        // The placeholder takes the full inner height: under Mono a label shorter than its text
        // draws no text at all.
        placeholder?.SetBounds(inner.Left, 2, inner.Width, Height - 4);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? ModernTheme.Surface);
        using var path = ModernTheme.StrokedRectangle(Width, Height, 8, 1);
        using var brush = new SolidBrush(BackColor);
        // The fill uses this panel's own BackColor, and the border turns to the accent colour
        // while the inner control has focus.
        using var pen = new Pen(inner.Focused ? ModernTheme.Accent : ModernTheme.BorderStrong);
        g.FillPath(brush, path);
        g.DrawPath(pen, path);
    }
}

/// <summary>
/// Channel results are truncated to whole numbers. For example, Tint of 100 by 0.5 gives 177, and
/// Darken of 200 by 0.9 gives 180. Amounts and factors between 0 and 1 keep every channel within
/// 0–255.
/// </summary>
internal static class ColorMath
{
    /// <summary>Mixes toward white: amount 0 keeps the colour, 1 gives white.</summary>
    public static Color Tint(Color color, float amount) => Color.FromArgb(color.A,
        (int)(color.R + (255 - color.R) * amount), (int)(color.G + (255 - color.G) * amount), (int)(color.B + (255 - color.B) * amount));

    /// <summary>Multiplies each channel by factor (0.9 = 10 % darker).</summary>
    public static Color Darken(Color color, float factor) => Color.FromArgb(color.A,
        (int)(color.R * factor), (int)(color.G * factor), (int)(color.B * factor));
}

/// <summary>AppMessage shortcuts taking the title before the message.</summary>
internal static class OperatorDialogs
{
    public static void ShowWarning(IWin32Window owner, string title, string message) =>
        AppMessage.Show(owner, message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// <summary>
    /// Returns true only when AppMessage.Show returns DialogResult.Yes.
    /// </summary>
    public static bool Confirm(IWin32Window owner, string title, string message) =>
        AppMessage.Show(owner, message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
}
