/*
 * Sealed exception type whose only constructor passes a caller-supplied message to Exception.
 */
namespace FenveTra.Desktop;

public sealed class ApiRateLimitException : Exception
{
    public ApiRateLimitException(string message) : base(message)
    {
    }
}
