// Stand-in for the FenveTra API (not the product's server): the administrators' user management —
// the user list with activity figures, account creation and edits, rights and limits, models,
// temporary passwords, invitations, suspension, trusted devices and agents created for a user.
// Who may act on whom is ApiState.CanManage; every change is written to the audit journal.
using System.Text.Json;
using System.Text.RegularExpressions;
using FenveTra.Api.Infrastructure;
using FenveTra.Api.State;
using FenveTra.Contracts;

namespace FenveTra.Api.Routes;

public static partial class UserAdminRoutes
{
    private const string Category = "Utilisateurs";
    private const int MaxAgentLimit = MemberSeatPolicy.UnlimitedSeatLimit;

    public static void MapUserAdminRoutes(this RouteGroupBuilder api)
    {
        var admin = api.MapGroup("/admin");
        admin.MapGet("/users", ListUsers);
        admin.MapPost("/users", SaveUser);
        admin.MapPut("/users/{id:guid}/access", ConfigureAccess);
        admin.MapGet("/model-catalog", ModelCatalog);
        admin.MapPut("/users/{id:guid}/models", ConfigureModels);
        admin.MapPost("/users/{id:guid}/password/reset", ResetPassword);
        admin.MapPost("/users/{id:guid}/invitation", SendInvitation);
        admin.MapPatch("/users/{id:guid}/suspension", SetSuspension);
        admin.MapGet("/users/{id:guid}/devices", ListDevices);
        admin.MapDelete("/users/{id:guid}/devices/{deviceId:guid}", RevokeDevice);
        admin.MapPost("/users/{id:guid}/agents", CreateAgentForUser);
    }

    // ---- shared checks -------------------------------------------------------------------------

    internal static IResult? RequireAdministrator(Caller caller) =>
        ApiState.IsAdministrator(caller.Account) ? null
            : ApiErrors.Forbidden("Cette action est réservée aux administrateurs.", "admin_required");

    /// <summary>The target account when the caller may manage it, else the refusal.</summary>
    internal static IResult? FindManaged(ApiState state, Caller caller, Guid id, out Account target)
    {
        target = null!;
        if (RequireAdministrator(caller) is { } refused) return refused;
        var found = state.FindAccount(id);
        if (found is null) return ApiErrors.NotFound("Compte introuvable.");
        if (!ApiState.CanManage(caller.Account, found))
            return ApiErrors.Forbidden(found.Id == caller.Account.Id
                ? "Votre propre compte ne peut pas être modifié depuis l’administration."
                : "Seul le SuperAdmin peut agir sur un compte administrateur ; aucun compte SuperAdmin n’est modifiable ici.",
                "not_allowed_on_account");
        target = found;
        return null;
    }

    private static IResult Conflict(string message, string code) => ApiErrors.Error(StatusCodes.Status409Conflict, message, code);

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial Regex EmailPattern();

    [GeneratedRegex(@"^\+?[0-9]{10,15}$")]
    private static partial Regex PhonePattern();

    /// <summary>Null for a blank number; false when the number is not 10–15 digits (an optional leading +).</summary>
    internal static bool TryNormalizePhone(string? raw, out string? phone)
    {
        phone = string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
        return phone is null || PhonePattern().IsMatch(phone);
    }

    private static string Name(Account account) => $"{account.FirstName} {account.LastName}".Trim();

    // ---- list ----------------------------------------------------------------------------------

    private static IResult ListUsers(Caller caller, ApiState state)
    {
        if (RequireAdministrator(caller) is { } refused) return refused;
        lock (state.Sync)
            return Results.Json(state.Accounts.Select(account => Stats(state, account)).ToList());
    }

