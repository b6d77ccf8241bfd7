// Stand-in for the FenveTra API (not the product's server): the organisation's licence, read and
// changed by the SuperAdmin only. A quota cannot go below what is already in use; a future expiry
// lets the other roles sign in again (the check is in AuthRoutes and BearerAuthentication).
using FenveTra.Api.Infrastructure;
using FenveTra.Api.State;
using FenveTra.Contracts;

namespace FenveTra.Api.Routes;

public static class LicenseRoutes
{
    private const string Category = "Licence";

    public static void MapLicenseRoutes(this RouteGroupBuilder api)
    {
        api.MapGet("/admin/license", Get);
        api.MapPut("/admin/license", Update);
    }

    private static IResult? RequireSuperAdmin(Caller caller) =>
        caller.Account.Role == UserRole.SuperAdmin ? null
            : ApiErrors.Forbidden("La gestion de licence est réservée au SuperAdmin.", "superadmin_required");

    private static LicenseStatusDto Status(ApiState state)
    {
        lock (state.Sync)
            return new LicenseStatusDto
            {
                License = new LicenseDto
                {
                    Plan = state.License.Plan,
                    MaxUsers = state.License.MaxUsers,
                    MaxDevices = state.License.MaxDevices,
                    ExpiresAt = state.License.ExpiresAt,
                },
                IsExpired = state.License.IsExpired(DateTimeOffset.UtcNow),
                UsersInUse = state.UsersInUse(),
                ActiveDevices = state.Devices.Count(d => d.IsActive),
                PeakDevicesPerUser = state.PeakDevicesPerUser(),
            };
    }

    private static IResult Get(Caller caller, ApiState state) => RequireSuperAdmin(caller) ?? Results.Json(Status(state));

    private static IResult Update(UpdateLicenseRequest request, Caller caller, ApiState state, HttpContext http)
    {
        if (RequireSuperAdmin(caller) is { } refused) return refused;
        var plan = request.Plan?.Trim() ?? "";
        var note = string.IsNullOrWhiteSpace(request.Note) ? null : request.Note.Trim();
        lock (state.Sync)
        {
            var usersInUse = state.UsersInUse();
            var peakDevices = state.PeakDevicesPerUser();
            (string Message, string Code)? problem =
                plan.Length is 0 or > 40 ? ("Le nom du plan est obligatoire (40 caractères au plus).", "invalid_plan")
                : request.MaxUsers < 1 || request.MaxDevices < 1 ? ("Les quotas doivent valoir au moins 1.", "invalid_quota")
                : request.MaxUsers < usersInUse ? ($"{usersInUse} comptes sont déjà enregistrés : le maximum de comptes ne peut pas descendre en dessous.", "quota_below_usage")
                : request.MaxDevices < peakDevices ? ($"Un compte utilise déjà {peakDevices} appareils actifs : le maximum par compte ne peut pas descendre en dessous.", "quota_below_usage")
                : request.ExpiresAt <= DateTimeOffset.UtcNow ? ("La date d’expiration doit être future.", "expiry_not_future")
                : note?.Length > 500 ? ("La note dépasse 500 caractères.", "invalid_note")
                : null;
            if (problem is { } invalid)
            {
                state.AddAudit(Category, "Modification de licence refusée", caller.Account, null, state.Organization.Name, invalid.Message, http);
                return invalid.Code == "quota_below_usage"
                    ? ApiErrors.Error(StatusCodes.Status409Conflict, invalid.Message, invalid.Code)
                    : ApiErrors.BadRequest(invalid.Message, invalid.Code);
            }

            var license = state.License;
            var detail = $"Plan {license.Plan} → {plan} · comptes {license.MaxUsers} → {request.MaxUsers} · appareils/compte {license.MaxDevices} → {request.MaxDevices} · expiration {license.ExpiresAt:yyyy-MM-dd} → {request.ExpiresAt:yyyy-MM-dd}"
                         + (note is null ? "" : $" · note : {note}");
            license.Plan = plan;
            license.MaxUsers = request.MaxUsers;
            license.MaxDevices = request.MaxDevices;
            license.ExpiresAt = request.ExpiresAt;
            state.AddAudit(Category, "Licence modifiée", caller.Account, null, state.Organization.Name, detail, http);
        }
        return Results.Json(Status(state));
    }
}
