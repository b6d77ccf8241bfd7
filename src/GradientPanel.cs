/*
 * Paints the panel's background itself: a dark-to-lighter green gradient tilted 28 degrees, then a
 * faint translucent circle near the bottom-right corner.
 */
using System.Drawing.Drawing2D;

namespace FenveTra.Desktop;

internal sealed class GradientPanel : Panel
{
    public GradientPanel()
    {
        DoubleBuffered = true;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        using var brush = new LinearGradientBrush(
            ClientRectangle,
            Color.FromArgb(12, 48, 40),
            Color.FromArgb(22, 105, 75),
            28f);
        e.Graphics.FillRectangle(brush, ClientRectangle);
        using var orb = new SolidBrush(Color.FromArgb(24, 145, 218, 167));
        // The 330-pixel circle starts 190 pixels left of the right edge and 300 above the bottom,
        // so 140 and 30 pixels fall outside and are clipped.
        e.Graphics.FillEllipse(orb, ClientSize.Width - 190, ClientSize.Height - 300, 330, 330);
    }
}
