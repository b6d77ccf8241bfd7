/*
 * Handles page switching on the dashboard and the admin dialog that creates a user account.
 * NavigateAsync gives each switch an id from _navigationLoads and cancels the previous page's
 * token source. It then resets the sidebar and page host and awaits the loader chosen by the page
 * key. Cleanup applies only while that id is still current, so a later switch wins over a slower
 * earlier one. CreateUserAsync gathers fields in a modal dialog, posts them, and on success reuses
 * NavigateAsync to reopen the users page.
 */
using FenveTra.Contracts;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    private async Task NavigateAsync(string key)
    {
        // The IsCurrent checks below compare against this id, so a load that finishes after a
        // newer navigation leaves the newer page's state alone.
        var navigationId = _navigationLoads.Begin();
        // The previous context value is saved so the finally block restores it, even when the
        // method returns early from inside the try.
        var previousNavigationId = _navigationContext.Value;
        _navigationContext.Value = navigationId;
        try
        {
            // The new token source is installed before the old one is cancelled and disposed, so
            // later reads of _navigationCancellation see the fresh one. The null checks cover the
            // very first navigation.
            var cancellation = _navigationCancellation; _navigationCancellation = new CancellationTokenSource(); cancellation?.Cancel(); cancellation?.Dispose(); _currentPageKey = key; StopDictation(true);
            // Resize handlers are tied to the page being left; unhooking them stops them from
            // firing once the host is cleared for the new page.
            if (_auditLayoutResizeHandler is not null)
            {
                _pageHost.SizeChanged -= _auditLayoutResizeHandler;
                _auditLayoutResizeHandler = null;
            }
            if (_pageLayoutResizeHandler is not null)
            {
                _pageHost.SizeChanged -= _pageLayoutResizeHandler;
                _pageLayoutResizeHandler = null;
            }
            foreach (var button in _navigation)
            {
                // Buttons match on their Tag text with ordinal comparison, so the key must equal
                // the Tag exactly; a null Tag never matches.
                var selected = string.Equals(button.Tag?.ToString(), key, StringComparison.Ordinal);
                button.BackColor = selected ? SidebarSurface : Sidebar;
                button.ForeColor = selected ? Color.White : Color.FromArgb(220, 233, 226);
            }
            ClearPageHost(); _pageTitle.Text = key; _pageSubtitle.Text = PageDescription(key);
            BeginLoadingPage(key, navigationId);
            var staleNavigation = false;
            // Keys must match exactly, including the typographic apostrophes; an unknown key shows
            // a placeholder instead of throwing.
            try { switch (key) { case "Tableau de bord": await LoadDashboardAsync(); break; case "Notifications": await LoadNotificationsPageAsync(); break; case "Facturation": await LoadBillingPageAsync(); break; case "Chat IA": await BuildChatPageAsync(); break; case "Mes Agents": await LoadAgentsPageAsync(); break; case "Projets": await LoadProjectsPageAsync(); break; case "Kanban": await LoadKanbanPageAsync(); break; case "Automatisations": await LoadAutomationsPageAsync(); break; case "Approbations": await LoadApprovalsPageAsync(); break; case "Toolsets & Skills": await LoadIntegrationsPageAsync(); break; case "Documents": await BuildDocumentsPageAsync(); break; case "Équipes d’agents": await LoadGroupsPageAsync(); break; case "Base de connaissances": await BuildKnowledgePageAsync(); break; case "Paramètres": await ShowProfileAsync(); break; case "Utilisateurs": await LoadAdminUsersAsync(); break; case "Paiements à valider": await LoadAdminBillingAsync(); break; case "Licence": await LoadLicenseSettingsAsync(); break; case "Journal d’audit": await LoadAuditPageAsync(); break; default: ShowNotReady("Cette section n’est pas disponible."); break; } }
            catch (BillingAccessExpiredException) { staleNavigation = true; }
            catch (Exception exception) { ShowNavigationFailure(navigationId, key, exception is UnauthorizedAccessException ? exception.Message : "Les données n’ont pas pu être chargées. Vérifie la connexion API et réessaie.", exception); }
            // Expired billing access redirects to the billing page, unless this navigation was
            // superseded or already is the billing page, where recursing again would loop forever.
            if (staleNavigation)
            {
                if (!_navigationLoads.IsCurrent(navigationId)) return;
                if (!string.Equals(key, "Facturation", StringComparison.Ordinal))
                {
                    // The nested call begins its own navigation id and does its own cleanup, so
                    // this call returns without touching the page.
                    await NavigateAsync("Facturation");
                    return;
                }
                ShowNavigationFailure(navigationId, key, "Ouvre Facturation pour consulter ton échéance ou joindre le justificatif manquant.", null);
            }
            // Only the newest navigation removes its loading page and reapplies the theme; a
            // superseded one leaves the newer page's loading indicator in place.
            if (_navigationLoads.IsCurrent(navigationId))
            {
                RemoveLoadingPage(navigationId);
                ApplyTheme();
            }
        }
        catch (Exception exception)
        {
            // Catches failures outside the page loader itself, such as in the setup steps or the
            // final cleanup.
            ShowNavigationFailure(navigationId, key, "La page a rencontré un problème inattendu. Réessaie ou ouvre une autre section.", exception);
        }
        finally { _navigationContext.Value = previousNavigationId; }
    }

    private async Task CreateUserAsync()
    {
        // Agents are fetched before the modal is built so the list is filled when it opens; a null
        // response becomes an empty list.
        var agents = await _api.GetAsync<List<AgentDto>>("api/agents") ?? [];
        using var dialog = new Form { Text = "Créer un utilisateur", StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, ClientSize = new Size(610, 590), MaximizeBox = false, MinimizeBox = false, BackColor = Paper, Font = new("Segoe UI", 9F) };
        var fields = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new(20), BackColor = Paper };
        fields.ColumnStyles.Add(new(SizeType.Absolute, 190));
        fields.ColumnStyles.Add(new(SizeType.Percent, 100));
        var firstName = new TextBox(); var lastName = new TextBox(); var email = new TextBox();
        var password = new TextBox { UseSystemPasswordChar = true, MaxLength = 128 };
        // Only a super admin may pick the Admin role. User is always the first item and is
        // preselected, which makes the cast of SelectedItem below non-null.
        var role = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }; role.Items.Add(UserRole.User); if (_api.User?.Role == UserRole.SuperAdmin) role.Items.Add(UserRole.Admin); role.SelectedIndex = 0;
        // The upper bound is the unlimited-seat value, so that value itself can be chosen; the
        // default is 10.
        var profileLimit = new NumericUpDown { Minimum = 0, Maximum = MemberSeatPolicy.UnlimitedSeatLimit, Value = 10 };
        // Each AddField call appends one row style, so the calls must stay in row order 0 to 5 for
        // RowStyles indexes to line up with the rows.
        AddField("Prénom", firstName, 0); AddField("Nom", lastName, 1); AddField("E-mail professionnel", email, 2); AddField("Mot de passe initial · 12 caractères minimum", password, 3); AddField("Rôle", role, 4); AddField("Limite de profils agents", profileLimit, 5);
        var agentAssignments = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, BorderStyle = BorderStyle.FixedSingle };
        foreach (var agent in agents) agentAssignments.Items.Add(agent, false);
        agentAssignments.DisplayMember = nameof(AgentDto.Name);
        // This appends the seventh row style, which matches row 6 used for the agent list and is
        // taller to fit several entries.
        fields.RowStyles.Add(new(SizeType.Absolute, 135));
        fields.Controls.Add(new Label { Text = "Agents assignés (facultatif)", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Ink }, 0, 6);
        fields.Controls.Add(agentAssignments, 1, 6);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft, Padding = new(10, 7, 15, 7), BackColor = Paper };
        // With right-to-left flow, the first button added, create, sits rightmost.
        var create = MakeActionButton("Créer l’utilisateur"); create.DialogResult = DialogResult.OK; var cancel = new Button { Text = "Annuler", Width = 105, Height = 40, DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat }; actions.Controls.Add(create); actions.Controls.Add(cancel);
        // AcceptButton and CancelButton make Enter and Escape return the two results.
        dialog.Controls.Add(fields); dialog.Controls.Add(actions); dialog.AcceptButton = create; dialog.CancelButton = cancel;
        // Any other close, including the window close box, abandons the dialog without sending a
        // request.
        if (dialog.ShowDialog(this) is not DialogResult.OK) return;
        var assignedAgentIds = agentAssignments.CheckedItems.OfType<AgentDto>().Select(agent => agent.Id).ToArray();
        // The text fields are trimmed, but the password is sent as typed, so spaces count toward
        // its length.
        var payload = new CreateUserRequest(firstName.Text.Trim(), lastName.Text.Trim(), email.Text.Trim(), password.Text, (UserRole)role.SelectedItem!, (int)profileLimit.Value, assignedAgentIds, null);
        // Success reloads the users page through normal navigation so the new account appears.
        try { await _api.PostJsonAsync<CreateUserRequest, UserDto>("api/admin/users", payload); await NavigateAsync("Utilisateurs"); }
        catch (Exception exception) { _logger.Error(exception, "Création du compte utilisateur impossible"); MessageBox.Show(this, "Création refusée. Vérifiez l’adresse e-mail, le mot de passe (12 caractères minimum), la licence et le rôle autorisé.", "Compte non créé", MessageBoxButtons.OK, MessageBoxIcon.Error); }

        // This local helper writes into the captured fields table: a label in column 0 and the
        // filled control in column 1 of the given row.
        void AddField(string label, Control control, int row)
        {
            fields.RowStyles.Add(new(SizeType.Absolute, 44));
            fields.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Ink }, 0, row);
            control.Dock = DockStyle.Fill;
            fields.Controls.Add(control, 1, row);
        }
    }
}
