using System.Drawing.Drawing2D;

namespace FenveTra.Desktop;

/// <summary>
/// Placeholder bar of the loading page: the base tone with a soft band of the accent colour that
/// sweeps from left to right as Phase goes from 0 to 99 (the loading timer advances it).
/// </summary>
public sealed class LoadingSkeletonBar : Control
{
    private readonly Color _baseColor;
    private readonly Color _accentColor;
    private int _phase;

    public LoadingSkeletonBar(Color baseColor, Color accentColor)
    {
        _baseColor = baseColor;
        _accentColor = accentColor;
        BackColor = baseColor;
        TabStop = false;
        AccessibleRole = AccessibleRole.Animation;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    /// <summary>Position of the shimmer, 0 to 99 (other values wrap).</summary>
    public int Phase
    {
        get => _phase;
        set
        {
            var phase = ((value % 100) + 100) % 100;
            if (phase == _phase) return;
            _phase = phase;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var bounds = ClientRectangle;
        using (var background = new SolidBrush(_baseColor)) e.Graphics.FillRectangle(background, bounds);
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        // The band is a third of the bar wide; it starts fully left of the bar and ends fully
        // right of it, so the sweep enters and leaves smoothly.
        var band = Math.Max(24, bounds.Width / 3);
        var left = -band + (bounds.Width + band) * _phase / 100;
        var area = new Rectangle(left, bounds.Top, band, bounds.Height);
        var shine = Color.FromArgb(90, _accentColor);
        using var brush = new LinearGradientBrush(area, Color.Transparent, Color.Transparent, LinearGradientMode.Horizontal)
        {
            InterpolationColors = new ColorBlend
            {
                Colors = [Color.FromArgb(0, _accentColor), shine, Color.FromArgb(0, _accentColor)],
                Positions = [0F, 0.5F, 1F]
            }
        };
        e.Graphics.FillRectangle(brush, Rectangle.Intersect(area, bounds));
    }
}
