// Stand-in for the FenveTra API (not the product's server): the scheduled jobs ("Automatisations").
// The jobs are answered in the snake_case JSON the desktop page reads (id, name, schedule, prompt,
// deliver, enabled, state, last_status). Access follows the client's gate
// (DesktopIntegrationAccessPolicy.CanManageAutomations); an administrator sees every job of the
// organisation, anyone else only the jobs they created. "Lancer maintenant" records a run.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using FenveTra.Api.Infrastructure;
using FenveTra.Api.State;
using FenveTra.Contracts;

namespace FenveTra.Api.Routes;

/// <summary>The body of a job creation or change (camelCase JSON: name, schedule, prompt, deliver).</summary>
public sealed record AutomationJobRequest(string? Name, string? Schedule, string? Prompt, string? Deliver);

public static partial class WorkspaceAutomationRoutes
{
    private const string Category = "Automatisations";
    private const int MaxNameLength = 120;
    private const int MaxPromptLength = 8000;

    public static void MapAutomationRoutes(this RouteGroupBuilder api)
    {
        var jobs = api.MapGroup("/automations");
        jobs.MapGet("", List);
        jobs.MapPost("", Create);
        jobs.MapPatch("/{id}", Update);
        jobs.MapDelete("/{id}", Delete);
        jobs.MapPost("/{id}/pause", (string id, Caller caller, ApiState state, HttpContext http) => SetEnabled(id, false, caller, state, http));
        jobs.MapPost("/{id}/resume", (string id, Caller caller, ApiState state, HttpContext http) => SetEnabled(id, true, caller, state, http));
        jobs.MapPost("/{id}/run", Run);
    }

    /// <summary>
    /// The client's gate: not suspended, and the Admin or Collaborator role, or the User role with
    /// the automation grant.
    /// </summary>
    public static bool CanManageAutomations(Account account) =>
        !account.IsSuspended
        && (account.Role is UserRole.Admin or UserRole.Collaborator
            || (account.Role == UserRole.User && account.CanManageAutomations));

    public static IEnumerable<AutomationJob> VisibleJobs(ApiState state, Account account) =>
        state.Automations.Where(j => account.Role == UserRole.Admin || j.OwnerId == account.Id);

    private static JsonObject ToJson(AutomationJob job) => new()
    {
        ["id"] = job.Id,
        ["name"] = job.Name,
        ["schedule"] = job.Schedule,
        ["prompt"] = job.Prompt,
        ["deliver"] = job.Deliver,
        ["enabled"] = job.Enabled,
        ["state"] = job.Enabled ? "scheduled" : "paused",
        ["last_status"] = job.LastStatus,
    };

    private static IResult Forbidden(Caller caller, ApiState state, HttpContext http, string action)
    {
        state.AddAudit(Category, action + " refusée", caller.Account, null, caller.Account.Email, "Accès aux tâches planifiées non attribué", http);
        return ApiErrors.Forbidden("L’accès aux tâches planifiées n’est pas attribué à ce compte.", "automations_not_allowed");
    }

    private static IResult List(Caller caller, ApiState state, HttpContext http)
    {
        if (!CanManageAutomations(caller.Account)) return Forbidden(caller, state, http, "Consultation des tâches planifiées");
        lock (state.Sync)
        {
            var jobs = new JsonArray(VisibleJobs(state, caller.Account).OrderBy(j => j.CreatedAt).Select(j => (JsonNode)ToJson(j)).ToArray());
            return Results.Json(new JsonObject { ["jobs"] = jobs });
        }
    }

    private static IResult Create(AutomationJobRequest request, Caller caller, ApiState state, HttpContext http)
    {
        if (!CanManageAutomations(caller.Account)) return Forbidden(caller, state, http, "Création de tâche planifiée");
        if (Validate(request.Name, request.Schedule, request.Prompt, request.Deliver ?? "local") is { } invalid) return invalid;
        var now = DateTimeOffset.UtcNow;
        var job = new AutomationJob
        {
            Id = "job-" + Guid.NewGuid().ToString("N")[..12],
            OwnerId = caller.Account.Id,
            Name = request.Name!.Trim(),
            Schedule = NormalizeSchedule(request.Schedule!),
            Prompt = request.Prompt!.Trim(),
            Deliver = (request.Deliver ?? "local").Trim(),
            Enabled = true,
            CreatedAt = now,
            UpdatedAt = now,
        };
        lock (state.Sync)
        {
            state.Automations.Add(job);
            state.AddAudit(Category, "Tâche planifiée créée", caller.Account, null, job.Name,
                $"Horaire « {job.Schedule} » · livraison {job.Deliver} · identifiant {job.Id}", http);
            return Results.Json(ToJson(job), statusCode: StatusCodes.Status201Created);
        }
    }

