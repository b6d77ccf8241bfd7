/*
 * Builds the administration page for user accounts from three server calls: user statistics,
 * agents and the public configuration. Only an explicit true `passwordRecoveryEnabled` flag
 * enables e-mail invitations. The page is stored in `_userPage` and the users in `_adminUsers`. It
 * gets summary metric cards, a search box wired to `ApplyUserFilter`, and one card per user,
 * sorted by name. Each card and its action buttons go through `AddUserActions`, and which buttons
 * appear depends on the caller's role compared with the target's. The filter runs once after every
 * card exists, and `CommitPage` is called last.
 */
using FenveTra.Contracts;
using System.Text.Json;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    private async Task LoadAdminUsersAsync()
    {
        // A null response becomes an empty list, so the counts, sums and loop below simply yield
        // zero cards instead of failing.
        var users = _adminUsers = await _api.GetAsync<List<AdminUserStatsDto>>("api/admin/users") ?? [];
        var agents = await _api.GetAsync<List<AgentDto>>("api/agents") ?? [];
        // Starts false so that any failure, a missing flag, or a non-boolean value such as the
        // string "true" leaves invitations disabled.
        var canSendInvitations = false;
        try
        {
            var publicConfig = await _api.GetAsync<JsonElement>("api/public/config");
            // The ValueKind check also covers a default `JsonElement` (Undefined), on which
            // `TryGetProperty` would throw.
            canSendInvitations = publicConfig.ValueKind == JsonValueKind.Object
                && publicConfig.TryGetProperty("passwordRecoveryEnabled", out var enabled)
                && enabled.ValueKind == JsonValueKind.True;
        }
        catch (Exception exception)
        {
            // The error is logged and not rethrown, so the rest of the page still loads with
            // invitations off.
            _logger.Error(exception, "État de configuration SMTP indisponible ; invitations désactivées par sécurité");
        }
        var page = _userPage = CreatePageStack();
        // If any user has unmetered runs in the last 30 days, the total is only a lower bound. For
        // example, 1200 + 300 tokens with one unmetered run displays "≥ 1 500", with the group
        // separator set by the current culture. Users without `Last30Days` add 0.
        var hasUnmeteredRuns = users.Any(user => user.Last30Days is { UnmeteredRuns: > 0 });
        var totalTokensLastMonth = users.Sum(user => user.Last30Days?.TotalTokens ?? 0);
        var metricRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 132, WrapContents = true, AutoSize = false, BackColor = Paper, Margin = new Padding(0, 8, 0, 18) };
        metricRow.Controls.Add(MetricCard("Utilisateurs", users.Count.ToString(), "Comptes enregistrés", Color.FromArgb(225, 243, 232)));
        // Active and suspended counts partition `users` on `IsSuspended`, so the two cards always
        // add up to the first card's total.
        metricRow.Controls.Add(MetricCard("Accès actifs", users.Count(user => !user.User.IsSuspended).ToString(), "Comptes autorisés", Color.FromArgb(231, 239, 252)));
        metricRow.Controls.Add(MetricCard("Suspendus", users.Count(user => user.User.IsSuspended).ToString(), "Accès révoqués", Color.FromArgb(250, 228, 224)));
        metricRow.Controls.Add(MetricCard("Tokens · 30 jours", hasUnmeteredRuns ? $"≥ {totalTokensLastMonth:N0}" : totalTokensLastMonth.ToString("N0"), hasUnmeteredRuns ? "Minimum connu · runs sans mesure séparés" : "Fenêtre glissante · Hermes", Color.FromArgb(250, 241, 222)));
        page.Controls.Add(metricRow);
        page.Controls.Add(WhiteCard("Administration des accès", "Création, rôles, suspension et usage par utilisateur. Les tokens sont lus depuis Hermes ; les runs sans usage retourné sont marqués non mesurés.", null));
        page.Controls.Add(WhiteCard("Invitations e-mail", canSendInvitations ? "SMTP est configuré. Les demandes d’invitation sont mises en file ; consultez le journal d’audit pour leur résultat." : "Désactivées : le serveur ne confirme pas une configuration SMTP valide. Configurez le service e-mail côté serveur avant l’envoi.", null));
        var create = MakeActionButton("＋  Créer un utilisateur"); create.Width = 230; create.Click += async (_, _) => await CreateUserAsync(); page.Controls.Add(create);
        _userSearch = new TextBox { Dock = DockStyle.Top, Height = 40, PlaceholderText = "Rechercher par nom, e-mail, organisation, téléphone ou rôle…", Font = new Font("Segoe UI", 10F), ForeColor = Ink, BackColor = Color.White, AccessibleName = "Rechercher un utilisateur" };
        _userSearchStatus = new Label { AutoSize = true, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), ForeColor = Muted, Padding = new Padding(2, 6, 0, 10) };
        page.Controls.Add(_userSearch); page.Controls.Add(_userSearchStatus);
        // The empty-state card is added alongside the search box, which stays visible even when
        // there are no users.
        if (users.Count == 0) page.Controls.Add(WhiteCard("Aucun compte", "Aucun utilisateur ne figure dans cette organisation."));
        // Wired before the cards are added. Typing only triggers filtering, and the explicit call
        // after the loop sets the initial state.
        _userSearch.TextChanged += (_, _) => ApplyUserFilter();
        // Sorts by first name, then last name, with the default culture-sensitive string
        // comparison.
        foreach (var item in users.OrderBy(x => x.User.FirstName).ThenBy(x => x.User.LastName))
        {
            var user = item.User;
            // A null count reads "Non mesuré". Otherwise "≥ " is prefixed when any run went
            // unmetered, e.g. InputTokens 5000 with UnmeteredRuns 1 shows "≥ 5 000".
            var inputTokens = item.InputTokens is { } input ? $"{(item.UnmeteredRuns > 0 ? "≥ " : "")}{input:N0}" : "Non mesuré";
            var outputTokens = item.OutputTokens is { } output ? $"{(item.UnmeteredRuns > 0 ? "≥ " : "")}{output:N0}" : "Non mesuré";
            var totalTokens = item.TotalTokens is { } total ? $"{(item.UnmeteredRuns > 0 ? "≥ " : "")}{total:N0}" : "Non mesuré";
            // The `is { }` pattern proves `Last30Days` non-null, so the inner `UnmeteredRuns`
            // access needs no null check.
            var monthTokens = item.Last30Days?.TotalTokens is { } month ? $"{(item.Last30Days.UnmeteredRuns > 0 ? "≥ " : "")}{month:N0}" : "Non mesuré";
            // Converted to local time and shown in the culture's short date/time format ("g").
            var lastActivity = item.LastActivity is { } last ? last.ToLocalTime().ToString("g") : "Aucune activité";
            var assignments = DesktopModelAssignmentPolicy.GetCurrentAssignments(user);
            // No assignments means the Hermes default applies. A null reasoning effort is shown as
            // left to the provider ("fournisseur").
            var modelsSummary = assignments.Count == 0
                ? "défaut Hermes"
                : string.Join(" · ", assignments.Select(assignment => $"{assignment.ModelId} ({assignment.ReasoningEffort ?? "fournisseur"})"));
            // One CRLF-separated line per model, each marking its own figures as lower bounds when
            // that model had unmetered runs.
            var usageByModel = item.UsageByModel is { Count: > 0 }
                ? string.Join("\r\n", item.UsageByModel.Select(usage => $"{usage.ModelId ?? "Modèle non renseigné"} : entrée {(usage.UnmeteredRuns > 0 ? "≥ " : "")}{usage.InputTokens?.ToString("N0") ?? "non mesuré"} / sortie {(usage.UnmeteredRuns > 0 ? "≥ " : "")}{usage.OutputTokens?.ToString("N0") ?? "non mesuré"} / total {(usage.UnmeteredRuns > 0 ? "≥ " : "")}{usage.TotalTokens?.ToString("N0") ?? "non mesuré"} tokens · {usage.MeteredRuns}/{usage.Runs} mesurés · {usage.UnmeteredRuns} sans mesure"))
                : "Aucune consommation enregistrée par modèle";
            // Selects the agents that `IsUserCustomAgent` ties to this user, sorted by name
            // ignoring case for stable display.
            var userAgents = agents
                .Where(agent => IsUserCustomAgent(user, agent))
                .OrderBy(agent => agent.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var managedAgentsSummary = userAgents.Length == 0
                ? "aucun profil personnalisé associé"
                : string.Join(" · ", userAgents.Select(agent => $"{agent.Icon} {agent.Name}"));
            // Admin and SuperAdmin roles override the Cron flag. For MCP and plugins only
            // SuperAdmin overrides, so an Admin's own flags still decide those.
            var automationSummary = user.Role is UserRole.Admin or UserRole.SuperAdmin ? "rôle admin" : user.CanManageAutomations ? "autorisé" : "non autorisé";
            var mcpSummary = user.Role == UserRole.SuperAdmin || user.CanManageMcp ? "autorisé" : "non autorisé";
            var pluginSummary = user.Role == UserRole.SuperAdmin || user.CanManagePlugins ? "autorisé" : "non autorisé";
            // Suspended accounts get a light red background; a null colour keeps the default card
            // colour.
            var card = WhiteCard(
                $"{(user.IsSuspended ? "⛔" : "●")}  {user.FirstName} {user.LastName}  ·  {user.Role}",
                $"{user.Email}\r\n{(user.IsSuspended ? "COMPTE SUSPENDU" : "Compte actif")} · Profils agents créés : {item.AgentsCreated}/{user.MaxAgents} · Équipes créées : {item.GroupsCreated}\r\nAgents associés : {managedAgentsSummary}\r\nDroits : Cron {automationSummary} · MCP {mcpSummary} · plugins {pluginSummary} · plafond {user.MonthlyTokenLimit?.ToString("N0") ?? "illimité"} tokens/mois\r\nFacturation : {(user.BillingEnabled ? $"{user.BillingPlan} · {user.MonthlyAmount:N2} {user.BillingCurrency} · {BillingStatusLabel(user.BillingStatus)} · début UTC {user.SubscriptionStartedAt?.ToUniversalTime().ToString("d") ?? "—"} · expiration UTC {user.SubscriptionExpiresAt?.ToUniversalTime().ToString("d") ?? "à renseigner"}" : "non activée")}\r\nModèles IA ({assignments.Count}/3) : {modelsSummary}\r\nTâches assignées : {item.TasksCompleted}/{item.TasksAssigned} terminées · {item.TasksInProgress} en cours\r\nRuns cumulés : {item.Runs} · mesurés : {item.MeteredRuns} · sans mesure : {item.UnmeteredRuns} · échecs : {item.FailedRuns}\r\nTokens cumulés entrée / sortie / total : {inputTokens} / {outputTokens} / {totalTokens}\r\nTokens par modèle :\r\n{usageByModel}\r\n30 jours UTC : {monthTokens} tokens · {item.Last30Days?.MeteredRuns ?? 0}/{item.Last30Days?.Runs ?? 0} mesurés · {item.Last30Days?.UnmeteredRuns ?? 0} sans mesure · {item.Last30Days?.FailedRuns ?? 0} échec(s)\r\nDernière activité : {lastActivity}",
                user.IsSuspended ? Color.FromArgb(255, 246, 243) : null);
            AddUserActions(user, card);
            // Your own account only gets an informational card. Otherwise buttons appear when the
            // target is not SuperAdmin and the caller is SuperAdmin, or the caller is Admin and
            // the target is a plain User. An Admin viewing another Admin gets the "Action
            // réservée" card, and so does a null `_api.User`.
            if (_api.User?.Id == user.Id) AddUserActions(user, WhiteCard("Compte courant", "Votre propre compte ne peut pas être suspendu depuis cette session."));
            else if (user.Role != UserRole.SuperAdmin && (_api.User?.Role == UserRole.SuperAdmin || (_api.User?.Role == UserRole.Admin && user.Role == UserRole.User)))
            {
                // Creating a managed agent is offered only for plain User targets, never for
                // Admins.
                if (user.Role == UserRole.User)
                {
                    var createAgent = MakeActionButton("Créer agent");
                    createAgent.Width = 150;
                    // Whether the button is enabled comes from the policy, while the tooltip text
                    // is derived here from suspension first, then the agent count against
                    // `MaxAgents`.
                    createAgent.Enabled = DesktopManagedAgentPolicy.CanCreateAgentFor(_api.User, user, item.AgentsCreated);
                    createAgent.AccessibleDescription = !user.IsSuspended
                        ? (item.AgentsCreated < user.MaxAgents ? "Crée un profil et l’attribue immédiatement à cet utilisateur." : $"La limite de {user.MaxAgents} profil(s) est atteinte.")
                        : "Réactivez le compte avant de lui créer un profil.";
                    // Captures `AgentsCreated` as it was when the page was built; the count only
                    // updates after a reload.
                    createAgent.Click += async (_, _) => await CreateManagedAgentAsync(user, item.AgentsCreated);
                    AddUserActions(user, createAgent);
                }
                var billing = MakeActionButton("Plan & facture"); billing.Width = 160; billing.Click += async (_, _) => await ConfigureUserBillingAsync(user); AddUserActions(user, billing);
                var limits = MakeActionButton("Droits & limites");
                limits.Width = 175;
                limits.AccessibleDescription = $"Configurer le plafond mensuel de tokens et les autorisations Cron, MCP et plugins de {user.FirstName} {user.LastName}.";
                limits.Click += async (_, _) => await ShowPermissionsDialogAsync(user);
                AddUserActions(user, limits);
                // The label shows current assignments against the policy maximum, e.g. "Modèles IA
                // · 2/3".
                var models = MakeActionButton($"Modèles IA · {assignments.Count}/{DesktopModelAssignmentPolicy.MaximumModels}");
                models.Width = 200;
                models.AccessibleDescription = $"Configurer jusqu’à {DesktopModelAssignmentPolicy.MaximumModels} modèles Hermes distincts et leur niveau de raisonnement pour {user.FirstName} {user.LastName}.";
                models.Click += async (_, _) => await ConfigureUserModelAsync(user);
                AddUserActions(user, models);
                var devices = MakeActionButton("Appareils de confiance"); devices.Width = 205; devices.Click += async (_, _) => await ShowAdminDevicesDialogAsync(user); AddUserActions(user, devices);
                var invitation = MakeActionButton("Envoyer invitation e-mail");
                invitation.Width = 210;
                // Requires both an active account and confirmed SMTP, matching the three-way
                // tooltip below.
                invitation.Enabled = !user.IsSuspended && canSendInvitations;
                invitation.AccessibleDescription = user.IsSuspended
                    ? "Compte suspendu ; réactivez-le pour envoyer une invitation."
                    : canSendInvitations
                        ? "Envoie un lien de changement de mot de passe à usage unique."
                        : "SMTP non configuré ; les invitations sont désactivées.";
                // The button itself is passed along with the user to the handler.
                invitation.Click += async (_, _) => await SendUserInvitationAsync(user, invitation);
                AddUserActions(user, invitation);
                var edit = MakeActionButton("Modifier rôle / quota"); edit.Width = 190; edit.Click += async (_, _) => await SaveUserAsync(user); AddUserActions(user, edit);
                var reset = MakeActionButton("Réinitialiser le mot de passe"); reset.Width = 230; reset.Click += async (_, _) => await ResetManagedUserPasswordAsync(user); AddUserActions(user, reset);
                // Label and green colour reflect the suspension state at build time; the same
                // button toggles whichever way applies.
                var action = MakeActionButton(user.IsSuspended ? "Réactiver l’accès" : "Suspendre l’accès"); action.Width = 190; if (user.IsSuspended) action.BackColor = Color.FromArgb(22, 119, 82);
                action.Click += async (_, _) => await SetUserSuspensionAsync(user, action); AddUserActions(user, action);
            }
            else AddUserActions(user, WhiteCard("Action réservée", "La modification et la suspension des comptes privilégiés sont réservées au SuperAdmin."));
        }
        // Run once after every card exists, because TextChanged has not fired for the freshly
        // created, empty search box.
        ApplyUserFilter();
        // Committed only after every control has been added.
        CommitPage(page);
    }
}
