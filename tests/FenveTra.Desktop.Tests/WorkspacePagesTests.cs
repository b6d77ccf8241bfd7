// The workspace pages as users run them: Tableau de bord, Notifications, Projets (and the project
// workflow), Kanban, Automatisations and Approbations, against the stand-in API.
using FenveTra.Contracts;

namespace FenveTra.Desktop.Tests;

[Collection(StandInApiCollection.Name)]
public sealed class WorkspacePagesTests(StandInApiFixture api)
{
    private const string AdminEmail = "admin@fenvetra.test", AdminPassword = "Boreal-Gestion-4821";
    private const string UserEmail = "utilisateur@fenvetra.test", UserPassword = "Lune-Rousse-Atelier-73";

    [Fact]
    public async Task Dashboard_shows_the_figures_of_the_stand_in_and_its_quick_access_opens_a_page()
    {
        // The expected figures are read from the API before the page opens, so the assertions
        // below compare the dashboard with the fixture's live data rather than with fixed numbers.
        var admin = await api.SignInPaidAsync(AdminEmail, AdminPassword);
        var projects = (await admin.GetAsync<List<ProjectDto>>("api/projects"))!;
        var agents = (await admin.GetAsync<List<AgentDto>>("api/agents"))!;
        // The automations endpoint answers with an object, not a list, so the job count is the
        // length of its "jobs" array.
        var jobs = (await admin.GetAsync<System.Text.Json.JsonElement>("api/automations")).GetProperty("jobs").GetArrayLength();
        using var ui = new FormsHarness();
        ui.OpenDashboard(admin);

        Metric(ui, "Projets", projects.Count.ToString());
        // The "À vérifier" figure counts only projects in NeedsReview: with three such projects
        // among ten, the panel must be named "À vérifier : 3".
        Metric(ui, "À vérifier", projects.Count(p => p.Status == ProjectStatus.NeedsReview).ToString());
        Metric(ui, "Agents", agents.Count.ToString());
        Metric(ui, "Automatisations", jobs.ToString());
        // The most recently updated project must appear on the page.
        Assert.True(ui.Shows(projects.OrderByDescending(p => p.UpdatedAt).First().Name));
        // At most eight agents get a chat button: with 5 agents exactly 5 buttons are expected,
        // and with 12 agents, 8.
        Assert.Equal(Math.Min(8, agents.Count), ui.All<Button>().Count(b => b.Text.StartsWith("Discuter avec cet agent")));
        // The project cards fill the card's inner width in columns of at least 320 px, as the grid asks.
        ui.WaitUntil(() => ui.All<Panel>().Single(p => p.AccessibleName == "Progression des projets").Controls.OfType<FlowLayoutPanel>().Single() is var grid
            && grid.Width == grid.Parent!.ClientSize.Width - 40 && grid.Controls.Cast<Control>().All(card => card.Width >= 320), "project cards in columns of 320 px or more");

        // Finding the projects page header proves the quick-access button navigated away from the
        // dashboard.
        ui.Click(ui.FindText<Button>("Voir les projets"));
        ui.FindText<Label>("Projets et avancement");
    }

    [Fact]
    public async Task Notifications_list_what_happened_to_the_user_or_say_there_is_none()
    {
        var admin = await api.SignInPaidAsync(AdminEmail, AdminPassword);
        var user = await api.SignInPaidAsync(UserEmail, UserPassword);
        // A six-character slice of a fresh Guid keeps the title unique, because the shared fixture
        // keeps data from other tests and earlier runs.
        var title = "Tâche notifiée " + Guid.NewGuid().ToString("N")[..6];
        await admin.PostJsonAsync<CreateKanbanTaskRequest, KanbanTaskDto>("api/kanban/tasks", new(title, "", "todo", 2, null, user.UserId));
        using (var ui = new FormsHarness())
        {
            // The notification belongs to the assignee, so the ordinary user's session opens the
            // page, not the admin's.
            ui.OpenDashboard(user);
            ui.Navigate("Notifications");
            ui.FindText<Label>($"Julien Lefèvre vous a attribué la tâche « {title} » — colonne À faire, priorité Normale.");
            Assert.True(ui.Shows("Non lue"));
        }

        // This account is signed in without the paid step and is expected to have no
        // notifications, which exercises the empty-list message.
        var superAdmin = await api.SignInAsync(StandInApiFixture.SuperAdminEmail, StandInApiFixture.SuperAdminPassword);
        using var empty = new FormsHarness();
        empty.OpenDashboard(superAdmin);
        empty.Navigate("Notifications");
        empty.FindText<Label>("Aucune notification pour le moment.");
    }