    private static IResult Update(string id, AutomationJobRequest request, Caller caller, ApiState state, HttpContext http)
    {
        if (!CanManageAutomations(caller.Account)) return Forbidden(caller, state, http, "Modification de tâche planifiée");
        lock (state.Sync)
        {
            var job = Find(state, caller.Account, id);
            if (job is null) return ApiErrors.NotFound("Tâche planifiée introuvable.");
            // A field left out keeps its value; a field sent must be valid.
            var name = request.Name ?? job.Name;
            var schedule = request.Schedule ?? job.Schedule;
            var prompt = request.Prompt ?? job.Prompt;
            var deliver = request.Deliver ?? job.Deliver;
            if (Validate(name, schedule, prompt, deliver) is { } invalid) return invalid;

            name = name.Trim();
            schedule = NormalizeSchedule(schedule);
            prompt = prompt.Trim();
            deliver = deliver.Trim();
            var changes = new List<string>();
            if (name != job.Name) changes.Add($"Nom : « {job.Name} » → « {name} »");
            if (schedule != job.Schedule) changes.Add($"Horaire : « {job.Schedule} » → « {schedule} »");
            if (prompt != job.Prompt) changes.Add("Instruction modifiée");
            if (deliver != job.Deliver) changes.Add($"Livraison : {job.Deliver} → {deliver}");
            if (changes.Count > 0)
            {
                job.Name = name;
                job.Schedule = schedule;
                job.Prompt = prompt;
                job.Deliver = deliver;
                job.UpdatedAt = DateTimeOffset.UtcNow;
                state.AddAudit(Category, "Tâche planifiée modifiée", caller.Account, null, job.Name, string.Join(" ; ", changes), http);
            }
            return Results.Json(ToJson(job));
        }
    }

    private static IResult SetEnabled(string id, bool enabled, Caller caller, ApiState state, HttpContext http)
    {
        if (!CanManageAutomations(caller.Account))
            return Forbidden(caller, state, http, enabled ? "Reprise de tâche planifiée" : "Mise en pause de tâche planifiée");
        lock (state.Sync)
        {
            var job = Find(state, caller.Account, id);
            if (job is null) return ApiErrors.NotFound("Tâche planifiée introuvable.");
            // Pausing a paused job (or resuming an active one) changes nothing and is not journalled.
            if (job.Enabled != enabled)
            {
                job.Enabled = enabled;
                job.UpdatedAt = DateTimeOffset.UtcNow;
                state.AddAudit(Category, enabled ? "Tâche planifiée reprise" : "Tâche planifiée mise en pause",
                    caller.Account, null, job.Name, $"Identifiant {job.Id}", http);
            }
            return Results.Json(ToJson(job));
        }
    }

    private static IResult Run(string id, Caller caller, ApiState state, HttpContext http)
    {
        if (!CanManageAutomations(caller.Account)) return Forbidden(caller, state, http, "Exécution de tâche planifiée");
        lock (state.Sync)
        {
            var job = Find(state, caller.Account, id);
            if (job is null) return ApiErrors.NotFound("Tâche planifiée introuvable.");

            // The run is the stand-in's: the job's owner must still be able to run it; the output
            // is a plain summary of the instruction, delivered where the job says.
            var started = DateTimeOffset.UtcNow;
            var owner = state.FindAccount(job.OwnerId);
            var (status, output) = owner switch
            {
                null => ("error", "Le compte propriétaire de la tâche n’existe plus."),
                { IsSuspended: true } => ("error", "Le compte propriétaire de la tâche est suspendu."),
                _ => ("ok", $"Instruction exécutée ({CountWords(job.Prompt)} mot(s)) : « {Excerpt(job.Prompt, 140)} » — résultat livré en {job.Deliver}."),
            };
            var run = new AutomationRun
            {
                Id = Guid.NewGuid(),
                StartedAt = started,
                FinishedAt = DateTimeOffset.UtcNow,
                Trigger = "manual",
                TriggeredByUserId = caller.Account.Id,
                Status = status,
                Output = output,
            };
            job.Runs.Add(run);
            job.LastStatus = status;
            state.AddAudit(Category, "Tâche planifiée lancée manuellement", caller.Account, null, job.Name,
                $"Exécution {run.Id:D} · état {status} · {output}", http);
            return Results.Json(ToJson(job));
        }
    }

