/*
 * Builds two dashboard pages: a list of scheduled jobs read from the automations endpoint, and a
 * four-lane kanban board built from tasks, workspace members and projects. Each page fills a stack
 * from CreatePageStack and hands it to CommitPage. Job actions and the create/edit dialog send
 * their request and, on success, call NavigateAsync("Automatisations") so the list is rebuilt from
 * the server rather than patched in place. EditScheduledJobAsync serves both creation (null) and
 * editing (an existing job element), and the kanban cards hand status changes and deletions to
 * CommitKanbanTaskStateAsync and DeleteKanbanTaskAsync.
 */
using System.Text.Json;
using FenveTra.Contracts;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    private async Task LoadAutomationsPageAsync()
    {
        // The access check runs before any request, so an account without the right sees only the
        // explanatory message and no jobs are fetched.
        if (!DesktopIntegrationAccessPolicy.CanManageAutomations(_api.User))
        {
            ShowNotReady("L’accès aux tâches Cron n’est pas attribué à ce compte. Demande à un SuperAdmin de l’activer dans Administration → Utilisateurs → Droits & limites.");
            return;
        }

        // Two response shapes are accepted: an object holding a "jobs" array, or a bare array; any
        // other shape yields an empty list. Clone detaches each element from its parent document,
        // because the elements are kept by click handlers that run after this method has returned.
        var response = await _api.GetAsync<JsonElement>("api/automations");
        var jobs = response.ValueKind == JsonValueKind.Object && response.TryGetProperty("jobs", out var jobsElement) && jobsElement.ValueKind == JsonValueKind.Array
            ? jobsElement.EnumerateArray().Select(item => item.Clone()).ToArray()
            : response.ValueKind == JsonValueKind.Array ? response.EnumerateArray().Select(item => item.Clone()).ToArray() : [];

        var stack = CreatePageStack();
        var intro = WhiteCard("Planificateur Hermes", "Ces tâches sont enregistrées et exécutées par le vrai scheduler Hermes. Lancer un job manuellement peut utiliser des tokens.");
        var create = MakeActionButton("＋  Nouvelle tâche planifiée");
        create.Dock = DockStyle.Top;
        create.Click += async (_, _) => await EditScheduledJobAsync(null);
        intro.Controls.Add(create);
        stack.Controls.Add(intro);

        // The empty-state card is added below the intro card, which keeps its create button.
        if (jobs.Length == 0)
        {
            stack.Controls.Add(WhiteCard("Aucun job", "Crée une tâche pour qu’Hermes l’exécute selon son horaire."));
        }

        foreach (var job in jobs)
        {
            var id = ReadProperty(job, "id") ?? "";
            var name = ReadProperty(job, "name") ?? "Tâche Hermes";
            var schedule = ReadProperty(job, "schedule") ?? "Horaire inconnu";
            var prompt = ReadProperty(job, "prompt") ?? "";
            // A job counts as active unless ReadProperty gives "non" for "enabled" or "paused" for
            // "state"; a job with neither property reads as null on both and shows as active.
            var enabled = ReadProperty(job, "enabled") != "non" && ReadProperty(job, "state") != "paused";
            // "last_status" wins over "state", so a paused job with a last status of "ok" shows
            // "ok"; only when both are missing does it show "inconnu".
            var state = ReadProperty(job, "last_status") ?? ReadProperty(job, "state") ?? "inconnu";
            var card = WhiteCard(name, $"{schedule} · {(enabled ? "Active" : "En pause")} · Dernier état : {state}\r\n{prompt}");
            var actions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, BackColor = Color.White, Padding = new Padding(0, 10, 0, 0) };
            var modify = MakeActionButton("Modifier");
            modify.Click += async (_, _) => await EditScheduledJobAsync(job);
            var toggle = MakeActionButton(enabled ? "Mettre en pause" : "Reprendre");
            // The button is disabled while the request runs so a second click cannot post twice;
            // it is re-enabled only on failure, since success rebuilds the page and replaces it.
            toggle.Click += async (_, _) =>
            {
                toggle.Enabled = false;
                try
                {
                    // The action follows the state read when the card was built: an active job
                    // gets "pause", a paused one "resume". The body is an empty JSON object.
                    await _api.PostJsonAsync<JsonElement, JsonElement>($"api/automations/{Uri.EscapeDataString(id)}/{(enabled ? "pause" : "resume")}", JsonSerializer.SerializeToElement(new { }));
                    await NavigateAsync("Automatisations");
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, "Modification de tâche Hermes impossible");
                    MessageBox.Show(this, "Hermes n’a pas pu modifier l’état de ce job.", "Automatisations", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    toggle.Enabled = true;
                }
            };
            var run = MakeActionButton("Lancer maintenant");
            run.Click += async (_, _) =>
            {
                // Running a job may consume tokens, so nothing is sent unless the user answers
                // Yes.
                if (MessageBox.Show(this, $"Déclencher « {name} » maintenant ?", "Consommation potentielle de tokens", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                run.Enabled = false;
                try
                {
                    await _api.PostJsonAsync<JsonElement, JsonElement>($"api/automations/{Uri.EscapeDataString(id)}/run", JsonSerializer.SerializeToElement(new { }));
                    await NavigateAsync("Automatisations");
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, "Exécution manuelle du job impossible");
                    MessageBox.Show(this, "Hermes n’a pas pu déclencher ce job.", "Automatisations", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    run.Enabled = true;
                }
            };
            var delete = MakeActionButton("Supprimer");
            delete.BackColor = Color.FromArgb(160, 56, 56);
            delete.Click += async (_, _) =>
            {
                // Deletion asks for confirmation but does not disable the button during the
                // request.
                if (MessageBox.Show(this, $"Supprimer définitivement « {name} » du scheduler Hermes ?", "Confirmer", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                try
                {
                    await _api.DeleteAsync($"api/automations/{Uri.EscapeDataString(id)}");
                    await NavigateAsync("Automatisations");
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, "Suppression du job Hermes impossible");
                    MessageBox.Show(this, "Le job n’a pas pu être supprimé.", "Automatisations", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            // Buttons appear in this order in the wrapping action row under the card text.
            actions.Controls.Add(modify);
            actions.Controls.Add(toggle);
            actions.Controls.Add(run);
            actions.Controls.Add(delete);
            card.Controls.Add(actions);
            stack.Controls.Add(card);
        }

        CommitPage(stack);
    }

    /// <summary>
    /// A null argument creates a job with POST; an element opens the same dialog prefilled and
    /// saves with PATCH on that job's id.
    /// </summary>
    private async Task EditScheduledJobAsync(JsonElement? existing)
    {
        var isEditing = existing is not null;
        using var dialog = new Form
        {
            Text = isEditing ? "Modifier un job Hermes" : "Nouvelle tâche planifiée",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            ClientSize = new Size(590, 470),
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Color.White
        };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 1, RowCount = 8, BackColor = Color.White };
        // Eight fixed rows hold the four label/field pairs in order; row 5 is 150 pixels tall for
        // the multiline instruction.
        foreach (var height in new[] { 24, 38, 24, 38, 24, 150, 24, 38 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        var name = new TextBox { Dock = DockStyle.Fill, Text = existing is { } edited ? ReadProperty(edited, "name") ?? "" : "", PlaceholderText = "Ex. Rapport quotidien" };
        var schedule = new TextBox { Dock = DockStyle.Fill, Text = existing is { } edited2 ? ReadProperty(edited2, "schedule") ?? "" : "", PlaceholderText = "0 9 * * * ou every 2h" };
        var prompt = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, Text = existing is { } edited3 ? ReadProperty(edited3, "prompt") ?? "" : "", PlaceholderText = "Instruction complète que l’agent doit exécuter" };
        layout.Controls.Add(FieldLabel("Nom"), 0, 0);
        layout.Controls.Add(name, 0, 1);
        layout.Controls.Add(FieldLabel("Horaire cron ou naturel"), 0, 2);
        layout.Controls.Add(schedule, 0, 3);
        layout.Controls.Add(FieldLabel("Instruction du job"), 0, 4);
        layout.Controls.Add(prompt, 0, 5);
        var deliver = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        deliver.Items.AddRange(["local", "origin"]);
        // A job without a "deliver" value, and any new job, starts on "local".
        deliver.SelectedItem = existing is { } edited4 ? ReadProperty(edited4, "deliver") ?? "local" : "local";
        layout.Controls.Add(FieldLabel("Livraison"), 0, 6);
        layout.Controls.Add(deliver, 0, 7);
        // RightToLeft flow places the first-added save button at the right edge, with cancel to
        // its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 5, 15, 5), BackColor = Color.White };
        var save = MakeActionButton(isEditing ? "Enregistrer" : "Créer");
        // Setting DialogResult to Cancel lets this button close the modal dialog without a
        // handler.
        var cancel = new Button { Text = "Annuler", Width = 100, Height = 40, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(save);
        buttons.Controls.Add(cancel);
        dialog.Controls.Add(layout);
        dialog.Controls.Add(buttons);
        dialog.AcceptButton = save;
        dialog.CancelButton = cancel;
        // Empty or whitespace-only name, schedule or instruction keeps the dialog open with a
        // warning; only valid input sets OK and closes it.
        save.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(name.Text) || string.IsNullOrWhiteSpace(schedule.Text) || string.IsNullOrWhiteSpace(prompt.Text))
            {
                MessageBox.Show(dialog, "Le nom, l’horaire et l’instruction sont obligatoires.");
                return;
            }
            dialog.DialogResult = DialogResult.OK;
            dialog.Close();
        };
        // ShowDialog blocks until the dialog closes; the text boxes are still readable below
        // because the using declaration disposes the dialog only when the method ends.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // All three text values are trimmed before sending; if no delivery item is selected,
            // "local" is sent.
            var request = JsonSerializer.SerializeToElement(new { name = name.Text.Trim(), schedule = schedule.Text.Trim(), prompt = prompt.Text.Trim(), deliver = deliver.SelectedItem?.ToString() ?? "local" });
            if (existing is { } current)
            {
                // An edited job without an id throws here, and the catch below reports it with the
                // same refusal message as a server error.
                var id = ReadProperty(current, "id") ?? throw new InvalidOperationException("Identifiant de job manquant.");
                await _api.PatchJsonAsync<JsonElement, JsonElement>($"api/automations/{Uri.EscapeDataString(id)}", request);
            }
            else
            {
                await _api.PostJsonAsync<JsonElement, JsonElement>("api/automations", request);
            }
            // Navigating reloads the job list so the new or changed job appears with the server's
            // data.
            await NavigateAsync("Automatisations");
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Enregistrement d’une tâche Hermes impossible");
            MessageBox.Show(this, "Hermes a refusé l’enregistrement. Vérifie l’horaire, l’instruction et la connexion.", "Automatisations", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task LoadKanbanPageAsync()
    {
        // The three lists are fetched one after another; a null result from any call becomes an
        // empty list, so the board still renders.
        var tasks = await _api.GetAsync<List<KanbanTaskDto>>("api/kanban/tasks") ?? [];
        var members = await _api.GetAsync<List<WorkspaceMemberDto>>("api/workspace/members") ?? [];
        var projects = await _api.GetAsync<List<ProjectDto>>("api/projects") ?? [];
        var stack = CreatePageStack();
        var intro = WhiteCard("Kanban de l’organisation", "Tableau partagé et persistant : tâches, statut, priorité, projet et responsable. Le déplacement est journalisé dans l’audit.");
        var create = MakeActionButton("＋  Ajouter une tâche");
        create.Dock = DockStyle.Top;
        // The create dialog receives the members and projects fetched for this page load, not
        // fresh copies.
        create.Click += async (_, _) => await CreateKanbanTaskAsync(members, projects);
        intro.Controls.Add(create);
        stack.Controls.Add(intro);

        // WrapContents false keeps the four lanes on one horizontal row, and AutoScroll lets the
        // board scroll sideways when they exceed its width.
        var board = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 475, AutoScroll = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Paper, Padding = new Padding(2) };
        // Mono sets scrollbars only in a layout made once the panel has a window, and the page is
        // laid out before it is shown: the board and each lane lay out again then, so that they
        // scroll to their last columns and cards.
        board.HandleCreated += (_, _) => board.PerformLayout();
        // The order of these status keys matches the combo box indices used on each card below.
        var columns = new (string Status, string Title)[]
        {
            ("todo", "À FAIRE"),
            ("in_progress", "EN COURS"),
            ("blocked", "BLOQUÉ"),
            ("done", "TERMINÉ")
        };
        foreach (var column in columns)
        {
            var columnPanel = new Panel { Width = 275, Height = 440, Margin = new Padding(0, 0, 12, 0), Padding = new Padding(10), BackColor = Color.FromArgb(233, 239, 235) };
            var lane = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = columnPanel.BackColor, Padding = new Padding(1, 4, 6, 6) };
            lane.HandleCreated += (_, _) => lane.PerformLayout();
            // Tasks are grouped by exact status; a task whose status matches none of the four keys
            // appears in no lane.
            foreach (var task in tasks.Where(task => task.Status == column.Status))
            {
                // Owner and project names are looked up by id in the fetched lists, with a
                // fallback text when no entry matches, for example when the assignee id is null.
                var owner = members.FirstOrDefault(member => member.Id == task.AssigneeId)?.Name ?? "Non attribuée";
                var project = projects.FirstOrDefault(candidate => candidate.Id == task.ProjectId)?.Name ?? "Sans projet";
                var card = WhiteCard(task.Title, $"{task.Description}\r\nPriorité {task.Priority} · {owner}\r\n{project}");
                card.Width = 235;
                card.Margin = new Padding(0, 0, 0, 9);
                var taskActions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, BackColor = Color.White, Padding = new Padding(0, 8, 0, 0) };
                var state = new ComboBox { Width = 132, DropDownStyle = ComboBoxStyle.DropDownList };
                state.Items.AddRange(["À faire", "En cours", "Bloqué", "Terminé"]);
                // The initial index is set before the change handler is attached, so it does not
                // trigger a status update; an unknown status maps to index 0.
                state.SelectedIndex = task.Status switch { "in_progress" => 1, "blocked" => 2, "done" => 3, _ => 0 };
                // Picking an entry maps its index back to a status key, e.g. "Bloqué" at index 2
                // gives "blocked". The combo is disabled first and passed to
                // CommitKanbanTaskStateAsync along with the task.
                state.SelectedIndexChanged += async (sender, _) => { state.Enabled = false; await CommitKanbanTaskStateAsync(task, new[] { "todo", "in_progress", "blocked", "done" }[((ComboBox)sender!).SelectedIndex], state); };
                var delete = MakeActionButton("Supprimer");
                delete.Width = 90;
                delete.BackColor = Color.FromArgb(160, 56, 56);
                delete.Click += async (_, _) => await DeleteKanbanTaskAsync(task);
                taskActions.Controls.Add(state);
                taskActions.Controls.Add(delete);
                card.Controls.Add(taskActions);
                lane.Controls.Add(card);
            }
            // Empty lanes get a placeholder label instead of staying blank.
            if (!tasks.Any(task => task.Status == column.Status)) lane.Controls.Add(EmptyLabel("Aucune tâche"));
            // Docking is resolved in reverse order of addition: the Fill lane goes first, so the
            // header sits above it instead of over its first card.
            columnPanel.Controls.Add(lane);
            // The header shows the lane title and its task count, for instance "EN COURS  ·  3".
            columnPanel.Controls.Add(new Label { Text = $"{column.Title}  ·  {tasks.Count(task => task.Status == column.Status)}", Dock = DockStyle.Top, Height = 32, Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = Ink, TextAlign = ContentAlignment.MiddleLeft });
            board.Controls.Add(columnPanel);
        }
        stack.Controls.Add(board);
        CommitPage(stack);
    }
}
