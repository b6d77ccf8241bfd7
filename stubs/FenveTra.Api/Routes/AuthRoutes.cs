// Stand-in for the FenveTra API (not the product's server): sign-in, sign-out and password change.
using FenveTra.Api.Infrastructure;
using FenveTra.Api.State;
using FenveTra.Contracts;

namespace FenveTra.Api.Routes;

public static class AuthRoutes
{
    private const string Category = "Authentification";

    public static void MapAuthRoutes(this RouteGroupBuilder api)
    {
        var auth = api.MapGroup("/auth");
        auth.MapPost("/login", Login).AllowAnonymous();
        auth.MapPost("/logout", Logout).WithMetadata(AllowedWithExpiredLicense.Instance);
        auth.MapPost("/password/change", ChangePassword);
    }

    private static IResult Login(LoginRequest request, ApiState state, HttpContext http)
    {
        var now = DateTimeOffset.UtcNow;
        var email = request.Email?.Trim() ?? "";

        lock (state.Sync)
        {
            if (state.LoginThrottle.RetryAfter(email, now) is { } wait)
            {
                state.AddAudit(Category, "Connexion bloquée", state.FindAccountByEmail(email), email, email,
                    $"Trop d’échecs : {LoginThrottle.MaxFailures} en {LoginThrottle.Window.TotalMinutes:0} min", http);
                http.Response.Headers.RetryAfter = Math.Max(1, (int)Math.Ceiling(wait.TotalSeconds)).ToString();
                return ApiErrors.Error(StatusCodes.Status429TooManyRequests,
                    "Trop de tentatives de connexion pour ce compte.", "too_many_attempts");
            }
        }

        // The hash is checked outside the lock; an unknown e-mail costs the same work.
        var account = state.FindAccountByEmail(email);
        PasswordHash stored;
        lock (state.Sync) stored = account?.Password ?? PasswordHasher.Unknown;
        if (!PasswordHasher.Verify(request.Password, stored) || account is null)
        {
            lock (state.Sync)
            {
                if (email.Length > 0) state.LoginThrottle.RecordFailure(email, now);
                state.AddAudit(Category, "Connexion refusée", account, email, email,
                    account is null ? "Compte inconnu" : "Mot de passe incorrect", http);
            }
            return ApiErrors.Error(StatusCodes.Status401Unauthorized,
                "Adresse e-mail ou mot de passe incorrect.", "invalid_credentials");
        }

        lock (state.Sync)
        {
            state.LoginThrottle.Clear(email);
            if (account.IsSuspended)
            {
                state.AddAudit(Category, "Connexion refusée", account, null, account.Email, "Compte suspendu", http);
                return ApiErrors.Forbidden(
                    "Ce compte est suspendu. Contactez l’administrateur de votre organisation.", "account_suspended");
            }
            if (account.Role != UserRole.SuperAdmin && state.License.IsExpired(now))
            {
                state.AddAudit(Category, "Connexion refusée", account, null, account.Email, "Licence expirée", http);
                return ApiErrors.LicenseExpired();
            }

            var device = state.RecordDeviceSignIn(account, request.DeviceId, request.DeviceName, now);
            var token = state.OpenSession(account, device.Id, now);
            state.AddAudit(Category, "Connexion", account, null, account.Email, $"Appareil « {device.Name} »", http);
            return Results.Json(new LoginResponse(token, account.ToDto(state), device.Id));
        }
    }

    private static IResult Logout(Caller caller, ApiState state, HttpContext http)
    {
        lock (state.Sync)
        {
            state.RevokeSession(caller.Session, DateTimeOffset.UtcNow);
            var device = state.Devices.FirstOrDefault(d => d.AccountId == caller.Account.Id && d.Id == caller.Session.DeviceId);
            state.AddAudit(Category, "Déconnexion", caller.Account, null, caller.Account.Email,
                $"Session révoquée (appareil « {device?.Name ?? "inconnu"} »)", http);
        }
        return Results.Json(new { revoked = true });
    }

    private static IResult ChangePassword(ChangePasswordRequest request, Caller caller, ApiState state, HttpContext http)
    {
        var account = caller.Account;
        PasswordHash current;
        lock (state.Sync) current = account.Password;

        var newPassword = request.NewPassword ?? "";
        (string Message, string Code)? problem =
            !PasswordHasher.Verify(request.CurrentPassword, current) ? ("Le mot de passe actuel est incorrect.", "invalid_current_password")
            : newPassword != request.ConfirmPassword ? ("La confirmation ne correspond pas au nouveau mot de passe.", "password_mismatch")
            : newPassword.Length < PasswordHasher.MinimumLength ? ($"Le nouveau mot de passe doit contenir au moins {PasswordHasher.MinimumLength} caractères.", "password_too_short")
            : newPassword == request.CurrentPassword ? ("Le nouveau mot de passe doit être différent de l’actuel.", "password_unchanged")
            : null;
        if (problem is { } refused)
        {
            state.AddAudit(Category, "Changement de mot de passe refusé", account, null, account.Email, refused.Message, http);
            return ApiErrors.BadRequest(refused.Message, refused.Code);
        }

        var hash = PasswordHasher.Hash(newPassword);
        var now = DateTimeOffset.UtcNow;
        lock (state.Sync)
        {
            account.Password = hash;
            account.MustChangePassword = false;
            var revoked = state.RevokeSessions(account.Id, now);
            var token = state.OpenSession(account, caller.Session.DeviceId, now);
            state.AddAudit(Category, "Mot de passe modifié", account, null, account.Email,
                $"{revoked} session(s) précédente(s) révoquée(s)", http);
            return Results.Json(new LoginResponse(token, account.ToDto(state), caller.Session.DeviceId));
        }
    }
}
