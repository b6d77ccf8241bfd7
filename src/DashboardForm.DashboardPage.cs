/*
 * Builds the dashboard page from a single DashboardDto fetched from the API. LoadDashboardAsync
 * fills a page container with four sections: six metric cards, project progress cards, up to eight
 * agent cards, and a row of quick navigation buttons. It hands the container to CommitPage only
 * after every section is added. The two card builders each return a self-contained Panel for one
 * DTO. Agent cards and action buttons wire click handlers back into this form's chat and
 * navigation methods.
 */
using FenveTra.Contracts;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    private async Task LoadDashboardAsync()
    {
        var dashboard = await _api.GetAsync<DashboardDto>("api/dashboard");
        // When the request yields null, only an error is shown and the method returns before any
        // container is created or committed.
        if (dashboard is null)
        {
            ShowError("Le tableau de bord n’a renvoyé aucune donnée.");
            return;
        }

        var container = CreatePageStack();
        var summaryGrid = new ResponsiveCardGrid(228, 4) { Dock = DockStyle.Top, Margin = new Padding(0, 8, 0, 18) };
        summaryGrid.Controls.Add(MetricCard("Agents", dashboard.AgentCount.ToString(), "Profils disponibles", Color.FromArgb(225, 243, 232)));
        summaryGrid.Controls.Add(MetricCard("Projets", dashboard.ProjectCount.ToString(), "Espaces suivis", Color.FromArgb(231, 239, 252)));
        // AutomationCount and PendingApprovals are nullable, so a missing value shows an em dash
        // instead of 0, keeping "unknown" distinct from zero.
        summaryGrid.Controls.Add(MetricCard("Automatisations", dashboard.AutomationCount?.ToString() ?? "—", "Donnée du workspace", Color.FromArgb(250, 241, 222)));
        summaryGrid.Controls.Add(MetricCard("À vérifier", dashboard.PendingApprovals?.ToString() ?? "—", "Approbations en attente", Color.FromArgb(250, 228, 224)));
        summaryGrid.Controls.Add(MetricCard("MCP connectés", dashboard.ConnectedMcp.ToString(), "Connecteurs actifs", Color.FromArgb(232, 228, 250)));
        summaryGrid.Controls.Add(MetricCard("Documents", dashboard.GeneratedDocuments.ToString(), "Générés dans l’espace", Color.FromArgb(222, 241, 246)));
        container.Controls.Add(summaryGrid);

        var projects = WhiteCard("Progression des projets", "Avancement déclaré dans l’espace de travail");
        var projectGrid = new ResponsiveCardGrid(320, 3) { Dock = DockStyle.Top, Margin = new Padding(0, 12, 0, 0), Padding = new Padding(0) };
        foreach (var project in dashboard.RecentProjects) projectGrid.Controls.Add(DashboardProjectCard(project));
        // An empty list still gets a placeholder label, so the section never shows as a bare
        // header.
        if (dashboard.RecentProjects.Count == 0) projectGrid.Controls.Add(EmptyLabel("Aucun projet enregistré pour le moment."));
        projects.Controls.Add(projectGrid);
        container.Controls.Add(projects);

        var agents = WhiteCard("Agents disponibles", "Accède directement à un profil pour démarrer une discussion.");
        var agentGrid = new ResponsiveCardGrid(250, 4) { Dock = DockStyle.Top, Margin = new Padding(0, 12, 0, 0), Padding = new Padding(0) };
        // Take(8) caps the cards at eight. The empty check below tests the full Count, so 12
        // agents give 8 cards and no placeholder.
        foreach (var agent in dashboard.Agents.Take(8)) agentGrid.Controls.Add(DashboardAgentCard(agent));
        if (dashboard.Agents.Count == 0) agentGrid.Controls.Add(EmptyLabel("Aucun profil d’agent accessible."));
        agents.Controls.Add(agentGrid);
        container.Controls.Add(agents);

        var quickActions = WhiteCard("Accès rapide", "Retrouve les principaux espaces de travail.");
        var actionRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, BackColor = Color.White, Padding = new Padding(0, 12, 0, 0) };
        // Each tuple pairs a button caption with the destination name passed to NavigateAsync, so
        // these strings must match what that method recognises.
        foreach (var (title, destination) in new[] { ("Ouvrir le chat", "Chat IA"), ("Gérer mes agents", "Mes Agents"), ("Voir les projets", "Projets") })
        {
            var button = MakeActionButton(title);
            button.Width = 180;
            button.Margin = new Padding(0, 0, 10, 0);
            // The foreach variable is a fresh binding per iteration, so each handler captures its
            // own destination rather than the last one.
            button.Click += async (_, _) => await NavigateAsync(destination);
            actionRow.Controls.Add(button);
        }
        quickActions.Controls.Add(actionRow);
        container.Controls.Add(quickActions);

        CommitPage(container);
    }

    private static Panel DashboardProjectCard(ProjectDto project)
    {
        var card = new Panel { Height = 148, BackColor = Color.White, Padding = new Padding(14), Margin = new Padding(0, 0, 14, 14), BorderStyle = BorderStyle.FixedSingle };
        // Four rows: name at 31 px, description taking the remaining height, progress bar at 12 px
        // and meta line at 22 px. With a 148 px card and 14 px padding on each side, about 120 px
        // remain, leaving roughly 55 px for the description.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = Color.White, Padding = Padding.Empty, Margin = Padding.Empty };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 31));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 12));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
        var name = new Label { Text = project.Name, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = Ink, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
        var description = new Label { Text = string.IsNullOrWhiteSpace(project.Description) ? "Aucune description" : project.Description!, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 8.5f), ForeColor = Muted, AutoEllipsis = true, TextAlign = ContentAlignment.TopLeft, UseMnemonic = false };
        // ProgressBar throws when Value falls outside Minimum..Maximum, so out-of-range input is
        // clamped: 130 becomes 100 and -5 becomes 0.
        var bar = new ProgressBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = 100, Value = Math.Clamp(project.ProgressPercent, 0, 100), Style = ProgressBarStyle.Continuous };
        // Any status not listed, including values added to the enum later, shows an em dash.
        var status = project.Status switch
        {
            ProjectStatus.Draft => "Brouillon",
            ProjectStatus.InProgress => "En cours",
            ProjectStatus.NeedsReview => "À vérifier",
            ProjectStatus.Approved => "Approuvé",
            ProjectStatus.Archived => "Archivé",
            _ => "—"
        };
        // The percentage is clamped the same way as the bar so text and bar agree. UpdatedAt is
        // converted to local time, then printed as a short date in the current culture.
        var meta = new Label { Text = $"{status}     {Math.Clamp(project.ProgressPercent, 0, 100)} %     Modifié {project.UpdatedAt.ToLocalTime():d}", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 8, FontStyle.Bold), ForeColor = Muted, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        layout.Controls.Add(name, 0, 0);
        layout.Controls.Add(description, 0, 1);
        layout.Controls.Add(bar, 0, 2);
        layout.Controls.Add(meta, 0, 3);
        card.Controls.Add(layout);
        return card;
    }

    /// <summary>
    /// Instance method, unlike the project card, because it reads _activePalette and calls
    /// UseAgentInChatAsync.
    /// </summary>
    private Panel DashboardAgentCard(AgentDto agent)
    {
        var card = new Panel { Height = 110, BackColor = Color.White, Padding = new Padding(12), Margin = new Padding(0, 0, 14, 14), BorderStyle = BorderStyle.FixedSingle };
        var name = new Label { Text = $"{agent.Icon}  {agent.Name}", Dock = DockStyle.Top, Height = 26, Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = Ink, AutoEllipsis = true };
        var info = new Label { Text = $"{agent.Status} · {agent.SkillCount} compétence(s) · {agent.ActiveTasks} tâche(s) active(s)", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 8), ForeColor = Muted, AutoEllipsis = true };
        var open = new Button { Text = "Discuter avec cet agent  →", Dock = DockStyle.Bottom, Height = 30, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Green, Font = new Font("Segoe UI", 8, FontStyle.Bold), Cursor = Cursors.Hand };
        open.FlatAppearance.BorderColor = _activePalette.Border;
        // The handler captures agent.Id, so each button opens the chat for its own agent.
        open.Click += async (_, _) => await UseAgentInChatAsync(agent.Id);
        // WinForms docks controls in reverse order of the Controls collection. Adding the name
        // label last makes it claim the top first, then the button takes the bottom, and the Fill
        // info label gets what remains. Changing this order breaks the layout.
        card.Controls.Add(info);
        card.Controls.Add(open);
        card.Controls.Add(name);
        return card;
    }
}
