// Stand-in for the FenveTra API (not the product's server): one check of the bearer token for every
// `api/…` route. A route opts out with `.AllowAnonymous()`. Handlers get the signed-in account by
// declaring a `Caller` parameter. While the licence has expired, only a SuperAdmin gets through (or a
// route marked AllowedWithExpiredLicense); while an account's billing is unpaid or past its grace
// period, it reaches only its billing routes and the auth routes (402 `billing_expired` elsewhere).
using FenveTra.Api.State;
using FenveTra.Contracts;
using Microsoft.AspNetCore.Authorization;

namespace FenveTra.Api.Infrastructure;

/// <summary>The account and session behind the request's bearer token.</summary>
public sealed record Caller(Account Account, Session Session)
{
    public static ValueTask<Caller?> BindAsync(HttpContext context) =>
        ValueTask.FromResult(context.Items[typeof(Caller)] as Caller);
}

/// <summary>Marks the routes that a signed-in account may still call when the licence has expired.</summary>
public sealed class AllowedWithExpiredLicense
{
    public static readonly AllowedWithExpiredLicense Instance = new();
}

public static class BearerAuthentication
{
    public static void UseBearerSessions(this WebApplication app) => app.Use(async (context, next) =>
    {
        var endpoint = context.GetEndpoint();
        if (!context.Request.Path.StartsWithSegments("/api") || endpoint?.Metadata.GetMetadata<IAllowAnonymous>() is not null)
        {
            await next(context);
            return;
        }

        var state = context.RequestServices.GetRequiredService<ApiState>();
        var header = context.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header["Bearer ".Length..].Trim() : null;
        Caller? caller = null;
        var licenseExpired = false;
        var billingBlocked = false;
        lock (state.Sync)
        {
            var session = state.FindActiveSession(token);
            var account = session is null ? null : state.FindAccount(session.AccountId);
            if (session is not null && account is { IsSuspended: false }) caller = new Caller(account, session);
            licenseExpired = state.License.IsExpired(DateTimeOffset.UtcNow);
            billingBlocked = caller is not null && caller.Account.BlocksWork(DateTimeOffset.UtcNow);
        }

        IResult? refusal = null;
        if (caller is null)
        {
            context.Response.Headers.WWWAuthenticate = "Bearer";
            refusal = ApiErrors.Unauthorized();
        }
        else if (licenseExpired
                 && caller.Account.Role != UserRole.SuperAdmin
                 && endpoint?.Metadata.GetMetadata<AllowedWithExpiredLicense>() is null)
        {
            refusal = ApiErrors.LicenseExpired();
        }
        else if (billingBlocked && !ReachableWithUnpaidBilling(context.Request.Path))
        {
            refusal = ApiErrors.Error(StatusCodes.Status402PaymentRequired, BillingRules.ExpiredMessage, "billing_expired");
        }

        if (refusal is not null)
        {
            await refusal.ExecuteAsync(context);
            return;
        }

        context.Items[typeof(Caller)] = caller;
        await next(context);
    });

    /// <summary>
    /// The routes an account whose billing is unpaid or expired may still call, so that it can pay:
    /// its own billing routes (`api/billing…`), sign-in, sign-out and password change (`api/auth/…`).
    /// </summary>
    private static bool ReachableWithUnpaidBilling(PathString path) =>
        path.StartsWithSegments("/api/billing") || path.StartsWithSegments("/api/auth");
}
