namespace FlexyUSSDWindows;

/// <summary>
/// Five signal bars of rising height, of which ActiveSegments (0 to 5) are lit; Text names the
/// operator, whose label is drawn beside the control.
/// </summary>
public class SignalBarsControl : Control
{
    private int activeSegments;

    public SignalBarsControl()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }

    public int ActiveSegments
    {
        get => activeSegments;
        set
        {
            activeSegments = Math.Clamp(value, 0, 5);
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Four gaps of 3 pixels between the bars; bar i is (i + 1) fifths of the height.
        var barWidth = (Width - 12) / 5;
        using var lit = new SolidBrush(Color.ForestGreen);
        using var unlit = new SolidBrush(Color.Gainsboro);
        for (var i = 0; i < 5; i++)
        {
            var barHeight = Height * (i + 1) / 5;
            e.Graphics.FillRectangle(i < activeSegments ? lit : unlit, i * (barWidth + 3), Height - barHeight, barWidth, barHeight);
        }
    }
}
