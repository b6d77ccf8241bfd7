/*
 * Builds and shows a modal dialog in which an administrator edits one user's phone number, monthly
 * token ceiling and Cron, MCP and plugin rights, then sends them in a single PUT to the admin
 * access endpoint. The fields sit in a two-column table filled through AddDialogField, with the
 * buttons docked below it. The Save handler checks the phone, sends the request and closes the
 * dialog with OK only when the call succeeds. After an OK result the dashboard navigates to the
 * Utilisateurs view.
 */
using FenveTra.Contracts;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    private async Task ShowPermissionsDialogAsync(UserDto user)
    {
        // A null session user counts as not SuperAdmin, so the MCP and plugin boxes then stay
        // read-only and send back their stored values.
        bool isSuperAdminUser = _api.User?.Role == UserRole.SuperAdmin;
        using Form dialog = new()
        {
            Text = $"Droits & limites · {user.FirstName} {user.LastName}", StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, ClientSize = new(650, 510), MaximizeBox = false,
            MinimizeBox = false, BackColor = Paper, Font = new("Segoe UI", 9.0f)
        };
        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 2,
            Padding = new(20), BackColor = Paper
        };
        layout.ColumnStyles.Add(new(SizeType.Absolute, 220));
        layout.ColumnStyles.Add(new(SizeType.Percent, 100));
        // A missing phone shows as empty, which the save-time check rejects until a number is
        // entered.
        TextBox phone = new() { Text = user.PhoneNumber ?? "", MaxLength = 40, Dock = DockStyle.Fill };
        CheckBox unlimited = new() { Text = "Sans plafond mensuel", AutoSize = true, ForeColor = Ink,
            Checked = !user.MonthlyTokenLimit.HasValue };
        // The value is clamped into the control's own range because NumericUpDown throws when
        // Value falls outside Minimum and Maximum. With no stored limit it shows 100000, and a
        // stored 0 shows as 1.
        NumericUpDown tokenLimit = new()
        {
            Minimum = 1, Maximum = 1000000000, ThousandsSeparator = true,
            Value = Math.Clamp(user.MonthlyTokenLimit ?? 100000, 1, 1000000000),
            Dock = DockStyle.Left, Width = 190, Enabled = !unlimited.Checked
        };
        // The spinner is disabled while the ceiling is off, so its value is ignored and null is
        // sent instead.
        unlimited.CheckedChanged += (_, _) => tokenLimit.Enabled = !unlimited.Checked;
        CheckBox cron = new() { Text = "Autoriser les tâches Cron", AutoSize = true,
            ForeColor = Ink, Checked = user.CanManageAutomations };
        CheckBox mcp = new() { Text = "Autoriser la gestion MCP", AutoSize = true,
            ForeColor = Ink, Checked = user.CanManageMcp, Enabled = isSuperAdminUser };
        CheckBox plugins = new() { Text = "Autoriser la gestion des plugins", AutoSize = true,
            ForeColor = Ink, Checked = user.CanManagePlugins, Enabled = isSuperAdminUser };
        AddDialogField(layout, "Compte", new Label
        {
            Text = $"{user.FirstName} {user.LastName} · {user.Email}",
            AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Ink
        }, 0);
        AddDialogField(layout, "Téléphone", phone, 1);
        AddDialogField(layout, "Plafond de tokens / mois", tokenLimit, 2);
        AddDialogField(layout, "Limite", unlimited, 3);
        AddDialogField(layout, "Automatisations", cron, 4);
        AddDialogField(layout, "Serveurs MCP", mcp, 5);
        AddDialogField(layout, "Plugins Hermes", plugins, 6);
        Label note = new()
        {
            Text = isSuperAdminUser
                ? "MCP et plugins modifient le workspace Hermes partagé de cette organisation. Le droit Cron autorise la création, modification, exécution et suppression des tâches de l’organisation."
                : "Le rôle SuperAdmin seul peut modifier les droits MCP/plugins. Ces droits sont conservés tels quels. Les administrateurs disposent déjà de l’accès Cron par leur rôle.",
            AutoSize = true, MaximumSize = new(570, 0), ForeColor = Muted,
            Margin = new(3, 8, 3, 12)
        };
        layout.RowStyles.Add(new(SizeType.AutoSize));
        // The note takes row 7, after the field rows 0 to 6, and spans both columns so its
        // 570-pixel wrap width fits.
        layout.Controls.Add(note, 0, 7);
        layout.SetColumnSpan(note, 2);
        // With right-to-left flow the first control added, Save, ends up at the right edge and
        // Cancel sits to its left.
        FlowLayoutPanel buttons = new()
        {
            Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft,
            Padding = new(10, 7, 15, 7), BackColor = Paper
        };
        Button save = MakeActionButton("Enregistrer les droits");
        Button cancel = new() { Text = "Annuler", Width = 105, Height = 40,
            DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat };
        buttons.Controls.Add(save);
        buttons.Controls.Add(cancel);
        dialog.Controls.Add(layout);
        dialog.Controls.Add(buttons);
        // Enter triggers Save, while Escape or Annuler closes the dialog with Cancel through the
        // button's DialogResult.
        dialog.AcceptButton = save;
        dialog.CancelButton = cancel;
        save.Click += async (_, _) =>
        {
            string phoneText = phone.Text.Trim();
            // Trim removes only outer whitespace, so "06 12 34 56 78" still fails on its inner
            // spaces, and "0612345678" passes with 10 digits.
            if (phoneText.Length is < 10 or > 15 || !phoneText.All(char.IsDigit))
            {
                MessageBox.Show(dialog, "Le numéro de téléphone doit contenir entre 10 et 15 chiffres sans lettres ni espaces.",
                    "Contrôle du formulaire", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Sends what the access dialog sends: null as the limit when the ceiling is off, and
            // the MCP and plugin rights as shown, unchanged when their boxes are read-only. The
            // button stays disabled while the PUT runs and comes back only on failure.
            save.Enabled = false;
            try
            {
                // The spinner shows no decimal places, so ToInt64 turns its whole-number value
                // into the limit unchanged.
                await _api.PutJsonAsync<ConfigureUserAccessRequest, UserDto>($"api/admin/users/{user.Id:D}/access",
                    new ConfigureUserAccessRequest(phoneText, unlimited.Checked ? null : decimal.ToInt64(tokenLimit.Value), cron.Checked, mcp.Checked, plugins.Checked));
                // Setting DialogResult on a modal form is what makes ShowDialog below return OK.
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Configuration des droits utilisateur impossible");
                MessageBox.Show(dialog, "Les droits n’ont pas été modifiés. Vérifiez votre rôle et les limites saisies.",
                    "Droits inchangés", MessageBoxButtons.OK, MessageBoxIcon.Error);
                save.Enabled = true;
            }
        };
        // Only a successful save yields OK, so cancelling or closing the window skips navigation.
        if (dialog.ShowDialog(this) == DialogResult.OK)
            await NavigateAsync("Utilisateurs");
    }
}
