using System.Text.Json.Serialization;

namespace FenveTra.Contracts;

/// <summary>
/// One value per role; the other names that the client uses are aliases of the same value. The
/// order within each value makes Mono's ToString give the main name (User, Admin, SuperAdmin).
/// Sent and read as its name, e.g. "Admin".
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum UserRole
{
    StandardUser = 0,
    Agent = 0,
    User = 0,
    Collaborator = 1,
    GroupAdmin = 2,
    Admin = 3,
    Administrator = Admin,
    OrganizationAdmin = Admin,
    Owner = Admin,
    SuperAdministrator = 4,
    SuperAdmin = 4,
    PlatformAdmin = 4,
}

/// <summary>A model that an account may use in the chat, with its reasoning effort.</summary>
public sealed record UserModelAssignmentDto(string ModelId, string? ReasoningEffort);

/// <summary>A working directory that the server exposes to the account.</summary>
public sealed record WorkingDirectoryDto(string Path);

public sealed record UserDto
{
    public Guid Id { get; init; }
    public string Email { get; init; } = "";
    public string FirstName { get; init; } = "";
    public string LastName { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Username { get; init; } = "";
    public string WindowsUsername { get; init; } = "";
    public string UserPrincipalName { get; init; } = "";
    public string? PhoneNumber { get; init; }
    public string? OrganizationName { get; init; }
    public UserRole Role { get; init; }
    public bool IsAdministrator { get; init; }
    public bool IsSuspended { get; init; }
    public bool MustChangePassword { get; init; }
    public bool LocalAccessVerified { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? PrivilegesValidUntilUtc { get; init; }

    // Permissions and limits
    public bool CanManageAutomations { get; init; }
    public bool CanManageMcp { get; init; }
    public bool CanManagePlugins { get; init; }
    public int MaxAgents { get; init; }
    public int SeatsInUse { get; init; }
    public long? MonthlyTokenLimit { get; init; }
    public string[]? AssignedAgentIds { get; init; }
    public string? CurrentWorkspaceId { get; init; }

    // Models
    public IReadOnlyList<UserModelAssignmentDto>? AllowedModels { get; init; }
    public string? ModelId { get; init; }
    public string? ReasoningEffort { get; init; }

    // Billing
    public string? Plan { get; init; }
    public bool BillingEnabled { get; init; }
    public string? BillingPlan { get; init; }
    public decimal MonthlyAmount { get; init; }
    public string? BillingCurrency { get; init; }
    public string BillingStatus { get; init; } = "";
    public DateTimeOffset? SubscriptionStartedAt { get; init; }
    public DateTimeOffset? SubscriptionExpiresAt { get; init; }

    // Session diagnostics
    public bool LlmAgentEnabled { get; init; }
    public string? Server { get; init; }
    public string? DiagnosticEnvironment { get; init; }
    public WorkingDirectoryDto[] WorkingDirectories { get; init; } = [];
    public string[]? DirectoryAssignments { get; init; }
}

/// <summary>A user of the administration list with their activity and token usage.</summary>
public sealed record AdminUserStatsDto
{
    public UserDto User { get; init; } = new();
    public int AgentsCreated { get; init; }
    public int GroupsCreated { get; init; }
    public int TasksAssigned { get; init; }
    public int TasksInProgress { get; init; }
    public int TasksCompleted { get; init; }
    public int Runs { get; init; }
    public int MeteredRuns { get; init; }
    public int UnmeteredRuns { get; init; }
    public int FailedRuns { get; init; }
    // Null when no run returned a usage figure.
    public long? InputTokens { get; init; }
    public long? OutputTokens { get; init; }
    public long? TotalTokens { get; init; }
    public DateTimeOffset? LastActivity { get; init; }
    public UsageWindowDto? Last30Days { get; init; }
    public IReadOnlyList<ModelUsageDto>? UsageByModel { get; init; }
}

/// <summary>Token usage over a sliding window.</summary>
public sealed record UsageWindowDto
{
    public long? TotalTokens { get; init; }
    public int Runs { get; init; }
    public int MeteredRuns { get; init; }
    public int UnmeteredRuns { get; init; }
    public int FailedRuns { get; init; }
}

/// <summary>Token usage of one model.</summary>
public sealed record ModelUsageDto
{
    public string? ModelId { get; init; }
    public long? InputTokens { get; init; }
    public long? OutputTokens { get; init; }
    public long? TotalTokens { get; init; }
    public int Runs { get; init; }
    public int MeteredRuns { get; init; }
    public int UnmeteredRuns { get; init; }
}

/// <summary>A model of the Hermes catalogue that can be assigned to an account.</summary>
public sealed record ModelCatalogEntryDto
{
    public string Id { get; init; } = "";
    public string? ResolvedModel { get; init; }
    public bool IsDefault { get; init; }
}

public sealed record CreateUserRequest(
    string FirstName,
    string LastName,
    string Email,
    string Password,
    UserRole Role,
    int MaxAgents,
    IReadOnlyList<string> AssignedAgentIds,
    string? PhoneNumber);

/// <summary>Creates an account or updates the one with the same e-mail.</summary>
public sealed record CreateOrUpdateUserRequest(
    string WindowsUsername,
    string UserPrincipalName,
    string DisplayName,
    string Email,
    UserRole Role,
    bool IsActive,
    DateTimeOffset? PrivilegesValidUntilUtc,
    int MaxAgents,
    IReadOnlyList<string> AssignedAgentIds);

public sealed record UpdateManagedUserRequest(UserRole Role, int MaxAgents, IReadOnlyList<string> AssignedAgentIds);

/// <summary>A null <paramref name="MonthlyTokenLimit"/> means no monthly ceiling.</summary>
public sealed record ConfigureUserAccessRequest(
    string PhoneNumber,
    long? MonthlyTokenLimit,
    bool CanManageAutomations,
    bool CanManageMcp,
    bool CanManagePlugins);

public sealed record ConfigureUserModelsRequest(IReadOnlyList<UserModelAssignmentDto> Models);

public sealed record SetUserSuspensionRequest(bool IsSuspended);

public sealed record AdminPasswordResetResponse(string TemporaryPassword);

/// <summary>Bounds of an account's agent capacity.</summary>
public static class MemberSeatPolicy
{
    public const int MinimumPaidSeats = 1;
    public const int UnlimitedSeatLimit = 1000;
}
