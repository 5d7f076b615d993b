/*
 * Arranges ten externally created action buttons into three coloured operator rows and paints the
 * panel's own title and icon. The constructor restyles each button with a label and an icon, then
 * groups them into OperatorRow children holding one, two and four action buttons, each with one
 * activation button. The panel's OnLayout stacks the rows vertically, and each row's OnLayout
 * places its action and activation buttons beside an identity area. The static PaintButton, Soft
 * and DrawGlyph are shared by the rows and the buttons: Soft gives theme-aware tints, and
 * DrawGlyph draws two icon kinds itself and hands the rest to ModernIcons.
 */
using System.Drawing.Drawing2D;

namespace FlexyUSSDWindows.Modern;

internal sealed class OperatorCommandsPanel : CardPanel
{
    /// <summary>
    /// Assigned at the end of the constructor; property changes made earlier in the constructor can
    /// raise layout first, which is why OnLayout checks for null.
    /// </summary>
    private readonly OperatorRow[] rows;

    public OperatorCommandsPanel(
        FlatActionButton facture,
        FlatActionButton offres,
        FlatActionButton ooredooTransactions,
        FlatActionButton djezzyFacture,
        FlatActionButton recharge,
        FlatActionButton bonus,
        FlatActionButton verification,
        FlatActionButton mobilisActivation,
        FlatActionButton ooredooActivation,
        FlatActionButton djezzyActivation)
    {
        Dock = DockStyle.Fill;
        Margin = new Padding(0, 0, 20, 0);
        Padding = Padding.Empty;

        // A '\n' in a label yields a two-line caption, because PaintButton splits the text on
        // newlines.
        Configure(facture, "Facture", IconKind.List);
        Configure(offres, "Offres *585#", IconKind.Plus);
        Configure(ooredooTransactions, "10 transactions", IconKind.Search);
        ooredooTransactions.AccessibleDescription = "Consulter les dix dernières transactions Ooredoo avec *221#";
        Configure(djezzyFacture, "Facture", IconKind.List);
        Configure(recharge, "Recharge", IconKind.Bolt);
        Configure(bonus, "Flexy Bonus\n*764#", IconKind.Plus);
        Configure(verification, "Vérification\n*762#", IconKind.Search);
        Configure(mobilisActivation, "Activer Mobilis", IconKind.ArrowRight);
        Configure(ooredooActivation, "Activer Ooredoo", IconKind.ArrowRight);
        Configure(djezzyActivation, "Activer Djezzy", IconKind.ArrowRight);

        // Array order is the top-to-bottom display order and also sets each row's TabIndex in the
        // loop below.
        rows = new[]
        {
            new OperatorRow("MOBILIS", "Toujours plus proche de vous", ModernTheme.Mobilis, IconKind.List, [facture], mobilisActivation),
            new OperatorRow("OOREDOO", "Vivez le monde autrement", ModernTheme.Ooredoo, IconKind.Plus, [offres, ooredooTransactions], ooredooActivation),
            new OperatorRow("DJEZZY", "Plus loin ensemble", ModernTheme.Djezzy, IconKind.Bolt, [djezzyFacture, recharge, bonus, verification], djezzyActivation)
        };
        for (var index = 0; index < rows.Length; index++)
        {
            rows[index].TabIndex = index;
            Controls.Add(rows[index]);
        }
    }

