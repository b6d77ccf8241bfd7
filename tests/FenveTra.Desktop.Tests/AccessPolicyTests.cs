using FenveTra.Contracts;

namespace FenveTra.Desktop.Tests;

/// <summary>
/// CanCreateAgentFor takes the actor, the target account and the target's current agent count.
/// These cases show the rule: the actor must be an Admin or GroupAdmin, and the count must stay
/// below the target's MaxAgents.
/// </summary>
public sealed class DesktopManagedAgentPolicyTests
{
    private static readonly UserDto Admin = new() { Id = Guid.NewGuid(), Role = UserRole.Admin };
    private static readonly UserDto Target = new() { Id = Guid.NewGuid(), Role = UserRole.User, MaxAgents = 3 };

    [Fact]
    public void Admin_or_group_admin_may_add_agents_below_the_target_limit_only()
    {
        Assert.True(DesktopManagedAgentPolicy.CanCreateAgentFor(Admin, Target, 2));
        Assert.True(DesktopManagedAgentPolicy.CanCreateAgentFor(Admin with { Role = UserRole.GroupAdmin }, Target, 0));
        // Target.MaxAgents is 3. A count of 2 still allows one more agent, while 3 is already at
        // the limit and is refused.
        Assert.False(DesktopManagedAgentPolicy.CanCreateAgentFor(Admin, Target, 3));
    }

    [Fact]
    public void Refuses_an_unfit_actor_count_or_target()
    {
        Assert.False(DesktopManagedAgentPolicy.CanCreateAgentFor(null, Target, 0));
        Assert.False(DesktopManagedAgentPolicy.CanCreateAgentFor(Admin with { IsSuspended = true }, Target, 0));
        // A negative count is refused rather than treated as being below the limit.
        Assert.False(DesktopManagedAgentPolicy.CanCreateAgentFor(Admin, Target, -1));
        Assert.False(DesktopManagedAgentPolicy.CanCreateAgentFor(Admin with { Role = UserRole.Collaborator }, Target, 0));
        // An actor and a target with the same Id are refused, even when the actor is an
        // administrator.
        Assert.False(DesktopManagedAgentPolicy.CanCreateAgentFor(Admin, Target with { Id = Admin.Id }, 0));
        Assert.False(DesktopManagedAgentPolicy.CanCreateAgentFor(Admin, Target with { Role = UserRole.Collaborator }, 0));
        Assert.False(DesktopManagedAgentPolicy.CanCreateAgentFor(Admin, Target with { IsSuspended = true }, 0));
    }
}

public sealed class DesktopModelAssignmentPolicyTests
{
    private static UserModelAssignmentDto Model(string id, string? effort = null) => new(id, effort);

    /// <summary>
    /// GetCurrentAssignments keeps up to three models from AllowedModels and ignores the single
    /// ModelId while any of them is non-blank.
    /// </summary>
    [Fact]
    public void Current_assignments_keep_the_first_three_non_blank_models()
    {
        // The whitespace entry is skipped and does not use one of the three places, so "d" is the
        // entry that gets dropped.
        var user = new UserDto { AllowedModels = [Model(" "), Model("a"), Model("b"), Model("c"), Model("d")], ModelId = "legacy" };
        Assert.Equal(["a", "b", "c"], DesktopModelAssignmentPolicy.GetCurrentAssignments(user).Select(item => item.ModelId));
    }

    [Fact]
    public void Current_assignments_fall_back_to_the_single_model_then_to_none()
    {
        // Only when no allowed model is non-blank does ModelId become the single assignment, and
        // ReasoningEffort goes with it. A blank ModelId then gives no assignment at all.
        Assert.Equal([Model("legacy", "high")], DesktopModelAssignmentPolicy.GetCurrentAssignments(new UserDto { AllowedModels = [Model("")], ModelId = "legacy", ReasoningEffort = "high" }));
        Assert.Empty(DesktopModelAssignmentPolicy.GetCurrentAssignments(new UserDto { ModelId = " " }));
    }

    [Fact]
    public void Chat_model_is_the_exact_selection_or_the_first_assignment()
    {
        var user = new UserDto { AllowedModels = [Model("a"), Model("b")] };
        Assert.Equal("b", DesktopModelAssignmentPolicy.ResolveChatModelId(user, "b"));
        // The selection is matched case-sensitively. "B" finds nothing, so the first assignment is
        // used.
        Assert.Equal("a", DesktopModelAssignmentPolicy.ResolveChatModelId(user, "B"));
        Assert.Null(DesktopModelAssignmentPolicy.ResolveChatModelId(new UserDto(), "a"));
        Assert.Null(DesktopModelAssignmentPolicy.ResolveChatModelId(null, "a"));
    }

