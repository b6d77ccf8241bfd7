/*
 * Paints a panel as a rounded box with an anti-aliased one-pixel border. OnPaintBackground clears
 * to the parent's color and fills the rounded shape with BackColor. OnPaint then strokes the same
 * shape one pixel smaller, and RoundedPath builds that shape from four corner arcs.
 */
using System.Drawing.Drawing2D;

namespace FenveTra.Desktop;

/// <summary>Painted rounded-corner bubble with anti-aliased corners.</summary>
internal sealed class RoundedChatBubblePanel: Panel
{
    public Color BorderColor { get; set; } = Color.LightGray;

    public RoundedChatBubblePanel()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Clearing to the parent's color makes the areas outside the corner arcs blend into the
        // surroundings.
        e.Graphics.Clear(Parent?.BackColor ?? SystemColors.Control);
        using var path = RoundedPath(ClientRectangle);
        using var brush = new SolidBrush(BackColor);
        e.Graphics.FillPath(brush, path);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (ClientSize.Width <= 1 || ClientSize.Height <= 1) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Width and height minus one keep the right and bottom strokes inside the client area.
        using var path = RoundedPath(new Rectangle(0, 0, ClientSize.Width - 1, ClientSize.Height - 1));
        using var border = new Pen(BorderColor);
        e.Graphics.DrawPath(border, path);
    }

    internal static GraphicsPath RoundedPath(Rectangle bounds, int radius = 12)
    {
        var path = new GraphicsPath();
        // The diameter is capped by the shorter side. For example, radius 12 gives 24, but a
        // 20-pixel-high box uses 20; below 2 a plain rectangle is used.
        var diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
        if (diameter < 2) { path.AddRectangle(bounds); return path; }
        var corner = new Rectangle(bounds.X, bounds.Y, diameter, diameter);
        // The arcs run clockwise from the top-left corner, each sweeping 90 degrees, and
        // CloseFigure joins them with straight edges.
        path.AddArc(corner, 180, 90);
        corner.X = bounds.Right - diameter;
        path.AddArc(corner, 270, 90);
        corner.Y = bounds.Bottom - diameter;
        path.AddArc(corner, 0, 90);
        corner.X = bounds.X;
        path.AddArc(corner, 90, 90);
        path.CloseFigure();
        return path;
    }
}
