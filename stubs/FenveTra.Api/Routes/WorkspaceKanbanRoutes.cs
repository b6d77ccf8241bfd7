// Stand-in for the FenveTra API (not the product's server): the organisation's shared Kanban
// board. Every member may add, move and delete cards (the desktop client has no narrower gate);
// each change is journalled, and the member a card is given to gets a notification.
using FenveTra.Api.Infrastructure;
using FenveTra.Api.State;
using FenveTra.Contracts;

namespace FenveTra.Api.Routes;

public static class WorkspaceKanbanRoutes
{
    private const string Category = "Kanban";
    private const int MaxTitleLength = 200;
    private const int MaxDescriptionLength = 4000;

    private static readonly Dictionary<string, string> Columns = new(StringComparer.Ordinal)
    {
        ["todo"] = "À faire",
        ["in_progress"] = "En cours",
        ["blocked"] = "Bloqué",
        ["done"] = "Terminé",
    };

    private static readonly string[] PriorityLabels = ["", "Basse", "Normale", "Urgente"];

    public static void MapKanbanRoutes(this RouteGroupBuilder api)
    {
        var tasks = api.MapGroup("/kanban/tasks");
        tasks.MapGet("", List);
        tasks.MapPost("", Create);
        tasks.MapPatch("/{id}", Update);
        tasks.MapDelete("/{id}", Delete);
    }

    private static KanbanTaskDto ToDto(KanbanTask task) => new()
    {
        Id = task.Id,
        Title = task.Title,
        Description = task.Description,
        Status = task.Status,
        Priority = task.Priority,
        ProjectId = task.ProjectId,
        AssigneeId = task.AssigneeId,
    };

    private static IResult List(ApiState state)
    {
        lock (state.Sync)
            return Results.Json(state.KanbanTasks
                .OrderByDescending(t => t.Priority)
                .ThenBy(t => t.CreatedAt)
                .Select(ToDto)
                .ToList());
    }

    private static IResult Create(CreateKanbanTaskRequest request, Caller caller, ApiState state, HttpContext http)
    {
        lock (state.Sync)
        {
            if (Validate(state, request.Title, request.Description, request.Status, request.Priority, request.ProjectId,
                    request.AssigneeId, previousAssignee: null) is { } invalid)
                return invalid;

            var now = DateTimeOffset.UtcNow;
            var task = new KanbanTask
            {
                Id = "tsk-" + Guid.NewGuid().ToString("N")[..12],
                Title = request.Title.Trim(),
                Description = (request.Description ?? "").Trim(),
                Status = request.Status,
                Priority = request.Priority,
                ProjectId = NullIfBlank(request.ProjectId),
                AssigneeId = request.AssigneeId,
                CreatedByUserId = caller.Account.Id,
                CreatedAt = now,
                UpdatedAt = now,
            };
            state.KanbanTasks.Add(task);
            state.AddAudit(Category, "Tâche créée", caller.Account, null, task.Title,
                $"Colonne {Columns[task.Status]} · priorité {PriorityLabels[task.Priority]} · projet {ProjectName(state, task.ProjectId)} · responsable {AssigneeName(state, task.AssigneeId)}", http);
            if (task.AssigneeId is { } assignee) NotifyAssignment(state, task, assignee, caller.Account);
            return Results.Json(ToDto(task), statusCode: StatusCodes.Status201Created);
        }
    }

    private static IResult Update(string id, UpdateKanbanTaskRequest request, Caller caller, ApiState state, HttpContext http)
    {
        lock (state.Sync)
        {
            var task = state.KanbanTasks.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.Ordinal));
            if (task is null) return ApiErrors.NotFound("Tâche introuvable.");
            if (Validate(state, request.Title, request.Description, request.Status, request.Priority, request.ProjectId,
                    request.AssigneeId, task.AssigneeId) is { } invalid)
                return invalid;

            var title = request.Title.Trim();
            var description = (request.Description ?? "").Trim();
            var projectId = NullIfBlank(request.ProjectId);
            var changes = new List<string>();
            if (title != task.Title) changes.Add($"Titre : « {task.Title} » → « {title} »");
            if (description != task.Description) changes.Add("Description modifiée");
            if (request.Status != task.Status) changes.Add($"Colonne : {Columns[task.Status]} → {Columns[request.Status]}");
            if (request.Priority != task.Priority) changes.Add($"Priorité : {PriorityLabels[task.Priority]} → {PriorityLabels[request.Priority]}");
            if (projectId != task.ProjectId) changes.Add($"Projet : {ProjectName(state, task.ProjectId)} → {ProjectName(state, projectId)}");
            var assigneeChanged = request.AssigneeId != task.AssigneeId;
            if (assigneeChanged) changes.Add($"Responsable : {AssigneeName(state, task.AssigneeId)} → {AssigneeName(state, request.AssigneeId)}");