    private static IResult Delete(string id, Caller caller, ApiState state, HttpContext http)
    {
        if (!CanManageAutomations(caller.Account)) return Forbidden(caller, state, http, "Suppression de tâche planifiée");
        lock (state.Sync)
        {
            var job = Find(state, caller.Account, id);
            if (job is null) return ApiErrors.NotFound("Tâche planifiée introuvable.");
            state.Automations.Remove(job);
            state.AddAudit(Category, "Tâche planifiée supprimée", caller.Account, null, job.Name,
                $"Identifiant {job.Id} · {job.Runs.Count} exécution(s) enregistrée(s)", http);
            return Results.NoContent();
        }
    }

    /// <summary>A job the caller may see; another account's job answers as not found.</summary>
    private static AutomationJob? Find(ApiState state, Account account, string id) =>
        VisibleJobs(state, account).FirstOrDefault(j => string.Equals(j.Id, id, StringComparison.Ordinal));

    private static IResult? Validate(string? name, string? schedule, string? prompt, string? deliver)
    {
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(schedule) || string.IsNullOrWhiteSpace(prompt))
            return ApiErrors.BadRequest("Le nom, l’horaire et l’instruction sont obligatoires.", "fields_required");
        if (name.Trim().Length > MaxNameLength)
            return ApiErrors.BadRequest($"Le nom ne peut dépasser {MaxNameLength} caractères.", "name_too_long");
        if (prompt.Trim().Length > MaxPromptLength)
            return ApiErrors.BadRequest($"L’instruction ne peut dépasser {MaxPromptLength} caractères.", "prompt_too_long");
        if (deliver?.Trim() is not ("local" or "origin"))
            return ApiErrors.BadRequest("La livraison doit valoir « local » ou « origin ».", "invalid_deliver");
        if (!IsValidSchedule(NormalizeSchedule(schedule)))
            return ApiErrors.BadRequest(
                "Horaire invalide : une expression cron à 5 champs (ex. « 0 9 * * 1-5 ») ou « every N m|h|d » (ex. « every 2h »).",
                "invalid_schedule");
        return null;
    }

    private static string NormalizeSchedule(string schedule) => Whitespace().Replace(schedule.Trim(), " ");

    /// <summary>A five-field cron expression with values in range, or an interval "every N m|h|d".</summary>
    public static bool IsValidSchedule(string schedule)
    {
        var every = Interval().Match(schedule);
        if (every.Success) return int.TryParse(every.Groups[1].Value, out var n) && n >= 1;

        var fields = schedule.Split(' ');
        if (fields.Length != 5) return false;
        (int Min, int Max)[] bounds = [(0, 59), (0, 23), (1, 31), (1, 12), (0, 7)];
        for (var i = 0; i < 5; i++)
        {
            foreach (var part in fields[i].Split(','))
            {
                var m = CronPart().Match(part);
                if (!m.Success) return false;
                if (m.Groups["step"].Success && int.Parse(m.Groups["step"].Value) < 1) return false;
                if (m.Groups["from"].Success)
                {
                    var from = int.Parse(m.Groups["from"].Value);
                    var to = m.Groups["to"].Success ? int.Parse(m.Groups["to"].Value) : from;
                    if (from < bounds[i].Min || to > bounds[i].Max || from > to) return false;
                }
            }
        }
        return true;
    }

    private static int CountWords(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    private static string Excerpt(string text, int length)
    {
        var flat = Whitespace().Replace(text, " ").Trim();
        return flat.Length <= length ? flat : flat[..length].TrimEnd() + "…";
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    [GeneratedRegex(@"^every\s*(\d{1,4})\s*(m|min|mins|minutes?|h|hours?|d|days?)$", RegexOptions.IgnoreCase)]
    private static partial Regex Interval();

    [GeneratedRegex(@"^(\*|(?<from>\d{1,2})(-(?<to>\d{1,2}))?)(/(?<step>\d{1,2}))?$")]
    private static partial Regex CronPart();
}