    [Fact]
    public async Task Projects_are_created_edited_along_the_workflow_and_deleted_once_no_task_uses_them()
    {
        var admin = await api.SignInPaidAsync(AdminEmail, AdminPassword);
        var name = "Projet testé " + Guid.NewGuid().ToString("N")[..6];
        using var ui = new FormsHarness();
        ui.OpenDashboard(admin);
        ui.Navigate("Projets");
        ui.Click(ui.FindText<Button>("＋  Nouveau projet"));
        // The first text box of the new-project dialog is the name field.
        ui.Run(() => InDialog<TextBox>(ui, "Nouveau projet")[0].Text = name);
        ui.Click(InDialog<Button>(ui, "Nouveau projet").Single(b => b.Text == "Créer le projet"));
        // Each project card carries the project name as its AccessibleName, which is how this
        // lookup and CardButton find it.
        ui.Find<Panel>(p => p.AccessibleName == name, "the new project's card");
        // The id is kept so the final assertion can check that this exact project is gone.
        var project = (await admin.GetAsync<List<ProjectDto>>("api/projects"))!.Single(p => p.Name == name);

        // The stage list holds the current stage and the workflow's ways out of it (Draft → InProgress).
        ui.Click(CardButton(ui, name, "Modifier le projet"));
        var stage = InDialog<ComboBox>(ui, "Modifier le projet").Single();
        // A fresh project is in Draft, so the list holds only Draft and the one stage the workflow
        // allows after it.
        Assert.Equal(["Brouillon", "En cours"], ui.Run(() => stage.Items.Cast<string>().ToArray()));
        // Index 1 selects "En cours"; the progress of 30 must then appear in the card label as
        // "Progression 30%".
        ui.Run(() => { stage.SelectedIndex = 1; InDialog<NumericUpDown>(ui, "Modifier le projet").Single().Value = 30; });
        ui.Click(InDialog<Button>(ui, "Modifier le projet").Single(b => b.Text == "Enregistrer"));
        ui.FindText<Label>("En cours · Progression 30%");

        // A task linked to the project, with no assignee, makes the first delete attempt fail.
        var task = await admin.PostJsonAsync<CreateKanbanTaskRequest, KanbanTaskDto>("api/kanban/tasks", new("Liée " + name, "", "todo", 2, project.Id, null));
        ui.Click(CardButton(ui, name, "Supprimer"));
        // The confirmation box is answered by naming both Yes and Oui as the button to press.
        ui.Answer("Confirmer", "Yes", "Oui");
        // The refusal box must be acknowledged before the second attempt, because its window would
        // otherwise still be open.
        ui.Answer("Projet non supprimé", "OK");
        ui.WaitUntil(() => !Open("Projet non supprimé"), "the refusal closed");
        // Removing the linked task leaves nothing using the project, so the second delete goes
        // through.
        await admin.DeleteAsync($"api/kanban/tasks/{task!.Id}");
        ui.Click(CardButton(ui, name, "Supprimer"));
        ui.Answer("Confirmer", "Yes", "Oui");
        ui.WaitUntil(() => !ui.Shows(name), "the card gone");
        // The server list confirms that the deletion reached the API and not only the page.
        Assert.DoesNotContain((await admin.GetAsync<List<ProjectDto>>("api/projects"))!, p => p.Id == project.Id);
    }

