using FenveTra.Contracts;

namespace FenveTra.Desktop;

public sealed record DesktopNavigationItem(string Label, string Key, string Glyph, string Description);

/// <summary>
/// Verrou ne conservant qu'une seule requête de section vivante : les réponses plus anciennes sont ignorées.
/// </summary>
public sealed class DesktopNavigationLoadGate
{
    /// <summary>
    /// Only changes through Interlocked.Increment, so two loads started at once never get the same
    /// number.
    /// </summary>
    private int _generation;

    /// <summary>
    /// Each new load takes a fresh number, and every older number stops being current.
    /// </summary>
    public int Begin() => Interlocked.Increment(ref _generation);

    public int Current => Volatile.Read(ref _generation);

    /// <summary>
    /// A response is applied only when its number matches the latest Begin; a result that finishes
    /// late after a newer Begin is dropped.
    /// </summary>
    public bool IsCurrent(int generation) => generation == Current;
}

/// <summary>
/// The sidebar: headings (empty Key) and the pages the role may open, each with its glyph and the
/// description of its loading profile.
/// </summary>
public static class DesktopNavigation
{
    public static IReadOnlyList<DesktopNavigationItem> ForRole(UserRole? role, bool canManageAutomations)
    {
        var administrator = role is UserRole.Admin or UserRole.SuperAdmin;
        var items = new List<DesktopNavigationItem>
        {
            Heading("ESPACE DE TRAVAIL"),
            Page("Tableau de bord", "⌂"),
            Page("Notifications", "✉"),
            Page("Facturation", "€"),
            Heading("ASSISTANTS IA"),
            Page("Chat IA", "❝"),
            Page("Mes Agents", "☺"),
            Page("Équipes d’agents", "⚇"),
            Page("Base de connaissances", "❖"),
            Page("Documents", "▤"),
            Page("Toolsets & Skills", "⚒"),
            Heading("PILOTAGE"),
            Page("Projets", "▦"),
            Page("Kanban", "▥"),
        };
        if (canManageAutomations) items.Add(Page("Automatisations", "↻"));
        items.Add(Page("Approbations", "✔"));
        items.Add(Heading("COMPTE"));
        items.Add(Page("Paramètres", "⚙"));
        if (administrator)
        {
            items.Add(Heading("ADMINISTRATION"));
            items.Add(Page("Utilisateurs", "☻"));
            items.Add(Page("Paiements à valider", "⚖"));
            items.Add(Page("Journal d’audit", "☰"));
            if (role == UserRole.SuperAdmin) items.Add(Page("Licence", "✪"));
        }
        return items;
    }

    /// <summary>The subtitle under the page title: the page's loading description.</summary>
    public static string DescriptionFor(string key) => DesktopLoadingExperience.ForPage(key).Description;

    /// <summary>
    /// The width a page's content gets in the host: its client width less the padding and a
    /// vertical scroll bar, never below minimumWidth (760 by default, as the page stacks).
    /// </summary>
    public static int ComputePageContentWidth(int hostWidth, int horizontalPadding, int scrollBarWidth, int minimumWidth = 760)
        => Math.Max(minimumWidth, hostWidth - horizontalPadding - scrollBarWidth);

    private static DesktopNavigationItem Heading(string label) => new(label, "", "", "");

    private static DesktopNavigationItem Page(string key, string glyph) => new(key, key, glyph, DescriptionFor(key));
}
