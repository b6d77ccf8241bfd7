// Stand-in for the FenveTra API (not the product's server): projects and the organisation's
// project workflow. A project changes stage only along a transition the workflow allows; a project
// that a Kanban task uses cannot be deleted. Editing follows the desktop client's gate: custom
// projects only, by an administrator (Admin role) or the project's creator.
using FenveTra.Api.Infrastructure;
using FenveTra.Api.State;
using FenveTra.Contracts;

namespace FenveTra.Api.Routes;

public static class WorkspaceProjectRoutes
{
    private const string Category = "Projets";
    private const int MaxNameLength = 120;
    private const int MaxDescriptionLength = 2000;

    public static void MapProjectRoutes(this RouteGroupBuilder api)
    {
        var projects = api.MapGroup("/projects");
        projects.MapGet("", List);
        projects.MapPost("", Create);
        projects.MapGet("/workflow", GetWorkflow);
        projects.MapPut("/workflow", UpdateWorkflow);
        projects.MapPut("/{id}", Update);
        projects.MapDelete("/{id}", Delete);
    }

    public static ProjectDto ToDto(this Project project) => new()
    {
        Id = project.Id,
        Name = project.Name,
        Description = project.Description,
        Status = project.Status,
        ProgressPercent = project.ProgressPercent,
        UpdatedAt = project.UpdatedAt,
        IsCustom = project.IsCustom,
        CreatedByUserId = project.CreatedByUserId,
    };

    public static string StageLabel(ProjectStatus status) => status switch
    {
        ProjectStatus.Draft => "Brouillon",
        ProjectStatus.InProgress => "En cours",
        ProjectStatus.NeedsReview => "À revoir",
        ProjectStatus.Approved => "Approuvé",
        ProjectStatus.Archived => "Archivé",
        _ => status.ToString(),
    };

    private static IResult List(ApiState state)
    {
        lock (state.Sync)
            return Results.Json(state.Projects.OrderByDescending(p => p.UpdatedAt).Select(p => p.ToDto()).ToList());
    }

    private static IResult Create(CreateProjectRequest request, Caller caller, ApiState state, HttpContext http)
    {
        if (ValidateText(request.Name, request.Description) is { } invalid) return invalid;
        var now = DateTimeOffset.UtcNow;
        var project = new Project
        {
            Id = "prj-" + Guid.NewGuid().ToString("N")[..12],
            Name = request.Name.Trim(),
            Description = (request.Description ?? "").Trim(),
            // A new project always starts as a draft with no progress.
            Status = ProjectStatus.Draft,
            ProgressPercent = 0,
            IsCustom = true,
            CreatedByUserId = caller.Account.Id,
            CreatedAt = now,
            UpdatedAt = now,
        };
        lock (state.Sync)
        {
            state.Projects.Add(project);
            state.AddAudit(Category, "Projet créé", caller.Account, null, project.Name, $"Identifiant {project.Id}", http);
            return Results.Json(project.ToDto(), statusCode: StatusCodes.Status201Created);
        }
    }

    private static IResult Update(string id, UpdateProjectRequest request, Caller caller, ApiState state, HttpContext http)
    {
        if (ValidateText(request.Name, request.Description) is { } invalid) return invalid;
        if (!Enum.IsDefined(request.Status))
            return ApiErrors.BadRequest("Étape de workflow inconnue.", "invalid_status");
        if (request.ProgressPercent is < 0 or > 100)
            return ApiErrors.BadRequest("La progression doit être comprise entre 0 et 100 %.", "invalid_progress");

        lock (state.Sync)
        {
            var project = state.FindProject(id);
            if (project is null) return ApiErrors.NotFound("Projet introuvable.");
            if (Refusal(project, caller.Account, "modifier") is { } refused)
            {
                state.AddAudit(Category, "Modification de projet refusée", caller.Account, null, project.Name, "Droits insuffisants", http);
                return refused;
            }

            var changes = new List<string>();
            var previousStatus = project.Status;
            if (request.Status != previousStatus)
            {
                if (!state.IsProjectTransitionAllowed(previousStatus, request.Status))
                {
                    var detail = $"Transition {StageLabel(previousStatus)} → {StageLabel(request.Status)} non autorisée par le workflow";
                    state.AddAudit(Category, "Transition de projet refusée", caller.Account, null, project.Name, detail, http);
                    return ApiErrors.BadRequest(
                        $"Le workflow des projets n’autorise pas le passage de « {StageLabel(previousStatus)} » à « {StageLabel(request.Status)} ».",
                        "transition_not_allowed");
                }
                changes.Add($"Étape : {StageLabel(previousStatus)} → {StageLabel(request.Status)}");
            }

            var name = request.Name.Trim();
            var description = (request.Description ?? "").Trim();
            if (name != project.Name) changes.Add($"Nom : « {project.Name} » → « {name} »");
            if (description != (project.Description ?? "")) changes.Add("Description modifiée");
            if (request.ProgressPercent != project.ProgressPercent)
                changes.Add($"Progression : {project.ProgressPercent} % → {request.ProgressPercent} %");

            if (changes.Count > 0)
            {
                project.Name = name;
                project.Description = description;
                project.Status = request.Status;
                project.ProgressPercent = request.ProgressPercent;
                project.UpdatedAt = DateTimeOffset.UtcNow;
                state.AddAudit(Category, "Projet modifié", caller.Account, null, project.Name, string.Join(" ; ", changes), http);

                // The creator hears of a review decision taken by someone else.
                if (previousStatus == ProjectStatus.NeedsReview && project.Status != previousStatus
                    && project.CreatedByUserId is { } creator && creator != caller.Account.Id)
                {
                    var verdict = project.Status == ProjectStatus.Approved ? "a été approuvé" : $"est passé à l’étape « {StageLabel(project.Status)} »";
                    state.Notify(creator, $"Projet « {project.Name} »",
                        $"Votre projet {verdict} par {WorkspaceRoutes.MemberName(caller.Account)}.");
                }
            }
            return Results.Json(project.ToDto());
        }
    }

