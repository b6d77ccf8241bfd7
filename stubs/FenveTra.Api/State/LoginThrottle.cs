// Stand-in for the FenveTra API (not the product's server): sign-in failures per e-mail.
namespace FenveTra.Api.State;

/// <summary>
/// After <see cref="MaxFailures"/> failed sign-ins for one e-mail within <see cref="Window"/>,
/// further attempts are refused until the oldest of those failures leaves the window.
/// Callers hold <see cref="ApiState.Sync"/>.
/// </summary>
public sealed class LoginThrottle
{
    public const int MaxFailures = 5;
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(15);

    private readonly Dictionary<string, List<DateTimeOffset>> _failures = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>How long the e-mail is still blocked, or null when an attempt is allowed.</summary>
    public TimeSpan? RetryAfter(string email, DateTimeOffset now)
    {
        if (!_failures.TryGetValue(email, out var times)) return null;
        times.RemoveAll(t => now - t >= Window);
        if (times.Count < MaxFailures) return null;
        return times[times.Count - MaxFailures] + Window - now;
    }

    public void RecordFailure(string email, DateTimeOffset now)
    {
        if (!_failures.TryGetValue(email, out var times)) _failures[email] = times = [];
        times.Add(now);
    }

    public void Clear(string email) => _failures.Remove(email);
}
