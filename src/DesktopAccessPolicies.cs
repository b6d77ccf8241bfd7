/*
 * Decides, from the user records, whether an administrator may add an agent for an account, which
 * models (at most three) an account may use, and whether a set of edited model slots is valid.
 * GetCurrentAssignments prefers the AllowedModels list and falls back to the single ModelId.
 * ResolveChatModelId picks the model for a chat from that result, and TryBuildAssignments
 * validates the slots that produce such a list.
 */
using FenveTra.Contracts;

namespace FenveTra.Desktop;

/// <summary>Politique testable de l'action « Ajouter un agent » côté administration.</summary>
public static class DesktopManagedAgentPolicy
{
    public static bool CanCreateAgentFor(UserDto? actor, UserDto target, int agentsCreated)
    {
        // A negative count is treated as invalid input and refused rather than counted as room
        // left.
        if (actor is null || actor.IsSuspended || agentsCreated < 0) return false;
        if (actor.Role is not (UserRole.Admin or UserRole.GroupAdmin)) return false;
        // An actor cannot target their own account, and only an active account with the plain User
        // role can receive agents.
        if (actor.Id == target.Id || target.Role != UserRole.User || target.IsSuspended) return false;
        // For example, with MaxAgents 3, two created agents allow one more and three do not;
        // MaxAgents 0 never allows one.
        return agentsCreated < target.MaxAgents;
    }
}

/// <summary>Lit et compose les modèles autorisés, en conservant le modèle unique comme secours de compatibilité.</summary>
public static class DesktopModelAssignmentPolicy
{
    public const int MaximumModels = 3;

    public static IReadOnlyList<UserModelAssignmentDto> GetCurrentAssignments(UserDto user)
    {
        // Blank entries are removed before Take, so they do not use up a slot; any valid entries
        // past the third are dropped without error.
        var designated = (user.AllowedModels ?? Array.Empty<UserModelAssignmentDto>())
            .Where(item => !string.IsNullOrWhiteSpace(item.ModelId))
            .Take(MaximumModels)
            .ToArray();
        if (designated.Length > 0) return designated;
        // The fallback builds one assignment from ModelId and ReasoningEffort, and gives an empty
        // list when neither source names a model.
        return string.IsNullOrWhiteSpace(user.ModelId)
            ? Array.Empty<UserModelAssignmentDto>()
            : new[] { new UserModelAssignmentDto(user.ModelId, user.ReasoningEffort) };
    }

    public static string? ResolveChatModelId(UserDto? user, string? selectedModelId)
    {
        if (user is null) return null;
        var assignments = GetCurrentAssignments(user);
        if (assignments.Count == 0) return null;
        // The match is ordinal and case-sensitive; a null, unknown or differently cased selection
        // falls back to the first assignment.
        return assignments.FirstOrDefault(item => string.Equals(item.ModelId, selectedModelId, StringComparison.Ordinal))?.ModelId
            ?? assignments[0].ModelId;
    }

    public static bool TryBuildAssignments(
        IReadOnlyList<UserModelAssignmentDto?> slots,
        out IReadOnlyList<UserModelAssignmentDto> assignments,
        out string error)
    {
        // Set before any check so that a failing call still returns an empty list.
        assignments = Array.Empty<UserModelAssignmentDto>();
        // The count includes empty slots, so four slots with one left blank are still refused.
        if (slots.Count > MaximumModels)
        {
            error = $"Un compte peut utiliser au maximum {MaximumModels} modèles.";
            return false;
        }
        var filled = slots
            .Where(item => item is not null && !string.IsNullOrWhiteSpace(item.ModelId))
            .Select(item => new UserModelAssignmentDto(item!.ModelId.Trim(), item.ReasoningEffort))
            .ToArray();
        // Names are trimmed and then compared ignoring case, so "abc" and " ABC " count as the
        // same model.
        if (filled.Select(item => item.ModelId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != filled.Length)
        {
            error = "Chaque modèle doit être différent. Retire le doublon ou choisis un autre modèle.";
            return false;
        }
        assignments = filled;
        error = string.Empty;
        return true;
    }
}