    private static IResult Delete(string id, Caller caller, ApiState state, HttpContext http)
    {
        lock (state.Sync)
        {
            var project = state.FindProject(id);
            if (project is null) return ApiErrors.NotFound("Projet introuvable.");
            if (Refusal(project, caller.Account, "supprimer") is { } refused)
            {
                state.AddAudit(Category, "Suppression de projet refusée", caller.Account, null, project.Name, "Droits insuffisants", http);
                return refused;
            }
            var tasks = state.KanbanTasks.Count(t => string.Equals(t.ProjectId, project.Id, StringComparison.Ordinal));
            if (tasks > 0)
            {
                state.AddAudit(Category, "Suppression de projet refusée", caller.Account, null, project.Name,
                    $"{tasks} tâche(s) Kanban liée(s)", http);
                return ApiErrors.Error(StatusCodes.Status409Conflict,
                    $"Ce projet est utilisé par {tasks} tâche(s) Kanban. Dissociez-les avant de le supprimer.", "project_in_use");
            }
            state.Projects.Remove(project);
            state.AddAudit(Category, "Projet supprimé", caller.Account, null, project.Name, $"Identifiant {project.Id}", http);
            return Results.NoContent();
        }
    }

    private static IResult GetWorkflow(ApiState state)
    {
        lock (state.Sync) return Results.Json(new ProjectWorkflowDto([.. state.ProjectWorkflow]));
    }

    private static IResult UpdateWorkflow(UpdateProjectWorkflowRequest request, Caller caller, ApiState state, HttpContext http)
    {
        // The desktop client offers the workflow editor to administrators (Admin role) only.
        if (caller.Account.Role != UserRole.Admin)
        {
            state.AddAudit(Category, "Modification du workflow refusée", caller.Account, null, "Workflow des projets", "Rôle insuffisant", http);
            return ApiErrors.Forbidden("Seul un administrateur de l’organisation peut configurer le workflow des projets.");
        }
        var transitions = request.AllowedTransitions ?? [];
        if (transitions.Any(t => t is null || !Enum.IsDefined(t.From) || !Enum.IsDefined(t.To)))
            return ApiErrors.BadRequest("Une transition cite une étape inconnue.", "invalid_status");
        if (transitions.Any(t => t.From == t.To))
            return ApiErrors.BadRequest("Une transition doit relier deux étapes différentes.", "invalid_transition");
        var distinct = transitions.Distinct().ToList();
        if (distinct.Count == 0)
            return ApiErrors.BadRequest("Autorisez au moins une transition pour ne pas bloquer le workflow.", "empty_workflow");

        lock (state.Sync)
        {
            var before = state.ProjectWorkflow.ToHashSet();
            var after = distinct.ToHashSet();
            var added = after.Except(before).Select(Describe).ToList();
            var removed = before.Except(after).Select(Describe).ToList();
            state.ProjectWorkflow.Clear();
            state.ProjectWorkflow.AddRange(distinct);
            var detail = added.Count + removed.Count == 0
                ? "Aucun changement"
                : string.Join(" ; ", new[]
                {
                    added.Count > 0 ? "Ajoutées : " + string.Join(", ", added) : null,
                    removed.Count > 0 ? "Retirées : " + string.Join(", ", removed) : null,
                }.Where(part => part is not null));
            state.AddAudit(Category, "Workflow des projets modifié", caller.Account, null, "Workflow des projets", detail, http);
            return Results.Json(new ProjectWorkflowDto([.. state.ProjectWorkflow]));
        }
    }

    private static string Describe(ProjectTransitionDto t) => $"{StageLabel(t.From)} → {StageLabel(t.To)}";

    /// <summary>The client's gate for editing or deleting: a custom project, and an administrator or its creator.</summary>
    private static IResult? Refusal(Project project, Account account, string verb)
    {
        if (!project.IsCustom)
            return ApiErrors.Forbidden($"Ce projet est un exemple en lecture seule : impossible de le {verb}.", "project_read_only");
        if (account.Role != UserRole.Admin && project.CreatedByUserId != account.Id)
            return ApiErrors.Forbidden($"Seuls un administrateur ou l’auteur du projet peuvent le {verb}.");
        return null;
    }

    private static IResult? ValidateText(string? name, string? description)
    {
        if (string.IsNullOrWhiteSpace(name))
            return ApiErrors.BadRequest("Le nom du projet est requis.", "name_required");
        if (name.Trim().Length > MaxNameLength)
            return ApiErrors.BadRequest($"Le nom du projet ne peut dépasser {MaxNameLength} caractères.", "name_too_long");
        if ((description ?? "").Trim().Length > MaxDescriptionLength)
            return ApiErrors.BadRequest($"La description ne peut dépasser {MaxDescriptionLength} caractères.", "description_too_long");
        return null;
    }
}
