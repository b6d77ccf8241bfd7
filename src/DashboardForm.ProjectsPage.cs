/*
 * Builds the dashboard's projects page. It fetches the project list from the API, then adds a
 * header card to a fresh page stack, followed by one card per project. The header card holds the
 * create button and, for admins, a workflow button. Each project card shows status, progress and
 * optional edit/delete buttons. The finished stack is handed to CommitPage once every card is
 * built, and a successful delete rebuilds the page by navigating to "Projets" again.
 */
using FenveTra.Contracts;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    private async Task LoadProjectsPageAsync()
    {
        // A null response becomes an empty list, so the page shows the empty-state card instead of
        // failing in the loop.
        var projects = await _api.GetAsync<List<ProjectDto>>("api/projects") ?? [];
        var stack = CreatePageStack();

        var top = WhiteCard("Projets et avancement", "Les modifications sont enregistrées dans l’organisation. Le pourcentage est un suivi métier manuel : il ne prétend pas mesurer automatiquement les runs Hermes.");

        // The workflow button is added only for admins; with no signed-in user the
        // check fails and it stays hidden.
        if (_api.User?.Role is UserRole.Admin)
        {
            var configureWorkflow = MakeActionButton("⚙  Configurer le workflow");
            configureWorkflow.Dock = DockStyle.Top;
            configureWorkflow.Click += async (_, _) => await EditProjectWorkflowAsync();
            top.Controls.Add(configureWorkflow);
        }

        var createProject = MakeActionButton("＋  Nouveau projet");
        createProject.Dock = DockStyle.Top;

        // Passing null asks the shared editor for a new project rather than an existing one.
        createProject.Click += async (_, _) => await EditProjectAsync(null);
        top.Controls.Add(createProject);
        stack.Controls.Add(top);

        if (projects.Count == 0)
        {
            stack.Controls.Add(WhiteCard("Aucun projet", "Crée un premier projet pour pouvoir le relier aux tâches Kanban."));
        }

        foreach (var project in projects)
        {
            // Any status value not listed here, including one added later to the enum, displays as
            // "Inconnu".
            var statusText = project.Status switch { ProjectStatus.Draft => "Brouillon", ProjectStatus.InProgress => "En cours", ProjectStatus.NeedsReview => "À revoir", ProjectStatus.Approved => "Approuvé", ProjectStatus.Archived => "Archivé", _ => "Inconnu" };
            var scope = project.IsCustom ? "Projet personnalisé" : "Exemple en lecture seule";
            // UpdatedAt is converted to local time and printed with the culture's short date
            // pattern.
            var card = WhiteCard(project.Name, $"{project.Description}\r\n\r\n{statusText} · Progression {project.ProgressPercent}% · {scope} · Mis à jour {project.UpdatedAt.ToLocalTime():d}");

            // ProgressBar.Value throws outside Minimum..Maximum, so the percentage is clamped: 120
            // draws a full bar and -5 an empty one, while the card text still shows the raw
            // number.
            var bar = new ProgressBar { Dock = DockStyle.Top, Height = 13, Minimum = 0, Maximum = 100, Value = Math.Clamp(project.ProgressPercent, 0, 100), Style = ProgressBarStyle.Continuous };
            card.Controls.Add(bar);

            // Edit and delete buttons appear only for custom projects, and then only to
            // admins or the user who created the project; read-only examples never get them.
            if (project.IsCustom && (_api.User?.Role is UserRole.Admin || project.CreatedByUserId == _api.User?.Id))
            {
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.LeftToRight, BackColor = Color.White, Padding = new Padding(0, 10, 0, 0) };

                var edit = MakeActionButton("Modifier le projet");
                edit.Width = 160;
                // Each foreach iteration has its own project variable, so every card's buttons act
                // on that card's project.
                edit.Click += async (_, _) => await EditProjectAsync(project);

                var delete = MakeActionButton("Supprimer");
                delete.Width = 110;
                delete.BackColor = Color.FromArgb(160, 56, 56);
                delete.Click += async (_, _) =>
                {
                    // Closing the dialog or choosing No both cancel the delete.
                    if (MessageBox.Show(this, $"Supprimer « {project.Name} » ? Les projets utilisés dans Kanban doivent d’abord être dissociés des tâches.", "Confirmer", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                    // The id is escaped so reserved characters cannot alter the route. On failure
                    // the error is logged and an information box is shown, and the page is not
                    // reloaded.
                    try { await _api.DeleteAsync($"api/projects/{Uri.EscapeDataString(project.Id)}"); await NavigateAsync("Projets"); }
                    catch (Exception ex) { _logger.Error(ex, "Suppression de projet impossible"); MessageBox.Show(this, "Suppression refusée. Vérifie les tâches Kanban qui utilisent ce projet.", "Projet non supprimé", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                };

                buttons.Controls.Add(edit);
                buttons.Controls.Add(delete);
                card.Controls.Add(buttons);
            }

            stack.Controls.Add(card);
        }

        CommitPage(stack);
    }
}
