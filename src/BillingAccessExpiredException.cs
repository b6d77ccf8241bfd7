/*
 * Derives from UnauthorizedAccessException, so catch blocks for that base type also catch this
 * exception.
 */
namespace FenveTra.Desktop;

public sealed class BillingAccessExpiredException : UnauthorizedAccessException
{
    public BillingAccessExpiredException(string message) : base(message)
    {
    }
}
