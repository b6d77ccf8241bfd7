/*
 * Computes login and dashboard sizes from available pixel widths, with breakpoints and minimum
 * window sizes as constants.
 */
namespace FenveTra.Desktop;

/// <summary>Pure responsive calculations used before WinForms applies coordinates.</summary>
public static class DesktopLayoutMetrics
{
    public const int LoginBrandBreakpoint = 1000;
    public const int MinimumLoginWidth = 800;
    public const int MinimumLoginHeight = 660;
    public const int MinimumDashboardWidth = 900;
    public const int MinimumDashboardHeight = 600;

    public static bool LoginShowsBrandPanel(int availableWidth) => availableWidth >= LoginBrandBreakpoint;

    /// <summary>
    /// Leaves a 48-pixel margin, clamped to 320–470. Example: 1000 gives 470, and 300 gives 320.
    /// </summary>
    public static int LoginCardWidth(int availableWidth) => Math.Clamp(Math.Max(1, availableWidth) - 48, 320, 470);

    public static int GridColumnCount(int availableWidth, int minimumCardWidth, int maximumColumns, int gap = 14)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(minimumCardWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumColumns);
        ArgumentOutOfRangeException.ThrowIfNegative(gap);
        // n cards need n * minimum + (n - 1) * gap, hence adding one gap before dividing. Example:
        // 700, 200, gap 14 gives 714 / 214 = 3 columns.
        return Math.Clamp((Math.Max(1, availableWidth) + gap) / (minimumCardWidth + gap), 1, maximumColumns);
    }

    public static int GridCardWidth(int availableWidth, int columns, int gap = 14)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(columns);
        ArgumentOutOfRangeException.ThrowIfNegative(gap);
        // The width left after the gaps is split evenly, never below 1.
        return Math.Max(1, (Math.Max(1, availableWidth) - (gap * (columns - 1))) / columns);
    }

    public static int ChatBubbleWidth(int availableWidth, bool fromUser)
    {
        var available = Math.Max(1, availableWidth);
        var minimum = Math.Min(available, fromUser ? 180 : 260);
        var maximum = Math.Min(available, fromUser ? 560 : 920);
        // User bubbles take 52% and others 78%, clamped to 180–560 or 260–920 but never wider than
        // the space. Example: 1000 for a user gives 520.
        return Math.Clamp((int)(available * (fromUser ? 0.52 : 0.78)), minimum, maximum);
    }

    public static bool ShowConversationSidebar(int availableWidth) => availableWidth >= 1120;
}
