/*
 * Edits an existing account's role, agent limit and assigned agents in a modal dialog, then stops
 * an active chat run. SaveUserAsync loads the agent list, builds the dialog and, on Save, posts
 * the whole user record back. It reopens the users page only when the post succeeded.
 * StopChatAsync asks the API to stop the conversation and only then marks the stop and cancels the
 * local token, re-enabling the button if the call fails.
 */
using FenveTra.Contracts;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    private async Task SaveUserAsync(UserDto user)
    {
        // A null response becomes an empty list, so the dialog still opens with no agents to
        // check.
        var agents = await _api.GetAsync<List<AgentDto>>("api/agents") ?? [];
        using var dialog = new Form
        {
            Text = "Modifier les accès utilisateur",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            ClientSize = new Size(620, 410),
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Paper,
            Font = new Font("Segoe UI", 9F)
        };
        var fields = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(20), BackColor = Paper };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var role = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        role.Items.Add(UserRole.User);
        // Only a SuperAdmin is offered the Admin role. If the user's current role is not among the
        // items, nothing is selected and Save reports an error until a role is picked.
        if (_api.User?.Role == UserRole.SuperAdmin) role.Items.Add(UserRole.Admin);
        role.SelectedItem = user.Role;
        // NumericUpDown rejects a Value outside its range, so the stored limit is clamped first.
        var maxAgents = new NumericUpDown { Minimum = 0, Maximum = MemberSeatPolicy.UnlimitedSeatLimit, Value = Math.Clamp(user.MaxAgents, 0, MemberSeatPolicy.UnlimitedSeatLimit) };
        AddEditorField("Rôle (sessions révoquées si modifié)", role, 0);
        AddEditorField("Limite de profils agents", maxAgents, 1);
        var assignedAgents = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, BorderStyle = BorderStyle.FixedSingle };
        // Ordinal matching against the agent ids; a null list means nothing starts checked.
        var selected = (user.AssignedAgentIds ?? []).ToHashSet(StringComparer.Ordinal);
        foreach (var agent in agents) assignedAgents.Items.Add(agent, selected.Contains(agent.Id));
        // The list shows each agent's name while the items stay AgentDto objects, which Save reads
        // back for their ids.
        assignedAgents.DisplayMember = nameof(AgentDto.Name);

        // Agents aren't required at creation time. Admins may provision an account first and grant
        // selected agent profiles later when business requirements are known.
        fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 135));
        // Row 2 follows the two rows added by AddEditorField, so the agent list sits below the
        // role and limit fields.
        fields.Controls.Add(new Label { Text = "Agents assignés (facultatif)", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Ink }, 0, 2);
        fields.Controls.Add(assignedAgents, 1, 2);
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 58,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(10, 7, 15, 7),
            BackColor = Paper
        };
        var save = MakeActionButton("Enregistrer");
        var cancel = new Button { Text = "Annuler", Width = 105, Height = 40, DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat };
        actions.Controls.Add(save);
        actions.Controls.Add(cancel);
        dialog.Controls.Add(fields);
        dialog.Controls.Add(actions);
        dialog.CancelButton = cancel;
        save.Click += async (_, _) =>
        {
            // Value is a decimal, so it is checked against int.MaxValue before the cast below.
            if (role.SelectedItem is not UserRole selectedRole || maxAgents.Value > int.MaxValue)
            {
                ShowErrorDialog("Vérifiez les champs du compte.");
                return;
            }

            // Sorting the checked ids ordinally sends them in a stable order, whatever order they
            // were checked in.
            var selectedAgentIds = assignedAgents.CheckedItems
                .OfType<AgentDto>()
                .Select(agent => agent.Id)
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToArray();
            try
            {
                // Identity fields and the validity date are sent back unchanged; only the role,
                // the limit and the agent ids come from the dialog.
                await _api.PostJsonAsync<CreateOrUpdateUserRequest, UserDto>("api/admin/users", new CreateOrUpdateUserRequest(
                    user.WindowsUsername,
                    user.UserPrincipalName,
                    user.DisplayName,
                    user.Email,
                    selectedRole,
                    true,
                    user.PrivilegesValidUntilUtc,
                    (int)maxAgents.Value,
                    selectedAgentIds));
                // Setting DialogResult closes the modal dialog. When the post throws, the dialog
                // stays open and shows the error.
                dialog.DialogResult = DialogResult.OK;
                save.FlatStyle = FlatStyle.Flat;
            }
            catch (Exception exception) { ShowErrorDialog(exception.Message, exception); }
        };
        if (dialog.ShowDialog(this) == DialogResult.OK) await NavigateAsync("Utilisateurs");

        // Each call adds a 44-pixel row with the label in column 0 and the filled control in
        // column 1.
        void AddEditorField(string label, Control control, int row)
        {
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            fields.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Ink }, 0, row);
            control.Dock = DockStyle.Fill;
            fields.Controls.Add(control, 1, row);
        }
    }

    private async Task StopChatAsync()
    {
        if (_stopButton is null) return;
        // Disabled first so a second click cannot send another stop while this one is pending;
        // after a successful stop it stays disabled.
        _stopButton.Enabled = false;
        try
        {
            await _api.StopChatAsync(_conversationId);
            // The stop flag is set and the token cancelled only after the server has accepted the
            // stop.
            _chatStopRequested = true;
            _chatCancellation?.Cancel();
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Arrêt du chat impossible");
            // On failure a notice bubble is added to the transcript and the button becomes usable
            // again.
            _messages?.Controls.Add(MessageBubble("Aucun run actif n’a pu être arrêté. La réponse peut déjà être terminée.", false, notice: true));
            _stopButton.Enabled = true;
        }
    }
}
