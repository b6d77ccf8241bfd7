// Stand-in for the FenveTra API (not the product's server): the assistant area — agents and agent
// teams, the caller's trusted devices, usage figures and the engine's status here; the chat in
// AssistantChatRoutes, files and the knowledge base in AssistantFileRoutes.
using FenveTra.Api.Infrastructure;
using FenveTra.Api.State;
using FenveTra.Contracts;

namespace FenveTra.Api.Routes;

public static class AssistantRoutes
{
    private const string AgentsCategory = "Agents";
    private const string DevicesCategory = "Appareils";

    public static void MapAssistantRoutes(this RouteGroupBuilder api)
    {
        // The files' bytes live under <content root>/data/files, in a folder of this process.
        var services = ((IEndpointRouteBuilder)api).ServiceProvider;
        var state = services.GetRequiredService<ApiState>();
        state.OpenFileStore(Path.Combine(services.GetRequiredService<IWebHostEnvironment>().ContentRootPath, "data", "files"));
        services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopped.Register(state.CloseFileStore);

        api.MapGet("/agents", ListAgents);
        api.MapPost("/agents", CreateAgent);
        api.MapDelete("/agents/{id}", DeleteAgent);
        api.MapGet("/groups", ListGroups);
        api.MapDelete("/groups/{id}", DeleteGroup);

        api.MapGet("/devices", ListDevices);
        api.MapDelete("/devices/{id}", RevokeDevice);
        api.MapGet("/usage", Usage);
        api.MapGet("/hermes/status", EngineStatus);
        api.MapGet("/hermes/capabilities", EngineCapabilities);

        api.MapAssistantChatRoutes();
        api.MapAssistantFileRoutes();
    }

    public static AgentDto ToAgentDto(this Agent agent) => new()
    {
        Id = agent.Id,
        Name = agent.Name,
        Icon = agent.Icon,
        Description = agent.Description,
        Status = agent.Status,
        Model = agent.Model,
        SkillCount = agent.SkillCount,
        ActiveTasks = agent.ActiveTasks,
        LastActivity = agent.LastActivity,
        IsCustom = agent.IsCustom,
        CreatedByUserId = agent.CreatedByUserId,
    };

    public static AgentGroupDto ToGroupDto(this AgentGroup group) => new()
    {
        Id = group.Id,
        Name = group.Name,
        AgentIds = [.. group.AgentIds],
    };

    private static IResult ListAgents(Caller caller, ApiState state)
    {
        lock (state.Sync) return Results.Json(state.AgentsVisibleTo(caller.Account).Select(a => a.ToAgentDto()).ToList());
    }

    /// <summary>One's own custom agent, within the account's MaxAgents.</summary>
    private static IResult CreateAgent(CreateAgentRequest request, Caller caller, ApiState state, HttpContext http)
    {
        var account = caller.Account;
        lock (state.Sync)
        {
            var agent = state.CreateCustomAgent(account, request, DateTimeOffset.UtcNow, out var refusal);
            if (agent is null)
            {
                var (status, message, code) = refusal!.Value;
                state.AddAudit(AgentsCategory, "Création de profil refusée", account, null, request.Name, message, http);
                return ApiErrors.Error(status, message, code);
            }
            state.AddAudit(AgentsCategory, "Profil agent créé", account, null, agent.Name,
                $"Identifiant « {agent.Id} » · {state.CountAgentsCreatedBy(account.Id)}/{account.MaxAgents} profil(s)", http);
            return Results.Json(agent.ToAgentDto(), statusCode: StatusCodes.Status201Created);
        }
    }

    /// <summary>
    /// An administrator deletes any agent, another account only the custom agents it created. An
    /// agent that a team uses is kept until the team is deleted.
    /// </summary>
    private static IResult DeleteAgent(string id, Caller caller, ApiState state, HttpContext http)
    {
        var account = caller.Account;
        lock (state.Sync)
        {
            var agent = state.FindAgent(id);
            if (agent is null || !ApiState.CanUseAgent(account, agent)) return ApiErrors.NotFound("Profil d’agent introuvable.");
            if (!ApiState.SeesAllAgents(account) && !(agent.IsCustom && agent.CreatedByUserId == account.Id))
            {
                state.AddAudit(AgentsCategory, "Suppression de profil refusée", account, null, agent.Name, "Profil attribué par un administrateur", http);
                return ApiErrors.Forbidden("Seul un administrateur peut supprimer un profil qu’il vous a attribué.", "agent_not_owned");
            }
            var teams = state.Groups.Where(g => g.AgentIds.Contains(agent.Id, StringComparer.Ordinal)).Select(g => g.Name).ToList();
            if (teams.Count > 0)
            {
                var names = string.Join(", ", teams.Select(n => $"« {n} »"));
                state.AddAudit(AgentsCategory, "Suppression de profil refusée", account, null, agent.Name, $"Utilisé par l’équipe {names}", http);
                return ApiErrors.Error(StatusCodes.Status409Conflict,
                    $"Le profil est utilisé par l’équipe {names}. Supprime d’abord le groupe qui l’utilise.", "agent_in_group");
            }
            state.DeleteAgent(agent);
            state.AddAudit(AgentsCategory, "Profil agent supprimé", account, null, agent.Name, $"Identifiant « {agent.Id} »", http);
            return Results.NoContent();
        }
    }