    [Fact]
    public void Building_assignments_trims_and_drops_empty_slots()
    {
        // Null and blank slots are dropped and the id is trimmed, while the effort is kept. On
        // success the error is an empty string, not null.
        Assert.True(DesktopModelAssignmentPolicy.TryBuildAssignments([null, Model(" a ", "low"), Model(" ")], out var assignments, out var error));
        Assert.Equal([Model("a", "low")], assignments);
        Assert.Equal("", error);
    }

    [Fact]
    public void Building_assignments_refuses_more_than_three_slots()
    {
        // The limit counts slots before empty ones are dropped, so one model plus three nulls is
        // refused. No partial result comes back.
        Assert.False(DesktopModelAssignmentPolicy.TryBuildAssignments([Model("a"), null, null, null], out var assignments, out var error));
        Assert.Empty(assignments);
        Assert.Equal("Un compte peut utiliser au maximum 3 modèles.", error);
    }

    [Fact]
    public void Building_assignments_refuses_a_duplicate_after_trimming_ignoring_case()
    {
        // " GPT " and "gpt" count as duplicates because the check trims first and ignores case.
        Assert.False(DesktopModelAssignmentPolicy.TryBuildAssignments([Model("gpt"), Model(" GPT ")], out _, out var error));
        Assert.Equal("Chaque modèle doit être différent. Retire le doublon ou choisis un autre modèle.", error);
    }
}

public sealed class DesktopIntegrationAccessPolicyTests
{
    /// <summary>
    /// The granted flag sets both CanManageAutomations and CanManageMcp, which is why the plugin
    /// test can show that the plugin grant is a separate flag.
    /// </summary>
    private static UserDto User(UserRole role, bool granted = false, bool suspended = false)
        => new() { Role = role, CanManageAutomations = granted, CanManageMcp = granted, IsSuspended = suspended };

    [Fact]
    public void Automations_are_open_to_administrators_and_collaborators_and_to_users_with_the_grant()
    {
        Assert.True(DesktopIntegrationAccessPolicy.CanManageAutomations(User(UserRole.Admin)));
        Assert.True(DesktopIntegrationAccessPolicy.CanManageAutomations(User(UserRole.Collaborator)));
        Assert.True(DesktopIntegrationAccessPolicy.CanManageAutomations(User(UserRole.User, granted: true)));
        Assert.False(DesktopIntegrationAccessPolicy.CanManageAutomations(User(UserRole.User)));
        // Suspension overrides every role, including Admin.
        Assert.False(DesktopIntegrationAccessPolicy.CanManageAutomations(User(UserRole.Admin, suspended: true)));
        Assert.False(DesktopIntegrationAccessPolicy.CanManageAutomations(null));
    }

    [Fact]
    public void Mcp_needs_the_grant_for_collaborators_and_users_but_not_administrators()
    {
        Assert.True(DesktopIntegrationAccessPolicy.CanManageMcp(User(UserRole.Admin)));
        Assert.True(DesktopIntegrationAccessPolicy.CanManageMcp(User(UserRole.Collaborator, granted: true)));
        Assert.False(DesktopIntegrationAccessPolicy.CanManageMcp(User(UserRole.Collaborator)));
        // GroupAdmin is refused MCP even with the grant, unlike Collaborator and User.
        Assert.False(DesktopIntegrationAccessPolicy.CanManageMcp(User(UserRole.GroupAdmin, granted: true)));
        Assert.False(DesktopIntegrationAccessPolicy.CanManageMcp(User(UserRole.User, granted: true, suspended: true)));
        Assert.False(DesktopIntegrationAccessPolicy.CanManageMcp(null));
    }

    [Fact]
    public void Plugins_read_their_own_grant()
    {
        Assert.False(DesktopIntegrationAccessPolicy.CanManagePlugins(User(UserRole.User, granted: true)));
        Assert.True(DesktopIntegrationAccessPolicy.CanManagePlugins(new UserDto { Role = UserRole.User, CanManagePlugins = true }));
    }
}
