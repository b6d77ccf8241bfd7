// Stand-in for the FenveTra API (not the product's server): the records of the workspace area —
// projects and their workflow, Kanban tasks, scheduled jobs (automations) and notifications. The
// seed file fills them through the SeedFile properties of the same names.
using FenveTra.Contracts;

namespace FenveTra.Api.State;

public sealed class Project
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public ProjectStatus Status { get; set; }
    public int ProgressPercent { get; set; }
    /// <summary>False for the read-only examples that come with the organisation.</summary>
    public bool IsCustom { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>A card of the organisation's shared Kanban board.</summary>
public sealed class KanbanTask
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>todo, in_progress, blocked or done.</summary>
    public string Status { get; set; } = "todo";
    /// <summary>1 (low), 2 (normal) or 3 (urgent).</summary>
    public int Priority { get; set; } = 2;
    public string? ProjectId { get; set; }
    public Guid? AssigneeId { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>A scheduled job of the automation scheduler, owned by the account that created it.</summary>
public sealed class AutomationJob
{
    public string Id { get; set; } = "";
    public Guid OwnerId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>A five-field cron expression or "every N m|h|d".</summary>
    public string Schedule { get; set; } = "";
    public string Prompt { get; set; } = "";
    /// <summary>local or origin.</summary>
    public string Deliver { get; set; } = "local";
    public bool Enabled { get; set; } = true;
    /// <summary>Status of the last run (ok / error), null before the first run.</summary>
    public string? LastStatus { get; set; }
    public List<AutomationRun> Runs { get; set; } = [];
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>One run of a scheduled job.</summary>
public sealed class AutomationRun
{
    public Guid Id { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset FinishedAt { get; set; }
    /// <summary>manual or schedule.</summary>
    public string Trigger { get; set; } = "manual";
    public Guid? TriggeredByUserId { get; set; }
    public string Status { get; set; } = "ok";
    public string Output { get; set; } = "";
}

public sealed class Notification
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public bool Read { get; set; }
}