            if (changes.Count > 0)
            {
                task.Title = title;
                task.Description = description;
                task.Status = request.Status;
                task.Priority = request.Priority;
                task.ProjectId = projectId;
                task.AssigneeId = request.AssigneeId;
                task.UpdatedAt = DateTimeOffset.UtcNow;
                state.AddAudit(Category, "Tâche modifiée", caller.Account, null, task.Title, string.Join(" ; ", changes), http);
                if (assigneeChanged && task.AssigneeId is { } assignee) NotifyAssignment(state, task, assignee, caller.Account);
            }
            return Results.Json(ToDto(task));
        }
    }

    private static IResult Delete(string id, Caller caller, ApiState state, HttpContext http)
    {
        lock (state.Sync)
        {
            var task = state.KanbanTasks.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.Ordinal));
            if (task is null) return ApiErrors.NotFound("Tâche introuvable.");
            state.KanbanTasks.Remove(task);
            state.AddAudit(Category, "Tâche supprimée", caller.Account, null, task.Title,
                $"Colonne {Columns.GetValueOrDefault(task.Status, task.Status)} · identifiant {task.Id}", http);
            return Results.NoContent();
        }
    }

    private static void NotifyAssignment(ApiState state, KanbanTask task, Guid assignee, Account by)
    {
        var project = task.ProjectId is null ? "" : $" (projet « {ProjectName(state, task.ProjectId)} »)";
        var who = assignee == by.Id ? "Vous vous êtes attribué" : $"{WorkspaceRoutes.MemberName(by)} vous a attribué";
        state.Notify(assignee, "Nouvelle tâche Kanban",
            $"{who} la tâche « {task.Title} »{project} — colonne {Columns[task.Status]}, priorité {PriorityLabels[task.Priority]}.");
    }

    private static IResult? Validate(ApiState state, string? title, string? description, string? status, int priority,
        string? projectId, Guid? assigneeId, Guid? previousAssignee)
    {
        if (string.IsNullOrWhiteSpace(title))
            return ApiErrors.BadRequest("Le titre de la tâche est requis.", "title_required");
        if (title.Trim().Length > MaxTitleLength)
            return ApiErrors.BadRequest($"Le titre ne peut dépasser {MaxTitleLength} caractères.", "title_too_long");
        if ((description ?? "").Trim().Length > MaxDescriptionLength)
            return ApiErrors.BadRequest($"La description ne peut dépasser {MaxDescriptionLength} caractères.", "description_too_long");
        if (status is null || !Columns.ContainsKey(status))
            return ApiErrors.BadRequest("Colonne inconnue : attendu todo, in_progress, blocked ou done.", "invalid_status");
        if (priority is < 1 or > 3)
            return ApiErrors.BadRequest("La priorité doit valoir 1 (basse), 2 (normale) ou 3 (urgente).", "invalid_priority");
        if (NullIfBlank(projectId) is { } project && state.FindProject(project) is null)
            return ApiErrors.BadRequest("Le projet choisi n’existe pas ou a été supprimé.", "unknown_project");
        if (assigneeId is { } assignee && assignee != previousAssignee)
        {
            var account = state.FindAccount(assignee);
            if (account is null)
                return ApiErrors.BadRequest("Le responsable choisi n’est pas membre de l’organisation.", "unknown_assignee");
            if (account.IsSuspended)
                return ApiErrors.BadRequest("Le responsable choisi est suspendu : attribuez la tâche à un autre membre.", "assignee_suspended");
        }
        return null;
    }

    private static string ProjectName(ApiState state, string? projectId) =>
        projectId is null ? "aucun" : state.FindProject(projectId)?.Name ?? projectId;

    private static string AssigneeName(ApiState state, Guid? assigneeId) =>
        assigneeId is { } id && state.FindAccount(id) is { } account ? WorkspaceRoutes.MemberName(account) : "non attribuée";

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
