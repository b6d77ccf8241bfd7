/*
 * Builds the dashboard's admin dialogs, Kanban task actions and catalogue pages, each sending its
 * change to the server through _api. The device dialog runs one local loader both before it is
 * shown and after each revocation, so the list is always rebuilt from the server. The user dialog
 * gathers role, seat capacity and agent choices and sends them in one PUT on save. Kanban
 * deletions and status changes rebuild the board by navigating to "Kanban" again once the server
 * accepts them. Catalogue pages pair every card with its search text and state, and the search box
 * and state filter then toggle card visibility through ApplyCatalogSearch.
 */
using System.Text.Json;
using FenveTra.Contracts;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    /// <summary>
    /// Lists a user's devices in a modal, with a revoke button on each active one; the local
    /// loadAsync is awaited once before the dialog opens and runs again after every successful
    /// revocation.
    /// </summary>
    private async Task ShowAdminDevicesDialogAsync(UserDto user)
    {
        using var form = ModalForm("Appareils enregistrés", 820, 600);
        var heading = new Label { Dock = DockStyle.Top, Height = 70, Padding = new Padding(28, 18, 28, 0), ForeColor = Ink, Font = new Font("Segoe UI", 13F, FontStyle.Bold) };
        var rows = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(22) };
        form.Controls.Add(rows);
        form.Controls.Add(heading);
        async Task loadAsync()
        {
            // Layout is suspended before clearing so the rebuilt list is laid out once; the
            // finally block resumes it even after a load failure. The old rows are disposed.
            rows.SuspendLayout();
            // The children are copied to an array first so the loop does not walk the live
            // collection while its controls are disposed.
            foreach (var previous in rows.Controls.Cast<Control>().ToArray()) previous.Dispose();
            rows.Controls.Clear();
            try
            {
                // A null response is treated as an empty list; the "D" format writes the id as
                // hyphenated digits with no braces.
                var devices = await _api.GetAsync<List<DeviceDto>>($"api/admin/users/{user.Id:D}/devices", CancellationToken.None) ?? [];
                // The heading counts only active devices, while the rows below also list revoked
                // ones.
                heading.Text = $"{devices.Count(device => device.IsActive)} appareil(s) actif(s) · révocation immédiate des sessions à la prochaine requête.";
                if (devices.Count == 0) rows.Controls.Add(WhiteCard("Aucun appareil", "Cet utilisateur n’a enregistré aucun appareil de confiance."));
                foreach (var device in devices)
                {
                    // Rows fill the panel width minus 44 (its 22-pixel padding on each side) but
                    // never drop below 460: a client width of 800 gives 756, and 400 gives 460.
                    var row = new Panel { Width = Math.Max(460, rows.ClientSize.Width - 44), Height = 74, BackColor = Color.White, Margin = new Padding(2, 2, 2, 8), Padding = new Padding(12) };
                    // When RevokedAt is null the interpolation yields an empty date, leaving just
                    // "Révoqué le ".
                    var status = device.IsActive ? "Actif" : $"Révoqué le {device.RevokedAt?.ToLocalTime():g}";
                    var label = new Label { Dock = DockStyle.Fill, ForeColor = Ink, TextAlign = ContentAlignment.MiddleLeft, Text = $"{device.Name} · {status}\r\nDernière connexion : {device.LastLoginAt.ToLocalTime():g}" };
                    row.Controls.Add(label);
                    // Only active devices get a revoke button, so a revoked row is read-only.
                    if (device.IsActive)
                    {
                        var revoke = MakeActionButton("Révoquer");
                        revoke.Dock = DockStyle.Right;
                        revoke.Width = 112;
                        // The handler asks for confirmation, then disables the button against
                        // repeated clicks; on success loadAsync disposes this row and builds a new
                        // one, so the button is re-enabled only on failure.
                        revoke.Click += async (_, _) =>
                        {
                            if (MessageBox.Show(form, $"Révoquer « {device.Name} » pour {user.FirstName} {user.LastName} ?", "Révoquer l’appareil", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                            revoke.Enabled = false;
                            try
                            {
                                await _api.DeleteAsync($"api/admin/users/{user.Id:D}/devices/{device.Id:D}", CancellationToken.None);
                                await loadAsync();
                            }
                            catch (Exception ex)
                            {
                                _logger.Error(ex, "Révocation administrative d’appareil impossible");
                                MessageBox.Show(form, "L’appareil n’a pas pu être révoqué. Vérifiez votre rôle et réessayez.", "Action refusée", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                revoke.Enabled = true;
                            }
                        };
                        row.Controls.Add(revoke);
                    }
                    rows.Controls.Add(row);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Chargement administratif des appareils impossible");
                heading.Text = "La liste des appareils est indisponible.";
                rows.Controls.Add(WhiteCard("Chargement impossible", "Vérifiez vos droits et la connexion au serveur, puis rouvrez cet écran."));
            }
            finally { rows.ResumeLayout(); }
        }
        // A failed first load still opens the dialog, showing the error card instead of device
        // rows.
        await loadAsync();
        form.ShowDialog(this);
    }

    /// <summary>
    /// Edits a user's role and, when canManageAgents is true, their agent capacity and assigned
    /// agents; the agent list is loaded before the dialog opens.
    /// </summary>
    private async Task ShowAdminUserDialogAsync(UserDto user, bool canManageAgents)
    {
        using var form = ModalForm("Gérer un utilisateur", 720, 690);
        var actions = new Panel { Dock = DockStyle.Bottom, Height = 76, BackColor = Color.White, Padding = new Padding(22, 16, 22, 14) };
        var save = MakeActionButton("Enregistrer", accent: true);
        save.Dock = DockStyle.Right;
        var cancel = MakeActionButton("Annuler");
        cancel.Dock = DockStyle.Right;
        cancel.Width = 112;
        cancel.Margin = new Padding(0, 0, 12, 0);
        actions.Controls.Add(save);
        actions.Controls.Add(cancel);
        var fields = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(28), ColumnCount = 2, RowCount = 6, AutoScroll = true };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        form.Controls.Add(fields);
        form.Controls.Add(actions);
        var role = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        role.Items.Add(UserRole.User);
        role.Items.Add(UserRole.SuperAdmin);
        role.SelectedItem = user.Role;
        // A stored MaxAgents is clamped into the control's range, so a value below
        // MinimumPaidSeats shows as that minimum; with no stored value, SeatsInUse is used as it
        // stands.
        var maxAgents = new NumericUpDown { Minimum = MemberSeatPolicy.MinimumPaidSeats, Maximum = MemberSeatPolicy.UnlimitedSeatLimit, Value = user.MaxAgents is { } maxAgentsValue ? Math.Min(MemberSeatPolicy.UnlimitedSeatLimit, Math.Max(MemberSeatPolicy.MinimumPaidSeats, maxAgentsValue)) : user.SeatsInUse };
        var assignedAgents = new CheckedListBox { CheckOnClick = true, Height = 165 };

        // Each call appends one 60-pixel row style and places the caption in column 0 and the
        // control in column 1 at the given row index.
        void add(string caption, Control control, int row)
        {
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            fields.Controls.Add(new Label { Text = caption, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Ink }, 0, row);
            control.Dock = DockStyle.Fill;
            control.Margin = new Padding(3, 9, 3, 9);
            fields.Controls.Add(control, 1, row);
        }
        add("Rôle", role, 0);
        try
        {
            // Without agent rights the capacity and agent fields are never added, yet the save
            // handler still reads them, so the request carries the initial capacity and an empty
            // agent list.
            if (canManageAgents)
            {
                add("Capacité agents", maxAgents, 1);
                add("Agents assignés", assignedAgents, 2);
                var agents = await _api.GetAsync<List<AgentDto>>("api/platform/agents", CancellationToken.None) ?? [];
                assignedAgents.Items.AddRange(agents.Cast<object>().ToArray());
                // Index i lines up with the list box because the items were added in the same
                // order as agents; assigned ids are compared ordinally.
                for (var i = 0; i < agents.Count; i++) assignedAgents.SetItemChecked(i, user.AssignedAgentIds.Contains(agents[i].Id, StringComparer.Ordinal));
            }

            // The handler is attached inside the try, so a failed agent load skips the dialog and
            // shows the load error instead.
            save.Click += async (_, _) =>
            {
                var newRole = (UserRole)role.SelectedItem!;
                // Confirmation is asked only when the role actually changes, with No as the
                // default button.
                if (newRole != user.Role &&
                    MessageBox.Show(this, $"Changer le rôle de {user.FirstName} {user.LastName} ? Toutes ses sessions actives seront révoquées.", "Confirmer le changement de rôle", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                save.Enabled = false;
                try
                {
                    // OfType keeps only AgentDto entries, so the ids sent are exactly the checked
                    // agents.
                    var selectedAgents = assignedAgents.CheckedItems.OfType<AgentDto>().Select(agent => agent.Id).ToArray();
                    var request = new UpdateManagedUserRequest(newRole, (int)maxAgents.Value, selectedAgents);
                    // The returned UserDto is not used; success is judged only by the call not
                    // throwing.
                    await _api.PutJsonAsync<UpdateManagedUserRequest, UserDto>($"api/admin/users/{user.Id}", request, CancellationToken.None);
                    form.DialogResult = DialogResult.OK;
                    form.Close();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Modification des accès utilisateur impossible");
                    MessageBox.Show(form, "Modification refusée. Vérifiez votre rôle et assurez-vous qu’un administrateur actif reste dans l’organisation.", "Accès non modifiés", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    save.Enabled = true;
                }
            };
            // _workspace is cleared only when a save succeeded and closed the form with OK;
            // cancelling leaves it untouched.
            if (form.ShowDialog(this) == DialogResult.OK) _workspace = null;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Chargement du formulaire d’accès utilisateur impossible");
            MessageBox.Show(this, "Impossible de charger les droits actuels pour le moment.", "Gestion des accès", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task DeleteKanbanTaskAsync(KanbanTaskDto task)
    {
        // Nothing is sent unless the user confirms with Yes.
        if (MessageBox.Show(this, $"Supprimer « {task.Title} » ?", "Confirmer", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try
        {
            // The string id is escaped because it becomes a single path segment.
            await _api.DeleteAsync($"api/kanban/tasks/{Uri.EscapeDataString(task.Id)}", CancellationToken.None);
            // The board is rebuilt from the server rather than removing the card locally.
            await NavigateAsync("Kanban");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Suppression de tâche impossible");
            MessageBox.Show(this, "La tâche n’a pas pu être supprimée.", "Kanban", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void UpdateKanbanTaskState(KanbanTaskDto task, ComboBox state)
    {
        var value = state.SelectedIndex switch { 1 => "in_progress", 2 => "blocked", 3 => "done", _ => "todo" };
        // An unchanged status sends no request and leaves the combo enabled.
        if (value == task.Status) return;
        state.Enabled = false;
        // The task is discarded deliberately; CommitKanbanTaskStateAsync catches its own
        // exceptions, and the combo stays disabled until it finishes or fails.
        _ = CommitKanbanTaskStateAsync(task, value, state);
    }

    private async Task CommitKanbanTaskStateAsync(KanbanTaskDto task, string value, ComboBox state)
    {
        try
        {
            // The PATCH resends the task's other fields unchanged, with only the status replaced
            // by value.
            await _api.PatchJsonAsync<UpdateKanbanTaskRequest, KanbanTaskDto>($"api/kanban/tasks/{Uri.EscapeDataString(task.Id)}",
                new UpdateKanbanTaskRequest(task.Title, task.Description, value, task.Priority, task.ProjectId, task.AssigneeId),
                CancellationToken.None);
            await NavigateAsync("Kanban");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Déplacement de tâche Kanban impossible");
            MessageBox.Show(this, "La tâche n’a pas pu changer de colonne.", "Kanban", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // The combo is re-enabled only on failure, and its selection is left as the user chose
            // it; on success the whole page is rebuilt.
            state.Enabled = true;
        }
    }

    /// <summary>
    /// Fills a catalogue page: an unavailable endpoint gets a single notice card, an empty list
    /// gets only the count card, and otherwise a search box, a state filter and a card grid are
    /// added.
    /// </summary>
    private void InitializeCatalogPage(FlowLayoutPanel page, string title, PageEndpointResult<JsonElement> result, IReadOnlyList<JsonElement> items, Action? onAction = null)
    {
        if (!result.Available)
        {
            page.Controls.Add(WhiteCard(title, "Ce catalogue est temporairement indisponible. Réessayez dans quelques instants."));
            return;
        }

        var content = items.Count == 0
            ? "Aucun élément disponible pour le moment."
            : $"{items.Count} élément(s) disponible(s) dans votre espace.";
        page.Controls.Add(WhiteCard(title, content));

        if (items.Count == 0) return;

        var searchBox = new TextBox
        {
            PlaceholderText = "Rechercher par titre, état, alias ou description…",
            Dock = DockStyle.Top,
            Height = 40,
            BorderStyle = BorderStyle.None,
            BackColor = Color.White,
            ForeColor = Ink,
            Font = new Font("Segoe UI", 10.5F),
            Margin = new Padding(0, 0, 0, 10)
        };
        var stateFilter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top, Height = 40, Margin = new Padding(0, 0, 0, 10) };
        stateFilter.Items.AddRange(["Tous les états", "Actif", "Planification", "Terminé", "Archivé", "En pause", "Inactif"]);
        stateFilter.SelectedIndex = 0;
        // Controls appear in the order they are added, so the state filter comes before the search
        // box.
        page.Controls.Add(stateFilter);
        page.Controls.Add(searchBox);
        // Filled in the loop below; applySearch reads the list each time it runs, so cards added
        // later are still filtered.
        var searchableCards = new List<(Panel Card, string Text, bool? Active)>();
        void applySearch() => ApplyCatalogSearch(searchableCards, searchBox.Text.Trim(), stateFilter.SelectedIndex);
        searchBox.TextChanged += (_, _) => applySearch();
        stateFilter.SelectedIndexChanged += (_, _) => applySearch();

        var rows = new ResponsiveCardGrid(370, 2) { Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 10) };
        foreach (var item in items)
        {
            var card = JsonItemCard(item);
            var (text, active) = CatalogSearchEntry(item);
            searchableCards.Add((card, text, active));
            rows.Controls.Add(card);
        }
        page.Controls.Add(rows);
        // One pass right after building applies the initial empty query and "Tous les états"
        // filter to every card.
        applySearch();
    }

    /// <summary>The searchable text of a catalogue item (title part, a newline, its description) and its state.</summary>
    private static (string Text, bool? Active) CatalogSearchEntry(JsonElement item)
    {
        var titleText = HermesCatalogFormatter.GetDisplayTitle(item, "");
        // The item's name is used, or its id when no name is found, or an empty string.
        var name = ReadProperty(item, "name") ?? ReadProperty(item, "id") ?? "";
        // Blank parts and case-insensitive duplicates are dropped, so a title "Deploy" and a name
        // "deploy" give just "Deploy".
        var detail = string.Join(" ", new[] { titleText, name }.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase));
        var description = ReadProperty(item, "description") ?? "";
        // Active is true or false only when the item is an object whose "enabled" value is a JSON
        // boolean; a missing key or a value such as "yes" gives null.
        var active = item.ValueKind == JsonValueKind.Object && item.TryGetProperty("enabled", out var enabled) &&
            (enabled.ValueKind is JsonValueKind.True or JsonValueKind.False) ? enabled.GetBoolean() : (bool?)null;
        // Title text and description are joined with a newline that ApplyCatalogSearch splits on,
        // so a newline inside the title part would move the rest into the subtitle.
        return (detail + "\n" + description, active);
    }

    /// <summary>Shows only the cards whose text and state match the query and the state filter.</summary>
    private static void ApplyCatalogSearch(IEnumerable<(Panel Card, string Text, bool? Active)> cards, string query, int state)
    {
        foreach (var item in cards)
        {
            // The split is at the first newline only; text with no newline becomes the whole title
            // with an empty subtitle.
            var newline = item.Text.IndexOf('\n');
            var title = newline < 0 ? item.Text : item.Text[..newline];
            var subtitle = newline < 0 ? "" : item.Text[(newline + 1)..];
            // Visibility is recomputed for every card on each call, so clearing the query or
            // filter shows cards hidden earlier.
            item.Card.Visible = DesktopCatalogFilter.Matches(query, state, title, subtitle, item.Active);
        }
    }
}