    [Fact]
    public async Task The_stand_in_enforces_the_workflow_and_only_an_admin_configures_it()
    {
        var user = await api.SignInPaidAsync(UserEmail, UserPassword);
        var project = (await user.PostJsonAsync<CreateProjectRequest, ProjectDto>("api/projects", new("Saut d’étape", "")))!;
        // Jumping from Draft straight to Approved skips stages, and the API answers 400, which
        // surfaces in the exception message.
        var skip = await Assert.ThrowsAnyAsync<Exception>(() => user.PutJsonAsync<UpdateProjectRequest, ProjectDto>(
            $"api/projects/{project.Id}", new(project.Name, "", ProjectStatus.Approved, 0)));
        Assert.Contains("400", skip.Message);
        // An ordinary user's attempt to change the workflow must fail in some way; only the
        // failure is checked, not its status code.
        await Assert.ThrowsAnyAsync<Exception>(() => user.PutJsonAsync<UpdateProjectWorkflowRequest, ProjectWorkflowDto>(
            "api/projects/workflow", new([new(ProjectStatus.Draft, ProjectStatus.Approved)])));
        using (var ui = new FormsHarness())
        {
            ui.OpenDashboard(user);
            ui.Navigate("Projets");
            ui.FindText<Button>("＋  Nouveau projet");
            // The page has loaded, since its creation button was found, yet it offers no workflow
            // button to this user.
            Assert.False(ui.Shows("Configurer le workflow"));
        }

        // The workflow editor changes shared state: it runs on its own stand-in.
        using var own = new StandInApiFixture();
        // This admin signs in on the private fixture, so the workflow change cannot leak into
        // tests sharing the collection fixture.
        var admin = await own.SignInPaidAsync(AdminEmail, AdminPassword);
        using var adminUi = new FormsHarness();
        adminUi.OpenDashboard(admin);
        adminUi.Navigate("Projets");
        var configure = adminUi.FindText<Button>("Configurer le workflow");
        adminUi.Click(configure);
        var choices = InDialog<CheckedListBox>(adminUi, "Workflow des projets").Single();
        Assert.Equal(5, adminUi.Run(() => choices.CheckedItems.Count));
        adminUi.Run(() => choices.SetItemChecked(choices.Items.IndexOf("Brouillon  →  Approuvé"), true));
        adminUi.Click(InDialog<Button>(adminUi, "Workflow des projets").Single(b => b.Text == "Enregistrer"));
        // Saving rebuilds the page, so a workflow button that is a different instance from the one
        // clicked shows the reload happened.
        adminUi.Find<Button>(b => b.Text.Contains("Configurer le workflow") && b != configure, "the page reloaded after the save");
        var workflow = await admin.GetAsync<ProjectWorkflowDto>("api/projects/workflow");
        Assert.Contains(new ProjectTransitionDto(ProjectStatus.Draft, ProjectStatus.Approved), workflow!.AllowedTransitions);
        Assert.Equal(6, workflow.AllowedTransitions.Count);
    }

    [Fact]
    public async Task Kanban_adds_a_task_in_its_lane_moves_it_with_the_picker_and_deletes_it()
    {
        var admin = await api.SignInPaidAsync(AdminEmail, AdminPassword);
        var title = "Tâche testée " + Guid.NewGuid().ToString("N")[..6];
        // The member id is looked up by name so the saved task's assignee can be compared with it.
        var camille = (await admin.GetAsync<List<WorkspaceMemberDto>>("api/workspace/members"))!.Single(m => m.Name == "Camille Roux").Id;
        using var ui = new FormsHarness();
        ui.OpenDashboard(admin);
        ui.Navigate("Kanban");
        var headers = new[] { "À FAIRE  ·  ", "EN COURS  ·  ", "BLOQUÉ  ·  ", "TERMINÉ  ·  " }.Select(lane => ui.FindText<Label>(lane)).ToList();
        // Each header sits above its lane, a lane taller than its column scrolls, and so does the board.
        ui.WaitUntil(() => headers.Select(header => (header, lane: header.Parent!.Controls.OfType<FlowLayoutPanel>().Single()))
            .All(l => l.lane.Top >= l.header.Bottom && l.lane.VerticalScroll.Visible == l.lane.DisplayRectangle.Height > l.lane.ClientSize.Height), "lanes under their headers, scrolling when full");
        // The board is the one auto-scrolling left-to-right panel; a visible horizontal scrollbar
        // shows its four lanes overflow its width.
        ui.WaitUntil(() => ui.All<FlowLayoutPanel>().Single(p => p.AutoScroll && p.FlowDirection == FlowDirection.LeftToRight).HorizontalScroll.Visible, "the board scrolls to its last lane");
        ui.Click(ui.FindText<Button>("＋  Ajouter une tâche"));
        // Each field label is as high as its text: Mono draws no line that does not fit.
        Assert.All(ui.Run(() => InDialog<Label>(ui, "Nouvelle tâche Kanban").Select(l => (l.Text, l.Height, Needed: TextRenderer.MeasureText(l.Text, l.Font).Height)).ToList()),
            label => Assert.True(label.Height >= label.Needed, label.Text));
        ui.Run(() =>
        {
            InDialog<TextBox>(ui, "Nouvelle tâche Kanban").First(t => !t.Multiline).Text = title;
            var combos = InDialog<ComboBox>(ui, "Nouvelle tâche Kanban");
            // The combos are taken in dialog order: lane, priority, then assignee.
            combos[0].SelectedIndex = 2; // Bloqué
            combos[1].SelectedIndex = 1; // Urgente
            combos[2].SelectedIndex = combos[2].FindStringExact("Camille Roux");
        });
        ui.Click(InDialog<Button>(ui, "Nouvelle tâche Kanban").Single(b => b.Text == "Ajouter"));
        // The lane picker is found through its card, whose AccessibleName is the task title two
        // levels up.
        var picker = ui.Find<ComboBox>(c => c.Parent?.Parent?.AccessibleName == title, "the task's lane picker");
        var task = (await admin.GetAsync<List<KanbanTaskDto>>("api/kanban/tasks"))!.Single(t => t.Title == title);
        Assert.Equal(("blocked", 3, (Guid?)camille), (task.Status, task.Priority, task.AssigneeId));
        Assert.Equal("Bloqué", ui.Run(() => picker.Text));

        // The picker is disabled while the move is saved, so a second pick cannot send a second update.
        Assert.False(ui.Run(() => { picker.SelectedIndex = 3; return picker.Enabled; }));
        // A different picker instance reading "Terminé" means the card was rebuilt in the done
        // lane.
        ui.Find<ComboBox>(c => c.Parent?.Parent?.AccessibleName == title && c != picker && c.Text == "Terminé", "the task in Terminé");
        // The move must reach the API as status "done", not only show on the page.
        Assert.Equal("done", (await admin.GetAsync<List<KanbanTaskDto>>("api/kanban/tasks"))!.Single(t => t.Id == task.Id).Status);

        ui.Click(CardButton(ui, title, "Supprimer"));
        ui.Answer("Confirmer", "Yes", "Oui");
        ui.WaitUntil(() => !ui.Shows(title), "the card gone");
        Assert.DoesNotContain((await admin.GetAsync<List<KanbanTaskDto>>("api/kanban/tasks"))!, t => t.Id == task.Id);
    }