    private static void Configure(FlatActionButton button, string text, IconKind icon)
    {
        button.Dock = DockStyle.None;
        button.Margin = Padding.Empty;
        button.Text = text;
        // The accessible name joins two-line captions with a space so that screen readers read one
        // phrase.
        button.AccessibleName = text.Replace('\n', ' ');
        button.OperatorStyle = true;
        button.Uppercase = false;
        button.Icon = icon;
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        if (rows is null)
        {
            return;
        }

        // The space below the 48-pixel title and margins is floored at 156 pixels. The first two
        // rows take 28.5% of it each, and the third row, which can hold a two-by-two grid, takes
        // the remainder. With Height 400, available is 330 and rowHeight is 94, so rows start at
        // 48, 148 and 248, and the third row is 142 tall.
        var available = Math.Max(156, Height - 48 - 10 - 12);
        var rowHeight = (int)(available * 0.285f);
        rows[0].SetBounds(10, 48, Width - 20, rowHeight);
        rows[1].SetBounds(10, 48 + rowHeight + 6, Width - 20, rowHeight);
        rows[2].SetBounds(10, 48 + (rowHeight + 6) * 2, Width - 20, available - rowHeight * 2);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        // The 30-pixel title tile contains a two-by-two grid of 5-pixel squares on a 7-pixel
        // pitch.
        using var tile = ModernTheme.RoundedRectangle(new RectangleF(12, 10, 30, 30), 9);
        using var tileBrush = new SolidBrush(ModernTheme.AccentSoft);
        using var grid = new SolidBrush(ModernTheme.Mobilis);
        g.FillPath(tileBrush, tile);
        for (var row = 0; row < 2; row++)
        {
            for (var column = 0; column < 2; column++)
            {
                g.FillRectangle(grid, 21 + column * 7, 19 + row * 7, 5, 5);
            }
        }

        TextRenderer.DrawText(
            g,
            "Commandes opérateur",
            ModernTheme.CardTitle,
            new Rectangle(52, 7, Width - 62, 22),
            ModernTheme.TextPrimary,
            TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(
            g,
            "Factures, offres et activations",
            ModernTheme.Small,
            new Rectangle(52, 28, Width - 62, 16),
            ModernTheme.TextMuted,
            TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    }

    /// <summary>
    /// In the dark theme, 15% of the colour is blended with 85% of the surface colour, and the tint
    /// argument is ignored. A red channel of 200 over a surface red of 40 gives 30 + 34 = 64. In
    /// the light theme, ColorMath.Tint is used with the given tint.
    /// </summary>
    private static Color Soft(Color color, float tint) => ModernTheme.IsDark
        ? Color.FromArgb(
            (int)(color.R * 0.15 + ModernTheme.Surface.R * 0.85),
            (int)(color.G * 0.15 + ModernTheme.Surface.G * 0.85),
            (int)(color.B * 0.15 + ModernTheme.Surface.B * 0.85))
        : ColorMath.Tint(color, tint);

    internal static void PaintButton(FlatActionButton button, Graphics g, bool hovered, bool pressed)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Clearing to the parent's colour hides the corners that fall outside the rounded button
        // shape.
        g.Clear(button.Parent?.BackColor ?? ModernTheme.Surface);
        var accent = button.Filled ? button.FillColor : button.Accented;
        // Filled buttons use the solid accent colour, and outline buttons use a soft tint of it.
        // Hover deepens either variant, pressed darkens whatever fill results by a further 0.91
        // factor, and the disabled state overrides both.
        var fill = button.Filled ? accent : Soft(accent, 0.94f);
        if (hovered)
        {
            fill = button.Filled ? ColorMath.Darken(accent, 0.91f) : Soft(accent, 0.86f);
        }

        if (pressed)
        {
            fill = ColorMath.Darken(fill, 0.91f);
        }

        var text = button.Filled ? Color.White : ModernTheme.TextPrimary;
        if (!button.Enabled)
        {
            fill = ModernTheme.SurfaceMuted;
            text = ModernTheme.TextMuted;
        }

        using var path = ModernTheme.StrokedRectangle(button.Width, button.Height, 8, 1);
        using var brush = new SolidBrush(fill);
        using var border = new Pen(button.Filled ? fill : Soft(accent, 0.85f));
        g.FillPath(brush, path);
        g.DrawPath(border, path);
        var iconSize = 17;
        // Filled buttons put the icon at the right edge and outline buttons put it at the left,
        // and the text bounds leave room on the matching side.
        var iconX = button.Filled ? button.Width - 22 : 8;
        DrawGlyph(g, button.Icon, new RectangleF(iconX, (button.Height - iconSize) / 2f, iconSize, iconSize), button.Filled ? text : accent);
        var textBounds = button.Filled
            ? new Rectangle(8, 0, button.Width - 32, button.Height)
            : new Rectangle(31, 0, button.Width - 35, button.Height);
        var lines = button.Text.Split('\n');
        // Measuring "Ag" covers both ascenders and descenders. The block of lines is centred
        // vertically: a 50-pixel button with two 15-pixel lines starts at y = 10.
        var lineHeight = TextRenderer.MeasureText(g, "Ag", ModernTheme.SmallStrong,
            Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height;
        var y = (button.Height - lineHeight * lines.Length) / 2;
        foreach (var line in lines)
        {
            TextRenderer.DrawText(g, line, ModernTheme.SmallStrong,
                new Rectangle(textBounds.X, y, textBounds.Width, lineHeight),
                text, TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            y += lineHeight;
        }
        if (button.Focused)
        {
            // The focus rectangle is inset 4 pixels so it stays inside the rounded border.
            ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(button.ClientRectangle, -4, -4), text, fill);
        }
    }

    private static void DrawGlyph(Graphics g, IconKind kind, RectangleF box, Color color)
    {
        // List and Plus are drawn here on a 24-by-24 design grid scaled into the box. The return
        // inside the using block disposes the pen and skips the ModernIcons fallback, and Restore
        // undoes the translate and scale before any further drawing.
        switch (kind)
        {
            case IconKind.List:
            case IconKind.Plus:
                var state = g.Save();
                g.TranslateTransform(box.X, box.Y);
                g.ScaleTransform(box.Width / 24f, box.Height / 24f);
                using (var pen = new Pen(color, 1.9f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    if (kind == IconKind.List)
                    {
                        // Receipt outline with a zigzag bottom edge, followed by three text lines
                        // at y 7, 11 and 15.
                        g.DrawLines(pen, new[] { new PointF(5, 2), new PointF(19, 2), new PointF(19, 22), new PointF(16, 20), new PointF(13, 22), new PointF(10, 20), new PointF(7, 22), new PointF(5, 20), new PointF(5, 2) });
                        for (var y = 7; y <= 15; y += 4)
                        {
                            g.DrawLine(pen, 8, y, 16, y);
                        }
                    }
                    else
                    {
                        // Lid, box body, vertical ribbon, and two Bézier loops that form a bow.
                        g.DrawRectangle(pen, 3, 8, 18, 5);
                        g.DrawRectangle(pen, 5, 13, 14, 9);
                        g.DrawLine(pen, 12, 8, 12, 22);
                        g.DrawBezier(pen, 12, 8, 0, 7, 7, -3, 12, 8);
                        g.DrawBezier(pen, 12, 8, 24, 7, 17, -3, 12, 8);
                    }
                    g.Restore(state);
                    return;
                }
        }
        ModernIcons.Draw(g, kind, box, color, 2f);
    }

    /// <summary>
    /// One operator row with a badge and name on the left, a divider at identityWidth, action
    /// buttons in the middle and the activation button on the right. identityWidth is written by
    /// OnLayout and read by OnPaint, so painting relies on layout having run.
    /// </summary>
    private sealed class OperatorRow : CardPanel
    {
        private readonly string name;
        private readonly string slogan;
        private readonly Color color;
        private readonly IconKind icon;
        private readonly FlatActionButton[] actions;
        private readonly FlatActionButton activation;
        private int identityWidth;

        public OperatorRow(string name, string slogan, Color color, IconKind icon, FlatActionButton[] actions, FlatActionButton activation)
        {
            this.name = name;
            this.slogan = slogan;
            this.color = color;
            this.icon = icon;
            this.actions = actions;
            this.activation = activation;
            Padding = Padding.Empty;
            CardColor = Soft(color, 0.975f);
            BorderColor = Soft(color, 0.83f);
            OuterColor = ModernTheme.Surface;
            CornerRadius = 10;
            // The given buttons become children of this row, so the row's OnLayout positions them.
            Controls.AddRange(actions);
            Controls.Add(activation);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            if (actions is null)
            {
                return;
            }

            // Rows at least 650 pixels wide get a wider identity area and activation button.
            // actionWidth is the right edge of the action area, not a width, so widths subtract
            // actionLeft. At Width 700, actionLeft is 195, the edge is 529, and the activation
            // button sits at x 537.
            identityWidth = Width >= 650 ? 185 : 122;
            var activationWidth = Width >= 650 ? 155 : 128;
            var actionLeft = identityWidth + 10;
            var actionWidth = Width - activationWidth - 16;
            activation.SetBounds(Width - activationWidth - 8, (Height - 36) / 2, activationWidth, 36);
            if (actions.Length == 1)
            {
                actions[0].SetBounds(actionLeft, 7, actionWidth - actionLeft, Height - 14);
            }
            else if (actions.Length == 2)
            {
                // Two actions split the area with a 5-pixel gap; at Width 700 each is (529 - 195 -
                // 5) / 2 = 164 wide.
                var width = (actionWidth - actionLeft - 5) / 2;
                actions[0].SetBounds(actionLeft, 7, width, Height - 14);
                actions[1].SetBounds(actionLeft + width + 5, 7, width, Height - 14);
            }
            else
            {
                // With more than two actions, a two-column grid is used, where index % 2 picks the
                // column and index / 2 the row. At Height 142, each cell is 62 tall, with rows at
                // y 6 and 73.
                var width = (actionWidth - actionLeft - 5) / 2;
                var height = (Height - 17) / 2;
                for (var index = 0; index < actions.Length; index++)
                {
                    actions[index].SetBounds(actionLeft + index % 2 * (width + 5), 6 + index / 2 * (height + 5), width, height);
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            // The badge is 38 pixels in the wide layout and 28 in the narrow one, and the glyph is
            // inset 5 pixels on each side.
            var badgeSize = identityWidth > 130 ? 38 : 28;
            var badgeY = (Height - badgeSize) / 2;
            using var badge = ModernTheme.RoundedRectangle(new RectangleF(8, badgeY, badgeSize, badgeSize), 8);
            using var badgeBrush = new SolidBrush(Soft(color, 0.90f));
            g.FillPath(badgeBrush, badge);
            DrawGlyph(g, icon, new RectangleF(13, badgeY + 5, badgeSize - 10, badgeSize - 10), color);
            // The name is centred vertically between the badge and the divider line.
            TextRenderer.DrawText(g, name, ModernTheme.SmallStrong, new Rectangle(14 + badgeSize, 0, identityWidth - badgeSize - 16, Height),
                color, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            using var divider = new Pen(Soft(color, 0.80f));
            g.DrawLine(divider, identityWidth, 10, identityWidth, Height - 10);
        }
    }
}
