// Stand-in for the FenveTra API (not the product's server): the workspace collections of the
// in-memory state — projects and the organisation's project workflow, the shared Kanban board,
// scheduled jobs and per-user notifications — and the helpers other areas call (Notify).
using FenveTra.Contracts;

namespace FenveTra.Api.State;

public sealed partial class ApiState
{
    public List<Project> Projects { get; private set; } = [];
    /// <summary>The allowed stage changes of a project; the defaults until an admin saves another set.</summary>
    public List<ProjectTransitionDto> ProjectWorkflow { get; private set; } = [.. ProjectWorkflowDefaults.Create().AllowedTransitions];
    public List<KanbanTask> KanbanTasks { get; private set; } = [];
    public List<AutomationJob> Automations { get; private set; } = [];
    public List<Notification> Notifications { get; private set; } = [];

    /// <summary>Called by the constructor with the seed file.</summary>
    private void LoadWorkspaceSeed(SeedFile seed)
    {
        Projects = seed.Projects ?? [];
        if (seed.ProjectWorkflow is { Count: > 0 } workflow) ProjectWorkflow = workflow;
        KanbanTasks = seed.KanbanTasks ?? [];
        Automations = seed.Automations ?? [];
        Notifications = seed.Notifications ?? [];
    }

    /// <summary>Adds an unread notification for the account (other areas call this too).</summary>
    public Notification Notify(Guid userId, string title, string message)
    {
        var notification = new Notification
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            Title = title,
            Message = message,
            CreatedAt = DateTimeOffset.UtcNow,
        };
        lock (Sync) Notifications.Add(notification);
        return notification;
    }

    public Project? FindProject(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        lock (Sync) return Projects.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.Ordinal));
    }

    /// <summary>Whether the organisation's workflow allows a project to go from one stage to the other.</summary>
    public bool IsProjectTransitionAllowed(ProjectStatus from, ProjectStatus to)
    {
        lock (Sync) return ProjectWorkflow.Any(t => t.From == from && t.To == to);
    }

    /// <summary>Projects waiting at the review stage (the dashboard's "À vérifier" and the approvals page).</summary>
    public int CountProjectsAwaitingReview()
    {
        lock (Sync) return Projects.Count(p => p.Status == ProjectStatus.NeedsReview);
    }
}
