namespace FenveTra.Desktop;

/// <summary>
/// One page fetch: the value when the endpoint answered, or not available (timed out, or not
/// requested because the user lacks the permission), so the page shows "—" instead of a figure.
/// </summary>
public sealed record PageEndpointResult<T>(T? Value, bool Available)
{
    public static PageEndpointResult<T> Success(T? value) => new(value, true);

    public static PageEndpointResult<T> TimedOut() => new(default, false);
}
