using FenveTra.Contracts;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    private async Task LoadNotificationsPageAsync()
    {
        // A null response is treated as an empty list, which leads to the empty label.
        var notifications = await _api.GetAsync<List<NotificationDto>>("api/notifications") ?? [];
        var stack = CreatePageStack();

        var top = WhiteCard("Notifications", $"{notifications.Count(notification => !notification.Read)} non lue(s) sur {notifications.Count}.");
        if (notifications.Count == 0) top.Controls.Add(EmptyLabel("Aucune notification pour le moment."));
        stack.Controls.Add(top);

        // Newest first, one card each: title, message, then read state and date.
        foreach (var notification in notifications.OrderByDescending(notification => notification.CreatedAt))
        {
            stack.Controls.Add(WhiteCard(notification.Title, $"{notification.Message}\r\n\r\n{(notification.Read ? "Lue" : "Non lue")} · {notification.CreatedAt.ToLocalTime():g}"));
        }

        CommitPage(stack);
    }

    private async Task LoadApprovalsPageAsync()
    {
        // The approval queue is the projects waiting at the review stage; a null response is
        // treated as an empty list.
        var projects = await _api.GetAsync<List<ProjectDto>>("api/projects") ?? [];
        var pending = projects.Where(project => project.Status == ProjectStatus.NeedsReview).ToList();
        var stack = CreatePageStack();

        var top = WhiteCard("Projets à vérifier", "Approuver passe le projet à l’étape « Approuvé » ; le renvoyer le remet « En cours ». Le workflow des projets doit autoriser la transition.");
        if (pending.Count == 0) top.Controls.Add(EmptyLabel("Aucun projet n’attend de vérification."));
        stack.Controls.Add(top);

        foreach (var project in pending)
        {
            var scope = project.IsCustom ? "Projet personnalisé" : "Exemple en lecture seule";
            var card = WhiteCard(project.Name, $"{project.Description}\r\n\r\nÀ revoir · Progression {project.ProgressPercent}% · {scope} · Mis à jour {project.UpdatedAt.ToLocalTime():d}");

            // The decision is a project update, so it is offered under the same rule as
            // "Modifier le projet" on the projects page.
            if (project.IsCustom && (_api.User?.Role is UserRole.Admin || project.CreatedByUserId == _api.User?.Id))
            {
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.LeftToRight, BackColor = Color.White, Padding = new Padding(0, 10, 0, 0) };
                var approve = MakeActionButton("✔  Approuver");
                approve.Width = 160;
                var sendBack = MakeActionButton("Renvoyer en cours");
                sendBack.Width = 170;
                approve.Click += async (_, _) => await DecideProjectReviewAsync(project, ProjectStatus.Approved, approve, sendBack);
                sendBack.Click += async (_, _) => await DecideProjectReviewAsync(project, ProjectStatus.InProgress, approve, sendBack);
                buttons.Controls.Add(approve);
                buttons.Controls.Add(sendBack);
                card.Controls.Add(buttons);
            }

            stack.Controls.Add(card);
        }

        CommitPage(stack);
    }

    private async Task DecideProjectReviewAsync(ProjectDto project, ProjectStatus decision, params Button[] buttons)
    {
        // Both buttons are disabled so a second click can't send a second decision; success
        // rebuilds the page, a failure gives them back.
        foreach (var button in buttons) button.Enabled = false;
        try
        {
            // Only the stage changes; name, description and progress are sent back as loaded.
            await _api.PutJsonAsync<UpdateProjectRequest, ProjectDto>($"api/projects/{Uri.EscapeDataString(project.Id)}", new(project.Name, project.Description ?? string.Empty, decision, project.ProgressPercent), CancellationToken.None);
            await NavigateAsync("Approbations");
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Décision sur un projet à vérifier impossible");
            MessageBox.Show(this, "La décision n’a pas pu être enregistrée. Vérifie le workflow des projets et tes autorisations.", "Approbations", MessageBoxButtons.OK, MessageBoxIcon.Error);
            foreach (var button in buttons) button.Enabled = true;
        }
    }

    // Choices of the Kanban task dialog (DashboardForm.ProjectAndTaskDialogs.cs): a null Id is the "no owner" / "no project" entry.
    private sealed record MemberChoice(Guid? Id, string Name);

    private sealed record ProjectChoice(string? Id, string Name);
}