    /// <summary>
    /// The figures the state holds: agents and teams created, Kanban tasks assigned, chat runs with
    /// their token counts (all metered: the stand-in counts tokens from the text; a stopped reply is
    /// still a run, not a failure), and the last activity (latest of its audit entries, sign-ins and
    /// runs). Callers hold state.Sync.
    /// </summary>
    private static AdminUserStatsDto Stats(ApiState state, Account account)
    {
        var now = DateTimeOffset.UtcNow;
        var tasks = state.KanbanTasks.Where(t => t.AssigneeId == account.Id).ToList();
        var runs = state.ChatRunsOf(account.Id);
        var recent = runs.Where(r => r.At >= now.AddDays(-30)).ToList();
        var lastActivity = new[]
        {
            state.Audit.Where(e => e.ActorId == account.Id).Select(e => (DateTimeOffset?)e.Timestamp).Max(),
            state.Devices.Where(d => d.AccountId == account.Id).Select(d => (DateTimeOffset?)d.LastLoginAt).Max(),
            runs.Select(r => (DateTimeOffset?)r.At).Max(),
        }.Max();
        return new AdminUserStatsDto
        {
            User = account.ToDto(state),
            AgentsCreated = state.CountAgentsCreatedBy(account.Id),
            GroupsCreated = state.CountGroupsCreatedBy(account.Id),
            TasksAssigned = tasks.Count,
            TasksInProgress = tasks.Count(t => t.Status == "in_progress"),
            TasksCompleted = tasks.Count(t => t.Status == "done"),
            Runs = runs.Count,
            MeteredRuns = runs.Count,
            InputTokens = runs.Count == 0 ? null : runs.Sum(r => r.InputTokens),
            OutputTokens = runs.Count == 0 ? null : runs.Sum(r => r.OutputTokens),
            TotalTokens = runs.Count == 0 ? null : runs.Sum(r => r.TotalTokens),
            LastActivity = lastActivity,
            Last30Days = new UsageWindowDto
            {
                TotalTokens = recent.Count == 0 ? null : recent.Sum(r => r.TotalTokens),
                Runs = recent.Count,
                MeteredRuns = recent.Count,
            },
            UsageByModel = runs.GroupBy(r => r.ModelId).OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => new ModelUsageDto
            {
                ModelId = g.Key,
                InputTokens = g.Sum(r => r.InputTokens),
                OutputTokens = g.Sum(r => r.OutputTokens),
                TotalTokens = g.Sum(r => r.TotalTokens),
                Runs = g.Count(),
                MeteredRuns = g.Count(),
            }).ToList(),
        };
    }

    // ---- create / update -----------------------------------------------------------------------

    /// <summary>
    /// One route, two bodies: a CreateUserRequest (it has a password) creates an account; a
    /// CreateOrUpdateUserRequest (no password) updates the role, agent limit and assigned agents
    /// of the account with that e-mail.
    /// </summary>
    private static IResult SaveUser(JsonElement body, Caller caller, ApiState state, HttpContext http)
    {
        if (RequireAdministrator(caller) is { } refused) return refused;
        if (body.ValueKind != JsonValueKind.Object) return ApiErrors.BadRequest("Le corps de la requête doit être un objet JSON.");
        try
        {
            return body.TryGetProperty("password", out _)
                ? CreateUser(body.Deserialize<CreateUserRequest>(JsonSerializerOptions.Web)!, caller, state, http)
                : UpdateUser(body.Deserialize<CreateOrUpdateUserRequest>(JsonSerializerOptions.Web)!, caller, state, http);
        }
        catch (JsonException exception)
        {
            return ApiErrors.BadRequest("Requête invalide : " + exception.Message);
        }
    }

    private static IResult? CheckRoleGrant(Caller caller, UserRole role) =>
        role is not (UserRole.User or UserRole.Admin)
            ? ApiErrors.BadRequest("Rôle non proposé : choisissez Utilisateur ou Administrateur.", "invalid_role")
            : role == UserRole.Admin && caller.Account.Role != UserRole.SuperAdmin
                ? ApiErrors.Forbidden("Seul le SuperAdmin peut attribuer le rôle Administrateur.", "role_not_allowed")
                : null;

    private static IResult? CheckAgents(ApiState state, IReadOnlyList<string>? ids, int maxAgents, out List<string> agentIds)
    {
        agentIds = (ids ?? []).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList();
        if (maxAgents is < 0 or > MaxAgentLimit)
            return ApiErrors.BadRequest($"La limite de profils agents doit être comprise entre 0 et {MaxAgentLimit}.", "invalid_max_agents");
        lock (state.Sync)
        {
            var unknown = agentIds.Where(id => !state.Agents.Any(a => a.Id == id)).ToList();
            return unknown.Count > 0 ? ApiErrors.BadRequest($"Agent(s) inconnu(s) : {string.Join(", ", unknown)}.", "unknown_agent") : null;
        }
    }

    private static IResult CreateUser(CreateUserRequest request, Caller caller, ApiState state, HttpContext http)
    {
        var firstName = request.FirstName?.Trim() ?? "";
        var lastName = request.LastName?.Trim() ?? "";
        var email = request.Email?.Trim() ?? "";
        var password = request.Password ?? "";
        (string Message, string Code)? problem =
            firstName.Length is 0 or > 80 || lastName.Length is 0 or > 80 ? ("Le prénom et le nom sont obligatoires (80 caractères au plus).", "invalid_name")
            : email.Length > 254 || !EmailPattern().IsMatch(email) ? ("L’adresse e-mail n’est pas valide.", "invalid_email")
            : password.Length < PasswordHasher.MinimumLength ? ($"Le mot de passe initial doit contenir au moins {PasswordHasher.MinimumLength} caractères.", "password_too_short")
            : password.Length > 128 ? ("Le mot de passe initial dépasse 128 caractères.", "password_too_long")
            : null;
        if (problem is { } invalid)
        {
            state.AddAudit(Category, "Création de compte refusée", caller.Account, null, email, invalid.Message, http);
            return ApiErrors.BadRequest(invalid.Message, invalid.Code);
        }
        if (CheckRoleGrant(caller, request.Role) is { } roleRefused) return roleRefused;
        if (!TryNormalizePhone(request.PhoneNumber, out var phone))
            return ApiErrors.BadRequest("Le numéro de téléphone doit contenir 10 à 15 chiffres.", "invalid_phone");
        if (CheckAgents(state, request.AssignedAgentIds, request.MaxAgents, out var agentIds) is { } agentsRefused) return agentsRefused;

        var hash = PasswordHasher.Hash(password);
        lock (state.Sync)
        {
            if (state.FindAccountByEmail(email) is not null)
            {
                state.AddAudit(Category, "Création de compte refusée", caller.Account, null, email, "Adresse e-mail déjà utilisée", http);
                return Conflict("Un compte utilise déjà cette adresse e-mail.", "email_taken");
            }
            if (state.UsersInUse() >= state.License.MaxUsers)
            {
                state.AddAudit(Category, "Création de compte refusée", caller.Account, null, email,
                    $"Quota de la licence atteint ({state.License.MaxUsers} comptes)", http);
                return Conflict($"La licence autorise {state.License.MaxUsers} comptes, tous utilisés. Le SuperAdmin peut relever ce quota.", "license_user_quota");
            }
            var account = new Account
            {
                Id = Guid.NewGuid(),
                Email = email,
                FirstName = firstName,
                LastName = lastName,
                Role = request.Role,
                Password = hash,
                // The administrator chose the initial password: the user replaces it at first sign-in.
                MustChangePassword = true,
                PhoneNumber = phone,
                MaxAgents = request.MaxAgents,
                AssignedAgentIds = agentIds,
                CanManageAutomations = request.Role == UserRole.Admin,
                CreatedAt = DateTimeOffset.UtcNow,
            };
            state.Accounts.Add(account);
            state.AddAudit(Category, "Compte créé", caller.Account, null, account.Email,
                $"{Name(account)} · rôle {account.Role} · {account.MaxAgents} profil(s) agent(s) · agents assignés : {(agentIds.Count == 0 ? "aucun" : string.Join(", ", agentIds))}", http);
            return Results.Json(account.ToDto(state), statusCode: StatusCodes.Status201Created);
        }
    }

    private static IResult UpdateUser(CreateOrUpdateUserRequest request, Caller caller, ApiState state, HttpContext http)
    {
        var target = state.FindAccountByEmail(request.Email);
        if (target is null)
            return ApiErrors.NotFound("Aucun compte ne porte cette adresse e-mail ; créez-le avec un mot de passe initial.");
        if (FindManaged(state, caller, target.Id, out target) is { } refused) return refused;
        if (CheckRoleGrant(caller, request.Role) is { } roleRefused) return roleRefused;
        if (CheckAgents(state, request.AssignedAgentIds, request.MaxAgents, out var agentIds) is { } agentsRefused) return agentsRefused;

        // IsActive, display name and the usernames are not edited by this route (suspension has its
        // own route); PrivilegesValidUntilUtc is not kept by the stand-in.
        lock (state.Sync)
        {
            var created = state.CountAgentsCreatedBy(target.Id);
            if (request.MaxAgents < created)
                return Conflict($"Ce compte a déjà créé {created} profil(s) agent(s) : la limite ne peut pas descendre en dessous.", "max_agents_below_use");
            var roleChanged = target.Role != request.Role;
            if (roleChanged && target.Role == UserRole.Admin && !target.IsSuspended && state.OtherActiveAdmins(target.Id) == 0)
                return Conflict("C’est le dernier administrateur actif de l’organisation : nommez-en un autre avant de changer ce rôle.", "last_active_admin");

            var changes = new List<string>();
            if (roleChanged) changes.Add($"rôle {target.Role} → {request.Role}");
            if (target.MaxAgents != request.MaxAgents) changes.Add($"profils agents {target.MaxAgents} → {request.MaxAgents}");
            if (!target.AssignedAgentIds.OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(agentIds.OrderBy(x => x, StringComparer.Ordinal)))
                changes.Add($"agents assignés : {(agentIds.Count == 0 ? "aucun" : string.Join(", ", agentIds))}");
            target.Role = request.Role;
            target.MaxAgents = request.MaxAgents;
            target.AssignedAgentIds = agentIds;
            var revoked = roleChanged ? state.RevokeSessions(target.Id, DateTimeOffset.UtcNow) : 0;
            if (roleChanged) changes.Add($"{revoked} session(s) révoquée(s)");
            state.AddAudit(Category, "Compte modifié", caller.Account, null, target.Email,
                changes.Count == 0 ? "Aucun changement" : string.Join(" · ", changes), http);
            return Results.Json(target.ToDto(state));
        }
    }

    // ---- rights, models ------------------------------------------------------------------------

    private static IResult ConfigureAccess(Guid id, ConfigureUserAccessRequest request, Caller caller, ApiState state, HttpContext http)
    {
        if (FindManaged(state, caller, id, out var target) is { } refused) return refused;
        if (!TryNormalizePhone(request.PhoneNumber, out var phone))
            return ApiErrors.BadRequest("Le numéro de téléphone doit contenir 10 à 15 chiffres.", "invalid_phone");
        if (request.MonthlyTokenLimit is < 1 or > 10_000_000_000)
            return ApiErrors.BadRequest("Le plafond mensuel doit être compris entre 1 et 10 000 000 000 tokens, ou illimité.", "invalid_token_limit");
        lock (state.Sync)
        {
            if (caller.Account.Role != UserRole.SuperAdmin
                && (request.CanManageMcp != target.CanManageMcp || request.CanManagePlugins != target.CanManagePlugins))
                return ApiErrors.Forbidden("Seul le SuperAdmin peut modifier les droits MCP et plugins.", "superadmin_required");
            var changes = new List<string>();
            if (target.PhoneNumber != phone) changes.Add($"téléphone {phone ?? "retiré"}");
            if (target.MonthlyTokenLimit != request.MonthlyTokenLimit)
                changes.Add($"plafond {request.MonthlyTokenLimit?.ToString("N0") ?? "illimité"} tokens/mois");
            if (target.CanManageAutomations != request.CanManageAutomations) changes.Add($"Cron {(request.CanManageAutomations ? "autorisé" : "retiré")}");
            if (target.CanManageMcp != request.CanManageMcp) changes.Add($"MCP {(request.CanManageMcp ? "autorisé" : "retiré")}");
            if (target.CanManagePlugins != request.CanManagePlugins) changes.Add($"plugins {(request.CanManagePlugins ? "autorisés" : "retirés")}");
            target.PhoneNumber = phone;
            target.MonthlyTokenLimit = request.MonthlyTokenLimit;
            target.CanManageAutomations = request.CanManageAutomations;
            target.CanManageMcp = request.CanManageMcp;
            target.CanManagePlugins = request.CanManagePlugins;
            state.AddAudit(Category, "Droits et limites modifiés", caller.Account, null, target.Email,
                changes.Count == 0 ? "Aucun changement" : string.Join(" · ", changes), http);
            return Results.Json(target.ToDto(state));
        }
    }

    private static IResult ModelCatalog(Caller caller, ApiState state)
    {
        if (RequireAdministrator(caller) is { } refused) return refused;
        lock (state.Sync)
            return Results.Json(state.ModelCatalog.Select(m => new ModelCatalogEntryDto
            {
                Id = m.Id,
                ResolvedModel = m.ResolvedModel,
                IsDefault = m.IsDefault,
            }).ToList());
    }

    /// <summary>The rules of DesktopModelAssignmentPolicy: at most three, distinct, from the catalogue.</summary>
    private static IResult ConfigureModels(Guid id, ConfigureUserModelsRequest request, Caller caller, ApiState state, HttpContext http)
    {
        if (FindManaged(state, caller, id, out var target) is { } refused) return refused;
        var models = request.Models ?? [];
        if (models.Count > ApiState.MaxModelsPerAccount)
            return ApiErrors.BadRequest($"Un compte peut utiliser au maximum {ApiState.MaxModelsPerAccount} modèles.", "too_many_models");
        var chosen = new List<UserModelAssignmentDto>();
        lock (state.Sync)
        {
            foreach (var model in models)
            {
                var modelId = model?.ModelId?.Trim() ?? "";
                if (modelId.Length == 0) return ApiErrors.BadRequest("Chaque ligne doit nommer un modèle.", "invalid_model");
                var entry = state.ModelCatalog.FirstOrDefault(m => string.Equals(m.Id, modelId, StringComparison.OrdinalIgnoreCase));
                if (entry is null) return ApiErrors.BadRequest($"Le modèle « {modelId} » n’est pas au catalogue.", "unknown_model");
                if (!ApiState.ReasoningEfforts.Contains(model!.ReasoningEffort))
                    return ApiErrors.BadRequest($"Niveau de raisonnement inconnu : « {model.ReasoningEffort} ».", "invalid_reasoning_effort");
                if (chosen.Any(c => string.Equals(c.ModelId, entry.Id, StringComparison.OrdinalIgnoreCase)))
                    return ApiErrors.BadRequest("Chaque modèle doit être différent. Retire le doublon ou choisis un autre modèle.", "duplicate_model");
                chosen.Add(new UserModelAssignmentDto(entry.Id, model.ReasoningEffort));
            }
            target.AllowedModels = chosen;
            state.AddAudit(Category, "Modèles IA modifiés", caller.Account, null, target.Email,
                chosen.Count == 0 ? "Modèle par défaut" : string.Join(" · ", chosen.Select(c => $"{c.ModelId} ({c.ReasoningEffort ?? "fournisseur"})")), http);
            return Results.Json(target.ToDto(state));
        }
    }

    // ---- password, invitation, suspension ------------------------------------------------------

    private static IResult ResetPassword(Guid id, Caller caller, ApiState state, HttpContext http)
    {
        if (FindManaged(state, caller, id, out var target) is { } refused) return refused;
        var temporary = ApiState.NewTemporaryPassword();
        var hash = PasswordHasher.Hash(temporary);
        lock (state.Sync)
        {
            target.Password = hash;
            target.MustChangePassword = true;
            var revoked = state.RevokeSessions(target.Id, DateTimeOffset.UtcNow);
            state.LoginThrottle.Clear(target.Email);
            state.AddAudit(Category, "Mot de passe réinitialisé", caller.Account, null, target.Email,
                $"Mot de passe temporaire émis (changement obligatoire) · {revoked} session(s) révoquée(s)", http);
            state.Notify(target.Id, "Mot de passe réinitialisé",
                "Un administrateur a réinitialisé votre mot de passe. Connectez-vous avec le mot de passe temporaire qu’il vous a transmis : vous devrez en choisir un nouveau.");
        }
        return Results.Json(new AdminPasswordResetResponse(temporary));
    }

    private static IResult SendInvitation(Guid id, Caller caller, ApiState state, HttpContext http)
    {
        if (FindManaged(state, caller, id, out var target) is { } refused) return refused;
        lock (state.Sync)
        {
            if (!state.Organization.PasswordRecoveryEnabled)
                return Conflict("Les invitations sont désactivées : aucun service e-mail n’est configuré sur le serveur.", "invitations_disabled");
            if (target.IsSuspended)
                return Conflict("Ce compte est suspendu ; réactivez-le avant d’envoyer une invitation.", "account_suspended");
            var invitation = state.QueueInvitation(target, DateTimeOffset.UtcNow, out _);
            state.AddAudit(Category, "Invitation mise en file", caller.Account, null, target.Email,
                $"Lien à usage unique valable jusqu’au {invitation.ExpiresAt:yyyy-MM-dd HH:mm} UTC", http);
            return Results.Json(new PasswordRecoveryResponse(
                $"Invitation mise en file pour {target.Email}. Le lien à usage unique expire dans {ApiState.InvitationLifetime.TotalMinutes:0} minutes ; le journal d’audit en suit l’envoi."));
        }
    }

    private static IResult SetSuspension(Guid id, SetUserSuspensionRequest request, Caller caller, ApiState state, HttpContext http)
    {
        if (FindManaged(state, caller, id, out var target) is { } refused) return refused;
        lock (state.Sync)
        {
            if (target.IsSuspended == request.IsSuspended) return Results.Json(target.ToDto(state));
            if (request.IsSuspended && target.Role == UserRole.Admin && state.OtherActiveAdmins(target.Id) == 0)
                return Conflict("C’est le dernier administrateur actif de l’organisation : il ne peut pas être suspendu.", "last_active_admin");
            target.IsSuspended = request.IsSuspended;
            var revoked = request.IsSuspended ? state.RevokeSessions(target.Id, DateTimeOffset.UtcNow) : 0;
            state.AddAudit(Category, request.IsSuspended ? "Compte suspendu" : "Compte réactivé", caller.Account, null, target.Email,
                request.IsSuspended ? $"{revoked} session(s) révoquée(s)" : Name(target), http);
            return Results.Json(target.ToDto(state));
        }
    }

    // ---- devices -------------------------------------------------------------------------------

    private static IResult ListDevices(Guid id, Caller caller, ApiState state)
    {
        if (FindManaged(state, caller, id, out var target) is { } refused) return refused;
        lock (state.Sync)
            return Results.Json(state.Devices
                .Where(d => d.AccountId == target.Id)
                .OrderByDescending(d => d.LastLoginAt)
                .Select(d => new DeviceDto
                {
                    Id = d.Id,
                    Name = d.Name,
                    IsActive = d.IsActive,
                    IsCurrent = d.AccountId == caller.Account.Id && d.Id == caller.Session.DeviceId,
                    LastLoginAt = d.LastLoginAt,
                    RevokedAt = d.RevokedAt,
                })
                .ToList());
    }

    private static IResult RevokeDevice(Guid id, Guid deviceId, Caller caller, ApiState state, HttpContext http)
    {
        if (FindManaged(state, caller, id, out var target) is { } refused) return refused;
        lock (state.Sync)
        {
            var device = state.Devices.FirstOrDefault(d => d.AccountId == target.Id && d.Id == deviceId);
            if (device is null) return ApiErrors.NotFound("Appareil introuvable pour ce compte.");
            if (!device.IsActive) return Results.NoContent();
            var revoked = state.RevokeDeviceAndSessions(device, DateTimeOffset.UtcNow);
            state.AddAudit(Category, "Appareil révoqué", caller.Account, null, target.Email,
                $"Appareil « {device.Name} » · {revoked} session(s) révoquée(s)", http);
            return Results.NoContent();
        }
    }

    // ---- agents created for a user -------------------------------------------------------------

    /// <summary>
    /// A custom agent owned by a plain user, created by an administrator under the same rules as
    /// one's own agents (ApiState.CreateCustomAgent: fields, unique name, the user's MaxAgents).
    /// </summary>
    private static IResult CreateAgentForUser(Guid id, CreateAgentRequest request, Caller caller, ApiState state, HttpContext http)
    {
        if (FindManaged(state, caller, id, out var target) is { } refused) return refused;
        lock (state.Sync)
        {
            if (target.Role != UserRole.User)
                return ApiErrors.Forbidden("Un profil ne peut être créé ainsi que pour un compte Utilisateur.", "not_a_user_account");
            if (target.IsSuspended)
                return Conflict("Réactivez le compte avant de lui créer un profil.", "account_suspended");
            var agent = state.CreateCustomAgent(target, request, DateTimeOffset.UtcNow, out var refusal);
            if (agent is null)
            {
                var (status, message, code) = refusal!.Value;
                return ApiErrors.Error(status, message, code);
            }
            state.AddAudit(Category, "Profil agent créé pour un utilisateur", caller.Account, null, target.Email,
                $"{agent.Icon} {agent.Name} ({agent.Id}) · {state.CountAgentsCreatedBy(target.Id)}/{target.MaxAgents} profil(s)", http);
            return Results.Json(agent.ToAgentDto(), statusCode: StatusCodes.Status201Created);
        }
    }
}
