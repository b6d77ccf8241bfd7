// Stand-in for the FenveTra API (not the product's server): the records of the in-memory state.
// The seed file (seed.json) is read straight into these classes; later areas add their own.
using FenveTra.Contracts;

namespace FenveTra.Api.State;

public sealed class Organization
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Whether the server can send invitation / recovery e-mails (the stand-in has no SMTP).</summary>
    public bool PasswordRecoveryEnabled { get; set; }
}

public sealed class License
{
    public string Plan { get; set; } = "";
    public int MaxUsers { get; set; }
    /// <summary>Devices allowed per account.</summary>
    public int MaxDevices { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }

    public bool IsExpired(DateTimeOffset now) => ExpiresAt <= now;
}

public sealed class PasswordHash
{
    public string Salt { get; set; } = "";
    public string Hash { get; set; } = "";
    public int Iterations { get; set; }
}

public sealed class BillingAccount
{
    public bool Enabled { get; set; }
    public string? Plan { get; set; }
    public decimal MonthlyAmount { get; set; }
    public string? Currency { get; set; }
    /// <summary>The seed's label only: the status in force is computed from the paid dates (BillingRules.StatusAt).</summary>
    public string Status { get; set; } = "awaiting_payment";
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
}

public sealed class Account
{
    public Guid Id { get; set; }
    public string Email { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public UserRole Role { get; set; }
    public PasswordHash Password { get; set; } = new();
    public bool MustChangePassword { get; set; }
    public bool IsSuspended { get; set; }
    public string? PhoneNumber { get; set; }
    public int MaxAgents { get; set; }
    public long? MonthlyTokenLimit { get; set; }
    public bool CanManageAutomations { get; set; }
    public bool CanManageMcp { get; set; }
    public bool CanManagePlugins { get; set; }
    public List<string> AssignedAgentIds { get; set; } = [];
    /// <summary>The models the account may use in the chat (at most three, from the catalogue).</summary>
    public List<UserModelAssignmentDto> AllowedModels { get; set; } = [];
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>The account's own billing (null: not billed, e.g. the platform's SuperAdmin).</summary>
    public BillingAccount? Billing { get; set; }
}

/// <summary>A device an account has signed in from (the id is the client's stable device id).</summary>
public sealed class Device
{
    public Guid Id { get; set; }
    public Guid AccountId { get; set; }
    public string Name { get; set; } = "";
    public DateTimeOffset FirstSeenAt { get; set; }
    public DateTimeOffset LastLoginAt { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }
    public bool IsActive => RevokedAt is null;
}

/// <summary>A bearer session. Only the SHA-256 of the token is kept.</summary>
public sealed class Session
{
    public string TokenHash { get; set; } = "";
    public Guid AccountId { get; set; }
    public Guid DeviceId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }
}

public sealed class Agent
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "";
    public string? Description { get; set; }
    public string? Status { get; set; }
    public string? Model { get; set; }
    public int SkillCount { get; set; }
    public int ActiveTasks { get; set; }
    public DateTimeOffset? LastActivity { get; set; }
    public bool IsCustom { get; set; }
    public Guid? CreatedByUserId { get; set; }
}

/// <summary>One line of the audit journal.</summary>
public sealed record AuditEntry(
    Guid Id,
    DateTimeOffset Timestamp,
    string Category,
    string Action,
    Guid? ActorId,
    string Actor,
    string? Target,
    string? Detail,
    string? IpAddress,
    string CorrelationId);

/// <summary>The shape of seed.json.</summary>
public sealed class SeedFile
{
    public Organization Organization { get; set; } = new();
    public License License { get; set; } = new();
    public List<Account> Accounts { get; set; } = [];
    public List<Agent> Agents { get; set; } = [];
    public List<BillingInvoice>? Invoices { get; set; }
    public BillingSettings? BillingSettings { get; set; }
    public List<ModelCatalogEntry>? ModelCatalog { get; set; }
    public List<Project>? Projects { get; set; }
    public List<ProjectTransitionDto>? ProjectWorkflow { get; set; }
    public List<KanbanTask>? KanbanTasks { get; set; }
    public List<AutomationJob>? Automations { get; set; }
    public List<Notification>? Notifications { get; set; }
    public List<AgentGroup>? Groups { get; set; }
    public List<SeedDocument>? Documents { get; set; }
    public IntegrationsSeed? Integrations { get; set; }
}
