namespace FenveTra.Desktop;

/// <summary>
/// Sidebar button: the page glyph is drawn in the left padding (DashboardForm gives it 43 px), the
/// label after it, both in the button's current ForeColor so the selection colours apply to both.
/// </summary>
public sealed class NavigationButton : Button
{
    private readonly string _glyph;
    private Font? _glyphFont;

    public NavigationButton(string label, string glyph)
    {
        _glyph = glyph;
        Text = label;
        AccessibleName = label;
        // Labels such as "Toolsets & Skills" are shown as written, not as a keyboard mnemonic.
        UseMnemonic = false;
    }

    protected override void OnPaint(PaintEventArgs pevent)
    {
        base.OnPaint(pevent);
        if (string.IsNullOrEmpty(_glyph)) return;
        _glyphFont ??= new Font("Segoe UI Symbol", Font.SizeInPoints + 1.5F, FontStyle.Regular, GraphicsUnit.Point);
        // The glyph is centred in the padding, leaving 10 px before it and 4 px before the label.
        var area = new Rectangle(10, 0, Math.Max(0, Padding.Left - 14), Height);
        TextRenderer.DrawText(pevent.Graphics, _glyph, _glyphFont, area, Enabled ? ForeColor : SystemColors.GrayText,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    }

    protected override void OnFontChanged(EventArgs e)
    {
        _glyphFont?.Dispose();
        _glyphFont = null;
        base.OnFontChanged(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _glyphFont?.Dispose();
            _glyphFont = null;
        }
        base.Dispose(disposing);
    }
}