    [Fact]
    public async Task Automations_create_edit_pause_resume_run_and_delete_a_job()
    {
        var admin = await api.SignInPaidAsync(AdminEmail, AdminPassword);
        var name = "Job testé " + Guid.NewGuid().ToString("N")[..6];
        using var ui = new FormsHarness();
        ui.OpenDashboard(admin);
        ui.Navigate("Automatisations");
        ui.Click(ui.FindText<Button>("＋  Nouvelle tâche planifiée"));
        ui.Run(() =>
        {
            var fields = InDialog<TextBox>(ui, "Nouvelle tâche planifiée");
            // The text boxes are taken in dialog order: name, schedule, then the job's
            // instructions.
            fields[0].Text = name; fields[1].Text = "every 2h"; fields[2].Text = "Compte les devis ouverts.";
        });
        ui.Click(InDialog<Button>(ui, "Nouvelle tâche planifiée").Single(b => b.Text == "Créer"));
        ui.FindText<Label>("every 2h · Active · Dernier état : scheduled");

        ui.Click(CardButton(ui, name, "Modifier"));
        // The second field is the schedule; it is replaced with a cron-style expression, which the
        // card then shows in place of "every 2h".
        ui.Run(() => InDialog<TextBox>(ui, "Modifier un job Hermes")[1].Text = "0 9 * * 1-5");
        ui.Click(InDialog<Button>(ui, "Modifier un job Hermes").Single(b => b.Text == "Enregistrer"));
        ui.FindText<Label>("0 9 * * 1-5 · Active");

        // Pausing changes both the state shown on the card and the last state reported.
        ui.Click(CardButton(ui, name, "Mettre en pause"));
        ui.FindText<Label>("0 9 * * 1-5 · En pause · Dernier état : paused");
        ui.Click(CardButton(ui, name, "Reprendre"));
        ui.FindText<Label>("0 9 * * 1-5 · Active");

        ui.Click(CardButton(ui, name, "Lancer maintenant"));
        // Running a job now first asks the user to accept possible token use; after a yes, the
        // card reports the last state as "ok".
        ui.Answer("Consommation potentielle de tokens", "Yes", "Oui");
        ui.FindText<Label>("0 9 * * 1-5 · Active · Dernier état : ok");

        ui.Click(CardButton(ui, name, "Supprimer"));
        ui.Answer("Confirmer", "Yes", "Oui");
        ui.WaitUntil(() => !ui.Shows(name), "the card gone");
    }