    private static IResult ListGroups(Caller caller, ApiState state)
    {
        lock (state.Sync) return Results.Json(state.GroupsVisibleTo(caller.Account).Select(g => g.ToGroupDto()).ToList());
    }

    /// <summary>An administrator deletes any team, another account the teams it created. The agents stay.</summary>
    private static IResult DeleteGroup(string id, Caller caller, ApiState state, HttpContext http)
    {
        var account = caller.Account;
        lock (state.Sync)
        {
            var group = state.FindGroup(id);
            if (group is null || !state.GroupsVisibleTo(account).Contains(group)) return ApiErrors.NotFound("Équipe introuvable.");
            if (!ApiState.SeesAllAgents(account) && group.CreatedByUserId != account.Id)
            {
                state.AddAudit(AgentsCategory, "Suppression d’équipe refusée", account, null, group.Name, "Équipe de l’organisation", http);
                return ApiErrors.Forbidden("Seul un administrateur peut supprimer une équipe de l’organisation.", "group_not_owned");
            }
            state.Groups.Remove(group);
            state.AddAudit(AgentsCategory, "Équipe supprimée", account, null, group.Name,
                $"{group.AgentIds.Count} agent(s) : {string.Join(", ", group.AgentIds)}", http);
            return Results.NoContent();
        }
    }

    // ---------------------------------------------------------------- devices

    private static IResult ListDevices(Caller caller, ApiState state)
    {
        lock (state.Sync)
            return Results.Json(state.Devices
                .Where(d => d.AccountId == caller.Account.Id)
                .OrderByDescending(d => d.IsActive).ThenByDescending(d => d.LastLoginAt)
                .Select(d => new DeviceDto
                {
                    Id = d.Id,
                    Name = d.Name,
                    IsActive = d.IsActive,
                    IsCurrent = d.Id == caller.Session.DeviceId,
                    LastLoginAt = d.LastLoginAt,
                    RevokedAt = d.RevokedAt,
                })
                .ToList());
    }

    /// <summary>
    /// Revokes another of the caller's devices and cuts its sessions. The current device is refused:
    /// the settings page sends the user to sign-out for it. Answers {"success": true}.
    /// </summary>
    private static IResult RevokeDevice(string id, Caller caller, ApiState state, HttpContext http)
    {
        var account = caller.Account;
        if (!Guid.TryParse(id, out var deviceId)) return ApiErrors.NotFound("Appareil introuvable.");
        lock (state.Sync)
        {
            var device = state.Devices.FirstOrDefault(d => d.AccountId == account.Id && d.Id == deviceId);
            if (device is null) return ApiErrors.NotFound("Appareil introuvable.");
            if (device.Id == caller.Session.DeviceId)
            {
                state.AddAudit(DevicesCategory, "Révocation d’appareil refusée", account, null, device.Name, "Appareil de la session en cours", http);
                return ApiErrors.Error(StatusCodes.Status409Conflict,
                    "Pour couper la session de cet appareil, utilisez la déconnexion.", "current_device");
            }
            if (!device.IsActive)
                return ApiErrors.Error(StatusCodes.Status409Conflict, $"L’appareil « {device.Name} » est déjà révoqué.", "device_already_revoked");
            var sessions = state.RevokeDeviceAndSessions(device, DateTimeOffset.UtcNow);
            state.AddAudit(DevicesCategory, "Appareil révoqué", account, null, device.Name, $"{sessions} session(s) coupée(s)", http);
            return Results.Json(new { success = true });
        }
    }

    // ---------------------------------------------------------------- usage and engine

    /// <summary>The caller's own figures for the settings page ("Votre activité").</summary>
    private static IResult Usage(Caller caller, ApiState state)
    {
        var account = caller.Account;
        var totals = state.UsageOf(account.Id);
        lock (state.Sync)
            return Results.Json(new
            {
                runs = totals.Runs,
                // Every run of this engine is measured (tokens counted from the text).
                unmeteredRuns = 0,
                inputTokens = totals.InputTokens,
                outputTokens = totals.OutputTokens,
                totalTokens = totals.TotalTokens,
                agentsCreated = state.CountAgentsCreatedBy(account.Id),
                maxAgents = account.MaxAgents,
                groupsCreated = state.CountGroupsCreatedBy(account.Id),
            });
    }

    /// <summary>
    /// Whether the engine accepts the caller's chat now: ready unless the account's monthly token
    /// ceiling is reached; "message" says why when it is not.
    /// </summary>
    private static IResult EngineStatus(Caller caller, ApiState state)
    {
        var refusal = state.ChatRefusal(caller.Account, DateTimeOffset.UtcNow);
        return Results.Json(new { chatReady = refusal is null, message = refusal });
    }

    /// <summary>The engine of this stand-in answers in text only: no audio API, no realtime voice.</summary>
    private static IResult EngineCapabilities() =>
        Results.Json(new { features = new Dictionary<string, bool> { ["audio_api"] = false, ["realtime_voice"] = false } });
}
