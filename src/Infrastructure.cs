namespace FenveTra.Desktop.Infrastructure;

/// <summary>
/// Colours of the audit journal's controls. They are the light palette's own values, so the
/// dashboard's theme switch recolours them like every other control of the page.
/// </summary>
internal static class Theme
{
    /// <summary>Secondary text: counters and hints.</summary>
    public static Color Inactive { get; } = Color.FromArgb(0x5C, 0x69, 0x63);

    /// <summary>Card and grid background.</summary>
    public static Color Surface { get; } = Color.White;
}

/// <summary>An entry of the audit journal's author filter; the combo box shows its label.</summary>
internal sealed record AuditActorOption(Guid UserId, string Label)
{
    public override string ToString() => Label;
}

/// <summary>
/// One line of the audit grid. The grid builds its columns from these property names, and the page
/// looks the columns up by them to set their headers.
/// </summary>
internal sealed record AuditGridRow(string Timestamp, string Category, string Action, string Actor, string CorrelationId, string Detail);
