/*
 * Defines the wire shapes for projects, their status workflow, the dashboard summary and Kanban
 * cards. A workflow is a list of allowed From→To status pairs, and UpdateProjectWorkflowRequest
 * sends the whole list at once. Project statuses travel as enum names, while a Kanban card's
 * status and priority stay a plain string and an integer.
 */
using System.Text.Json.Serialization;

namespace FenveTra.Contracts;

/// <summary>
/// The converter writes a status as its member name, for example "NeedsReview", not as its number.
/// Renaming a member therefore changes the wire value, while reordering members does not.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ProjectStatus
{
    Draft,
    InProgress,
    NeedsReview,
    Approved,
    Archived,
}

public sealed record ProjectDto
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string? Description { get; init; }
    public ProjectStatus Status { get; init; }
    public int ProgressPercent { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    public bool IsCustom { get; init; }
    public Guid? CreatedByUserId { get; init; }
}

public sealed record CreateProjectRequest(string Name, string Description);

public sealed record UpdateProjectRequest(string Name, string Description, ProjectStatus Status, int ProgressPercent);

public sealed record ProjectTransitionDto(ProjectStatus From, ProjectStatus To);

public sealed record ProjectWorkflowDto(IReadOnlyList<ProjectTransitionDto> AllowedTransitions);

public sealed record UpdateProjectWorkflowRequest(IReadOnlyList<ProjectTransitionDto> AllowedTransitions);

/// <summary>The workflow of an organisation that has not configured its own.</summary>
public static class ProjectWorkflowDefaults
{
    /// <summary>
    /// Each call builds a new list. Traced through the pairs: Draft leads only to InProgress,
    /// NeedsReview can go back to InProgress or on to Approved, and Archived has no outgoing pair,
    /// so it is final here.
    /// </summary>
    public static ProjectWorkflowDto Create() => new(
    [
        new(ProjectStatus.Draft, ProjectStatus.InProgress),
        new(ProjectStatus.InProgress, ProjectStatus.NeedsReview),
        new(ProjectStatus.NeedsReview, ProjectStatus.InProgress),
        new(ProjectStatus.NeedsReview, ProjectStatus.Approved),
        new(ProjectStatus.Approved, ProjectStatus.Archived),
    ]);
}

public sealed record DashboardDto
{
    public int AgentCount { get; init; }
    public int ProjectCount { get; init; }
    public int? AutomationCount { get; init; }
    public int? PendingApprovals { get; init; }
    public int ConnectedMcp { get; init; }
    public int GeneratedDocuments { get; init; }
    public IReadOnlyList<ProjectDto> RecentProjects { get; init; } = [];
    public IReadOnlyList<AgentDto> Agents { get; init; } = [];
}

/// <summary>A member of the organisation who can be given Kanban tasks.</summary>
public sealed record WorkspaceMemberDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    public bool IsSuspended { get; init; }
}

/// <summary>A Kanban card. <see cref="Status"/> is "todo", "in_progress", "blocked" or "done"; <see cref="Priority"/> 1 (low) to 3 (urgent).</summary>
public sealed record KanbanTaskDto
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    public string Status { get; init; } = "todo";
    public int Priority { get; init; }
    public string? ProjectId { get; init; }
    public Guid? AssigneeId { get; init; }
}

public sealed record CreateKanbanTaskRequest(string Title, string Description, string Status, int Priority, string? ProjectId, Guid? AssigneeId);

public sealed record UpdateKanbanTaskRequest(string Title, string Description, string Status, int Priority, string? ProjectId, Guid? AssigneeId);
