/*
 * Owner-drawn WinForms controls for the themed UI, all painted from ModernTheme colours, fonts and
 * rounded shapes. NavItem is a sidebar entry with a hover and active fill, an icon, text and an
 * optional badge pill. RoundedPanel fills a rounded card over an outer colour. SegmentedSelector
 * splits its width into equal clickable segments and reports a new choice through
 * SelectionChanged. LinkAction is a label styled as a clickable link.
 */
namespace FlexyUSSDWindows.Modern;

internal class NavItem : Control
{
    /// <summary>
    /// Set on mouse enter and cleared on leave; only repainting reads it.
    /// </summary>
    private bool hovered;
    private bool active;

    public string Badge { get; set; } = string.Empty;
    /// <summary>
    /// Color.Empty draws the badge text with no pill behind it.
    /// </summary>
    public Color BadgeColor { get; set; } = Color.Empty;
    public Color BadgeTextColor { get; set; } = ModernTheme.SidebarTextMuted;
    public Color AccentColor { get; set; } = ModernTheme.Accent;

    public NavItem()
    {
        // User paint with double buffering, so each control draws itself fully in OnPaint without
        // flicker.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Height = 38;
        Cursor = Cursors.Hand;
        BackColor = ModernTheme.SidebarBackground;
        ForeColor = ModernTheme.SidebarText;
        Font = ModernTheme.Body;
    }

    public IconKind Icon { get; set; }

    public bool Active
    {
        get => active;
        // Every assignment repaints, even when the value does not change.
        set { active = value; Invalidate(); }
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        hovered = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hovered = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(ModernTheme.SidebarBackground);
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        if (Active || hovered)
        {
            // The active fill wins over the hover fill when both apply.
            using var path = ModernTheme.RoundedRectangle(rect, 6);
            using var brush = new SolidBrush(Active ? ModernTheme.SidebarActive : ModernTheme.SidebarHover);
            g.FillPath(brush, path);
        }

        var iconColor = Active ? ModernTheme.OnAccent : ModernTheme.SidebarText;
        // A 17 px icon, 12 px from the left and centred vertically, so its right edge sits at 29
        // px. That is the iconRight used for the text start below.
        ModernIcons.Draw(g, Icon, new RectangleF(12, (Height - 17) / 2f, 17, 17), iconColor, 1.8f);
        var textColor = Active ? ModernTheme.OnAccent : ForeColor;
        var textFont = Active ? ModernTheme.BodyStrong : Font;
        const int iconRight = 29, gap = 10;
        var textX = iconRight + gap;
        // The text box starts at 39 px and is inset by 39 px on both sides.
        ModernTheme.DrawCenteredText(g, Text, textFont, new Rectangle(textX, 0, Width - 2 * textX, Height), textColor, textX);

        if (!string.IsNullOrEmpty(Badge))
        {
            var size = TextRenderer.MeasureText(g, Badge, ModernTheme.Tiny, Size.Empty, TextFormatFlags.NoPadding);
            // The pill is 14 px wider than the measured text and 18 px high, placed 12 px in from
            // the right edge. Text 20 px wide gives a 34 px pill.
            var badgeWidth = size.Width + 14;
            var badgeRect = new Rectangle(Width - badgeWidth - 12, (Height - 18) / 2, badgeWidth, 18);
            if (BadgeColor != Color.Empty)
            {
                using var path = ModernTheme.RoundedRectangle(badgeRect, 9);
                using var brush = new SolidBrush(BadgeColor);
                g.FillPath(brush, path);
            }
            ModernTheme.DrawCenteredText(g, Badge, ModernTheme.Tiny, badgeRect, BadgeTextColor);
        }
    }
}

internal class RoundedPanel : Panel
{
    public int CornerRadius { get; set; } = 8;

    public RoundedPanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        FillColor = ModernTheme.SidebarCard;
        OuterColor = ModernTheme.SidebarBackground;
    }

    public Color FillColor { get; set; }
    public Color OuterColor { get; set; }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Clearing with OuterColor first lets the corners outside the rounded path show the
        // surrounding colour.
        g.Clear(OuterColor);
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        using var path = ModernTheme.RoundedRectangle(rect, CornerRadius);
        using var brush = new SolidBrush(FillColor);
        g.FillPath(brush, path);
        // Called after the fill, so Paint handlers draw on top of the card.
        base.OnPaint(e);
    }
}

internal class SegmentedSelector : Control
{
    private readonly List<(string Text, Color Color)> segments = [];
    /// <summary>
    /// -1 means the mouse is over no segment.
    /// </summary>
    private int hoverIndex = -1;