    [Fact]
    public async Task Automations_are_hidden_and_refused_to_a_user_without_the_grant()
    {
        var user = await api.SignInPaidAsync(UserEmail, UserPassword);
        using var ui = new FormsHarness();
        ui.OpenDashboard(user);
        // The dashboard still shows the automations figure, but as a dash, because this user lacks
        // the grant.
        Metric(ui, "Automatisations", "—");
        Assert.DoesNotContain(ui.All<NavigationButton>(), b => b.Text == "Automatisations");
        // The API refuses the list with 403 as well, so hiding the page is not the only barrier.
        var refused = await Assert.ThrowsAnyAsync<Exception>(() => user.GetAsync<System.Text.Json.JsonElement>("api/automations"));
        Assert.Contains("403", refused.Message);
    }

    [Fact]
    public async Task Approvals_approve_or_send_back_a_project_awaiting_review_and_tell_its_author()
    {
        var user = await api.SignInPaidAsync(UserEmail, UserPassword);
        var admin = await api.SignInPaidAsync(AdminEmail, AdminPassword);
        // Both projects are written by the ordinary user and brought to NeedsReview so they appear
        // in the admin's approval queue.
        var approved = await AwaitingReviewAsync(user, "À approuver ");
        var sentBack = await AwaitingReviewAsync(user, "À renvoyer ");
        using var ui = new FormsHarness();
        ui.OpenDashboard(admin);
        ui.Navigate("Approbations");
        // Each card leaves the queue once its decision is saved; the API then confirms Approved
        // for one and InProgress for the other.
        ui.Click(CardButton(ui, approved.Name, "✔  Approuver"));
        ui.WaitUntil(() => !ui.Shows(approved.Name), "the approved project gone from the queue");
        ui.Click(CardButton(ui, sentBack.Name, "Renvoyer en cours"));
        ui.WaitUntil(() => !ui.Shows(sentBack.Name), "the project sent back gone from the queue");

        var projects = (await admin.GetAsync<List<ProjectDto>>("api/projects"))!;
        Assert.Equal(ProjectStatus.Approved, projects.Single(p => p.Id == approved.Id).Status);
        Assert.Equal(ProjectStatus.InProgress, projects.Single(p => p.Id == sentBack.Id).Status);
        var notes = (await user.GetAsync<List<NotificationDto>>("api/notifications"))!;
        // Only the approval notification is checked: its title quotes the project name and its
        // message names the approving admin.
        Assert.Contains(notes, n => n.Title == $"Projet « {approved.Name} »" && n.Message == "Votre projet a été approuvé par Julien Lefèvre.");
    }

    /// <summary>
    /// The project is walked through Draft → InProgress → NeedsReview with one update per stage,
    /// since the workflow refuses skipped stages; each update's response feeds the next, with
    /// progress set to 50.
    /// </summary>
    private static async Task<ProjectDto> AwaitingReviewAsync(ApiClient author, string prefix)
    {
        var project = (await author.PostJsonAsync<CreateProjectRequest, ProjectDto>("api/projects", new(prefix + Guid.NewGuid().ToString("N")[..6], "")))!;
        foreach (var stage in new[] { ProjectStatus.InProgress, ProjectStatus.NeedsReview })
            project = (await author.PutJsonAsync<UpdateProjectRequest, ProjectDto>($"api/projects/{project.Id}", new(project.Name, "", stage, 50)))!;
        return project;
    }

    /// <summary>
    /// A dialog counts as open while any form in Application.OpenForms has that exact title.
    /// </summary>
    private static bool Open(string dialog) => Application.OpenForms.Cast<Form>().Any(f => f.Text == dialog);

    /// <summary>
    /// Dashboard figures expose their title and value together as the panel's AccessibleName, in
    /// the form "title : value".
    /// </summary>
    private static void Metric(FormsHarness ui, string title, string value)
        => ui.Find<Panel>(p => p.AccessibleName == $"{title} : {value}", $"figure « {title} : {value} »");

    /// <summary>
    /// Matching the button's grandparent against the card name keeps same-labelled buttons on other
    /// cards from matching.
    /// </summary>
    private static Button CardButton(FormsHarness ui, string card, string text)
        => ui.Find<Button>(b => b.Text == text && b.Parent?.Parent?.AccessibleName == card, $"« {text} » of « {card} »");

    private static List<T> InDialog<T>(FormsHarness ui, string dialog) where T : Control
    {
        // The first lookup waits until the dialog holds at least one control of this type, so the
        // list below cannot come back empty because the dialog has not opened yet.
        ui.Find<T>(c => c.FindForm()?.Text == dialog, $"dialog « {dialog} »");
        // All matches are gathered in one UI call, in the order All returns them; the tests rely
        // on that order when they index fields[0], combos[1] and so on.
        return ui.Run(() => ui.All<T>().Where(c => c.FindForm()?.Text == dialog).ToList());
    }
}
