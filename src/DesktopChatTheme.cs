/*
 * Defines the chat colours and computes the WCAG contrast ratio between two colours from their
 * relative luminances.
 */
namespace FenveTra.Desktop;

public static class DesktopChatTheme
{
    public static readonly Color Accent = Color.FromArgb(194, 80, 37);
    public static readonly Color UserBubble = Color.FromArgb(255, 240, 231);
    public static readonly Color Text = Color.FromArgb(28, 39, 52);

    // Native WinForms colours are sRGB values, hence the sRGB linearisation used by WCAG.
    public static double ContrastRatio(Color first, Color second)
    {
        var firstLuminance = RelativeLuminance(first);
        var secondLuminance = RelativeLuminance(second);
        var brighter = Math.Max(firstLuminance, secondLuminance);
        var darker = Math.Min(firstLuminance, secondLuminance);
        // The 0.05 offsets keep the ratio finite and between 1 and 21. Example: black on white
        // gives (1 + 0.05) / (0 + 0.05) = 21.
        return (brighter + 0.05) / (darker + 0.05);
    }

    private static double RelativeLuminance(Color color)
    {
        static double Linearize(byte channel)
        {
            var value = channel / 255d;
            // Values at or below 0.04045 scale linearly, and brighter values follow the 2.4 power
            // curve.
            return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }

        // Green weighs most and blue least in perceived brightness.
        return 0.2126 * Linearize(color.R) + 0.7152 * Linearize(color.G) + 0.0722 * Linearize(color.B);
    }
}