    public SegmentedSelector()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Height = 44;
        Cursor = Cursors.Hand;
        Font = ModernTheme.SmallStrong;
    }

    /// <summary>
    /// Starts at 0, so selecting segment 0 before any other change raises no event.
    /// </summary>
    public int SelectedIndex { get; private set; }
    public event EventHandler<int>? SelectionChanged;

    public void AddSegment(string text, Color color)
    {
        segments.Add((text, color));
        Invalidate();
    }

    public void Select(int index, bool raiseEvent = true)
    {
        // An out-of-range index or the current index changes nothing and raises no event. A valid
        // repeat only repaints.
        if (index < 0 || index >= segments.Count || index == SelectedIndex)
        {
            if (index >= 0 && index < segments.Count)
                Invalidate();
            return;
        }

        SelectedIndex = index;
        Invalidate();
        // Passing false lets code set the selection without firing SelectionChanged.
        if (raiseEvent)
            SelectionChanged?.Invoke(this, index);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var index = IndexAt(e.X);
        if (index != hoverIndex)
        {
            hoverIndex = index;
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hoverIndex = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        var index = IndexAt(e.X);
        if (index >= 0)
            Select(index);
        base.OnMouseClick(e);
    }

    private int IndexAt(int x)
    {
        if (segments.Count == 0)
            return -1;
        // Segments share the width inside a 4 px inset on each side. With Width 308 and 3 segments
        // each is 100 px, so x 150 gives (150 − 4) / 100 = 1.46, truncated to index 1.
        var segmentWidth = (Width - 8f) / segments.Count;
        var index = (int)((x - 4) / segmentWidth);
        // Positions past the last segment give -1.
        return index >= 0 && index < segments.Count ? index : -1;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Clearing with the parent's colour keeps the rounded track's corners matching what lies
        // behind.
        g.Clear(Parent?.BackColor ?? ModernTheme.Surface);

        var track = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var path = ModernTheme.RoundedRectangle(track, 4))
        using (var brush = new SolidBrush(ModernTheme.Track))
            g.FillPath(brush, path);

        if (segments.Count == 0)
            return;

        var segmentWidth = (Width - 8f) / segments.Count;
        for (var i = 0; i < segments.Count; i++)
        {
            var (text, color) = segments[i];
            var segmentRect = new RectangleF(4 + i * segmentWidth, 4, segmentWidth, Height - 8);
            var selected = i == SelectedIndex;

            if (selected)
            {
                // The selected segment is raised: a surface fill with a strong border, shrunk 1 px
                // on each side so neighbours don't touch.
                using var path = ModernTheme.RoundedRectangle(Rectangle.Round(new RectangleF(segmentRect.X + 1, segmentRect.Y, segmentRect.Width - 2, segmentRect.Height)), 3);
                using var brush = new SolidBrush(ModernTheme.IsDark ? ModernTheme.SurfacePressed : ModernTheme.Surface);
                using var pen = new Pen(ModernTheme.BorderStrong);
                g.FillPath(brush, path);
                g.DrawPath(pen, path);
            }
            else if (i == hoverIndex)
            {
                using var path = ModernTheme.RoundedRectangle(Rectangle.Round(new RectangleF(segmentRect.X + 1, segmentRect.Y, segmentRect.Width - 2, segmentRect.Height)), 3);
                using var brush = new SolidBrush(ModernTheme.SurfaceHover);
                g.FillPath(brush, path);
            }

            var foreColor = selected ? color : ModernTheme.TextMuted;
            const int dotSize = 7;
            const int dotGap = 8;
            var textSize = TextRenderer.MeasureText(g, text, Font, Size.Empty, TextFormatFlags.NoPadding);
            // The selected segment adds a 7 px dot and an 8 px gap before its text, and that 15 px
            // counts toward centring the content.
            var contentWidth = textSize.Width + (selected ? dotSize + dotGap : 0);
            var x = segmentRect.X + (segmentRect.Width - contentWidth) / 2f;
            if (selected)
            {
                using var dotBrush = new SolidBrush(color);
                g.FillEllipse(dotBrush, x, segmentRect.Y + (segmentRect.Height - dotSize) / 2f, dotSize, dotSize);
                x += dotSize + dotGap;
            }
            ModernTheme.DrawCenteredText(g, text, Font, new Rectangle((int)segmentRect.X, (int)segmentRect.Y, (int)segmentRect.Width, (int)segmentRect.Height), foreColor, (int)x);
        }
    }
}

internal class LinkAction : Label
{
    public LinkAction()
    {
        AutoSize = true;
        Font = ModernTheme.SmallStrong;
        ForeColor = ModernTheme.Accent;
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        // With mnemonics off, an "&" in Text shows as itself instead of underlining the next
        // letter.
        UseMnemonic = false;
    }
}
