// Stand-in for the FenveTra API (not the product's server): the workspace area — dashboard,
// workspace members and notifications here; projects, Kanban and automations in the
// Workspace*Routes files beside it. Who may do what follows the desktop client's own gates.
using FenveTra.Api.Infrastructure;
using FenveTra.Api.State;
using FenveTra.Contracts;

namespace FenveTra.Api.Routes;

public static class WorkspaceRoutes
{
    /// <summary>How many projects the dashboard lists under "Progression des projets".</summary>
    private const int RecentProjectCount = 6;

    public static void MapWorkspaceRoutes(this RouteGroupBuilder api)
    {
        api.MapGet("/dashboard", Dashboard);
        api.MapGet("/workspace/members", Members);
        api.MapGet("/notifications", Notifications);
        api.MapProjectRoutes();
        api.MapKanbanRoutes();
        api.MapAutomationRoutes();
    }

    private static IResult Dashboard(Caller caller, ApiState state)
    {
        var account = caller.Account;
        lock (state.Sync)
        {
            var agents = state.AgentsVisibleTo(account);
            var dashboard = new DashboardDto
            {
                AgentCount = agents.Count,
                ProjectCount = state.Projects.Count,
                // Null (shown as "—") for an account that may not manage scheduled jobs.
                AutomationCount = WorkspaceAutomationRoutes.CanManageAutomations(account)
                    ? WorkspaceAutomationRoutes.VisibleJobs(state, account).Count()
                    : null,
                PendingApprovals = state.CountProjectsAwaitingReview(),
                ConnectedMcp = state.CountConnectedMcpServers(),
                GeneratedDocuments = state.CountDocuments(),
                RecentProjects = state.Projects
                    .OrderByDescending(p => p.UpdatedAt)
                    .Take(RecentProjectCount)
                    .Select(p => p.ToDto())
                    .ToList(),
                Agents = agents.Select(a => a.ToAgentDto()).ToList(),
            };
            return Results.Json(dashboard);
        }
    }

    /// <summary>The people of the organisation who can be given Kanban tasks.</summary>
    private static IResult Members(ApiState state)
    {
        lock (state.Sync)
            return Results.Json(state.Accounts
                .Select(a => new WorkspaceMemberDto { Id = a.Id, Name = MemberName(a), IsSuspended = a.IsSuspended })
                .OrderBy(m => m.Name, StringComparer.CurrentCulture)
                .ToList());
    }

    public static string MemberName(Account account)
    {
        var name = $"{account.FirstName} {account.LastName}".Trim();
        return name.Length > 0 ? name : account.Email;
    }

    /// <summary>
    /// The caller's notifications, newest first, with the read state they had before this call;
    /// the unread ones are then marked read (the desktop page is where they are read).
    /// </summary>
    private static IResult Notifications(Caller caller, ApiState state, HttpContext http)
    {
        lock (state.Sync)
        {
            var mine = state.Notifications
                .Where(n => n.UserId == caller.Account.Id)
                .OrderByDescending(n => n.CreatedAt)
                .ToList();
            var result = mine.Select(n => new NotificationDto(n.Id, n.Title, n.Message, n.CreatedAt, n.Read)).ToList();
            var unread = mine.Where(n => !n.Read).ToList();
            if (unread.Count > 0)
            {
                foreach (var notification in unread) notification.Read = true;
                state.AddAudit("Notifications", "Notifications lues", caller.Account, null, caller.Account.Email,
                    $"{unread.Count} notification(s) marquée(s) comme lue(s)", http);
            }
            return Results.Json(result);
        }
    }
}
