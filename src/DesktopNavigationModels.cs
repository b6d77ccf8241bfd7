using System.Threading;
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
