// Stand-in for the FenveTra API (not the product's server): state records → contract DTOs.
using FenveTra.Api.State;
using FenveTra.Contracts;

namespace FenveTra.Api.Routes;

public static class Dtos
{
    public static UserDto ToDto(this Account account, ApiState state)
    {
        var userName = account.Email.Split('@')[0];
        return new UserDto
        {
            Id = account.Id,
            Email = account.Email,
            FirstName = account.FirstName,
            LastName = account.LastName,
            DisplayName = $"{account.FirstName} {account.LastName}".Trim(),
            Username = userName,
            WindowsUsername = userName,
            UserPrincipalName = account.Email,
            PhoneNumber = account.PhoneNumber,
            OrganizationName = state.Organization.Name,
            Role = account.Role,
            IsAdministrator = account.Role is UserRole.Admin or UserRole.SuperAdmin,
            IsSuspended = account.IsSuspended,
            MustChangePassword = account.MustChangePassword,
            CreatedAt = account.CreatedAt,
            CanManageAutomations = account.CanManageAutomations,
            CanManageMcp = account.CanManageMcp,
            CanManagePlugins = account.CanManagePlugins,
            MaxAgents = account.MaxAgents,
            MonthlyTokenLimit = account.MonthlyTokenLimit,
            AssignedAgentIds = [.. account.AssignedAgentIds],
            AllowedModels = [.. account.AllowedModels],
            ModelId = account.AllowedModels.FirstOrDefault()?.ModelId,
            ReasoningEffort = account.AllowedModels.FirstOrDefault()?.ReasoningEffort,
            Plan = state.License.Plan,
            BillingEnabled = account.Billing?.Enabled ?? false,
            BillingPlan = account.Billing?.Plan,
            MonthlyAmount = account.Billing?.MonthlyAmount ?? 0m,
            BillingCurrency = account.Billing?.Currency,
            BillingStatus = account.Billing?.StatusAt(DateTimeOffset.UtcNow) ?? "",
            SubscriptionStartedAt = account.Billing?.StartedAt,
            SubscriptionExpiresAt = account.Billing?.ExpiresAt,
        };
    }
}
