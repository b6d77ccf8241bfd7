/*
 * Grants automation, MCP and plugin management from a user's role and flags, always refusing null
 * or suspended users.
 */
using FenveTra.Contracts;

namespace FenveTra.Desktop;

public static class DesktopIntegrationAccessPolicy
{
    /// <summary>
    /// Admins and collaborators may always manage automations, while plain users need their flag.
    /// </summary>
    public static bool CanManageAutomations(UserDto? user)
        => user is not null && !user.IsSuspended &&
           (user.Role is UserRole.Admin or UserRole.Collaborator ||
            (user.Role == UserRole.User && user.CanManageAutomations));

    public static bool CanManageMcp(UserDto? user) => CanManage(user, user?.CanManageMcp == true);
    public static bool CanManagePlugins(UserDto? user) => CanManage(user, user?.CanManagePlugins == true);

    /// <summary>
    /// Only admins pass without the flag; users and collaborators need it.
    /// </summary>
    private static bool CanManage(UserDto? user, bool granted)
        => user is not null && !user.IsSuspended &&
           (user.Role == UserRole.Admin ||
            (user.Role is UserRole.User or UserRole.Collaborator && granted));
}
