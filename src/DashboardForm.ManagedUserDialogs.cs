/*
 * Admin dialogs opened from the dashboard for one managed user: assigning catalog models with a
 * reasoning effort, listing the user's devices, and issuing a temporary password. Each method
 * builds a modal Form in code, calls the admin endpoints through _api, and disposes the dialog on
 * every exit path. After a successful change, NavigateAsync("Utilisateurs") reloads the users
 * view. Failures are logged through _logger and reported in a message box instead of being thrown.
 */
using FenveTra.Contracts;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    /// <summary>
    /// Loads the model catalog and builds one row of model and effort pickers per slot. The save
    /// click checks the picks and closes the dialog. The result is then normalized by
    /// DesktopModelAssignmentPolicy.TryBuildAssignments and sent with a PUT.
    /// </summary>
    private async Task ConfigureUserModelAsync(UserDto user)
    {
        IReadOnlyList<ModelCatalogEntryDto> catalog;
        try
        {
            // A null response becomes an empty list, so it reaches the empty-catalog check below
            // instead of failing later.
            catalog = await _api.GetAsync<List<ModelCatalogEntryDto>>("api/admin/model-catalog") ?? [];
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Lecture du catalogue Hermes impossible");
            MessageBox.Show(this, exception.Message, "Modèle IA", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // With nothing selectable, every picker would offer only the placeholder, so the dialog is
        // never built.
        if (catalog.Count == 0)
        {
            MessageBox.Show(this, "Hermes ne publie aucun modèle sélectionnable. Vérifie sa configuration côté serveur.", "Modèle IA", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The dialog is created before the try so that the finally disposes it on every exit,
        // including cancel and validation returns.
        var dialog = new Form { Text = "Modèles IA · " + user.Email, ClientSize = new Size(760, 420), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Color.White };
        try
        {
            // With three slots, row 0 holds the headers, rows 1–3 the pickers and row 4 the bottom
            // panel. The fixed RowCount of 5 and the bottom panel at row 4 match this only when
            // MaximumModels is 3.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 3, RowCount = 5, BackColor = Color.White };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34)); // headers
            for (var index = 0; index < DesktopModelAssignmentPolicy.MaximumModels; index++)
            {
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
            }
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            layout.Controls.Add(new Label { Text = "Accès", AutoSize = true, ForeColor = Muted, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), Anchor = AnchorStyles.Left }, 0, 0);
            layout.Controls.Add(new Label { Text = "Modèle", AutoSize = true, ForeColor = Muted, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), Anchor = AnchorStyles.Left }, 1, 0);
            layout.Controls.Add(new Label { Text = "Raisonnement", AutoSize = true, ForeColor = Muted, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), Anchor = AnchorStyles.Left }, 2, 0);

            // These two arrays are parallel by index, and the saved effort is
            // effortValues[SelectedIndex], so their order must stay aligned. A null at index 0
            // means the provider default.
            string?[] effortValues = [null, "none", "minimal", "low", "medium", "high", "xhigh", "max", "ultra"];
            string[] effortLabels = ["Défaut fournisseur", "Désactivé", "Minimal", "Faible", "Moyen", "Élevé", "Très élevé", "Maximum", "Ultra"];
            var currentAssignments = DesktopModelAssignmentPolicy.GetCurrentAssignments(user);
            var modelPickers = new List<ComboBox>();
            var effortPickers = new List<ComboBox>();
            // A case-insensitive set of published ids that the save handler uses to reject models
            // no longer in the catalog.
            var catalogIds = catalog.Select(item => item.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

            for (var row = 0; row < DesktopModelAssignmentPolicy.MaximumModels; row++)
            {
                // Offset by one because layout row 0 holds the headers.
                var layoutRow = row + 1;
                var model = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9.5f) };
                // Index 0 is always the placeholder with a null Id, and later lookups rely on that
                // position.
                model.Items.Add(new ModelOption(null, "— Non attribué —"));
                foreach (var entry in catalog)
                {
                    // The resolved model is appended only when it differs from the id. For
                    // example, Id "a" with ResolvedModel "b" and IsDefault shows "a → b · défaut".
                    var alias = string.IsNullOrWhiteSpace(entry.ResolvedModel) || entry.ResolvedModel == entry.Id ? "" : " → " + entry.ResolvedModel;
                    model.Items.Add(new ModelOption(entry.Id, entry.Id + alias + (entry.IsDefault ? " · défaut" : "")));
                }

                // Null when the user has fewer assignments than this row number.
                var current = row < currentAssignments.Count ? currentAssignments[row] : null;
                var selectedModelIndex = 0;
                if (current is not null)
                {
                    // The search starts at 1 to skip the placeholder. FirstOrDefault yields 0 when
                    // nothing matches, and 0 is read as not found because the placeholder can
                    // never match.
                    selectedModelIndex = Enumerable.Range(1, model.Items.Count - 1).FirstOrDefault(index =>
                        string.Equals(((ModelOption)model.Items[index]).Id, current.ModelId, StringComparison.OrdinalIgnoreCase));
                    if (selectedModelIndex == 0)
                    {
                        // A model that is assigned but no longer published is kept as an extra
                        // item so the current setting stays visible. Because it is missing from
                        // catalogIds, the save handler refuses it until it is replaced.
                        model.Items.Add(new ModelOption(current.ModelId, current.ModelId + " · indisponible, à remplacer"));
                        selectedModelIndex = model.Items.Count - 1;
                    }
                }
                model.SelectedIndex = selectedModelIndex;
                modelPickers.Add(model);

                var effort = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9.5f) };
                effort.Items.AddRange(effortLabels);
                // A null effort finds index 0, the provider default. An effort string not in the
                // list gives -1 and also falls back to 0.
                var effortIndex = Array.IndexOf(effortValues, current?.ReasoningEffort);
                effort.SelectedIndex = effortIndex < 0 ? 0 : effortIndex;
                effortPickers.Add(effort);

                layout.Controls.Add(new Label { Text = $"Modèle {row + 1}", AutoSize = true, ForeColor = Ink, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Anchor = AnchorStyles.Left }, 0, layoutRow);
                layout.Controls.Add(model, 1, layoutRow);
                layout.Controls.Add(effort, 2, layoutRow);
            }

            var bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = Color.White };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bottom.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            bottom.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            bottom.Controls.Add(new Label { Text = "Choisis jusqu’à trois modèles distincts. Chaque niveau de raisonnement est conservé par modèle. Les changements s’appliquent aux nouveaux runs ; les clés restent côté serveur.", AutoSize = true, MaximumSize = new Size(680, 0), ForeColor = Muted, Anchor = AnchorStyles.Left }, 0, 0);

            // RightToLeft places save, which is added first, at the far right, with cancel to its
            // left.
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, BackColor = Color.White };
            var save = MakeActionButton("Enregistrer les modèles");
            save.Width = 190;
            // The cancel button's DialogResult closes the dialog by itself. Save has none, so only
            // its handler decides when the dialog closes with OK.
            var cancel = new Button { Text = "Annuler", DialogResult = DialogResult.Cancel, AutoSize = true };
            actions.Controls.Add(save);
            actions.Controls.Add(cancel);
            bottom.Controls.Add(actions, 0, 1);
            bottom.SetColumnSpan(actions, 2);
            layout.Controls.Add(bottom, 0, 4);
            layout.SetColumnSpan(bottom, 3);
            dialog.Controls.Add(layout);
            dialog.AcceptButton = save;
            dialog.CancelButton = cancel;
            // Placeholder rows are dropped, then both checks run on the remaining ids. For
            // example, picks "X", "x" and the placeholder give two ids but one distinct id under
            // case-insensitive comparison, so the duplicate warning appears and the dialog stays
            // open.
            save.Click += (_, _) =>
            {
                var selectedModels = modelPickers.Select(picker => ((ModelOption)picker.SelectedItem).Id).Where(id => !string.IsNullOrWhiteSpace(id)).ToArray();
                if (selectedModels.Any(id => !catalogIds.Contains(id!)))
                {
                    MessageBox.Show(dialog, "Un modèle sélectionné n’est plus publié par Hermes. Choisis un modèle disponible avant d’enregistrer.", "Modèle indisponible", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (selectedModels.Distinct(StringComparer.OrdinalIgnoreCase).Count() != selectedModels.Length)
                {
                    MessageBox.Show(dialog, "Chaque modèle doit être différent. Retire le doublon ou choisis un autre modèle.", "Modèle en double", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            };

            // Cancel, Escape or the close box end the method here without saving.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // The array keeps one slot per row, with null for an unassigned row. The effort is
            // read from the picker at the same index.
            var assignments = modelPickers.Select((picker, index) =>
            {
                var option = (ModelOption)picker.SelectedItem!;
                return option.Id is null ? null : new UserModelAssignmentDto(option.Id, effortValues[effortPickers[index].SelectedIndex]);
            }).ToArray();
            if (!DesktopModelAssignmentPolicy.TryBuildAssignments(assignments, out var normalized, out var validationError))
            {
                MessageBox.Show(this, validationError, "Affectation invalide", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                // The server's returned user is ignored, and the list is refreshed by reloading
                // the users view instead.
                await _api.PutJsonAsync<ConfigureUserModelsRequest, UserDto>($"api/admin/users/{user.Id:D}/models", new ConfigureUserModelsRequest(normalized));
                await NavigateAsync("Utilisateurs");
            }
            catch (Exception exception)
            {
                // The dialog is already closed here, and the finally still disposes it.
                _logger.Error(exception, "Affectation du modèle Hermes impossible");
                MessageBox.Show(this, exception.Message, "Modèle IA", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        finally
        {
            dialog.Dispose();
        }
    }

    /// <summary>
    /// Fetches the user's devices, adds one read-only label per device, and then shows the dialog.
    /// </summary>
    private async Task ShowManagedUserDevicesAsync(UserDto user)
    {
        var dialog = new Form { Text = "Appareils — " + user.FirstName + " " + user.LastName, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.Sizable, ClientSize = new Size(700, 470), MinimumSize = new Size(540, 350), MaximizeBox = true, MinimizeBox = false, BackColor = Paper, Font = new Font("Segoe UI", 9F) };
        try
        {
            var heading = new Label { Dock = DockStyle.Top, Height = 54, Padding = new Padding(18,14,12,8), Text = "Révoquer un appareil bloque ses jetons dès la prochaine requête.", ForeColor = Muted };
            var rows = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12), BackColor = Paper };
            var close = MakeActionButton("Fermer");
            close.Dock = DockStyle.Bottom;
            close.Height = 42;
            close.DialogResult = DialogResult.Cancel;
            dialog.CancelButton = close;
            // Fill is added first so that the Top heading and Bottom button, added later, claim
            // their edges before the list takes the remaining space.
            dialog.Controls.Add(rows);
            dialog.Controls.Add(heading);
            dialog.Controls.Add(close);
            // Loading happens before ShowDialog, so a failed request exits the method before the
            // dialog appears, and the finally still disposes it.
            await LoadManagedDevicesAsync();
            dialog.ShowDialog(this);

            async Task LoadManagedDevicesAsync()
            {
                // A null response leaves the list empty.
                var devices = await _api.GetAsync<List<DeviceDto>>($"api/admin/users/{user.Id:D}/devices") ?? [];
                // The last login is converted to local time and shown in the general short
                // date-time format.
                foreach (var device in devices)
                    rows.Controls.Add(new Label { AutoSize = true, ForeColor = Ink, Padding = new Padding(6), Text = $"{device.Name} · {(device.IsActive ? "Actif" : "Révoqué")} · dernière connexion {device.LastLoginAt.ToLocalTime():g}" });
            }
        }
        finally { dialog.Dispose(); }
    }

    private async Task ResetManagedUserPasswordAsync(UserDto user)
    {
        // Button2 (No) is the default button, so pressing Enter on the prompt does not start a
        // reset.
        if (MessageBox.Show(this, $"Générer un mot de passe temporaire pour {user.FirstName} {user.LastName} ?\n\nToutes ses sessions seront révoquées. Le secret ne sera affiché qu’une fois et devra être transmis par un canal séparé.", "Confirmer la réinitialisation", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        try
        {
            // A null response is turned into an exception so it goes through the same catch as a
            // failed request.
            var response = await _api.PostAsync<AdminPasswordResetResponse>("api/admin/users/" + user.Id + "/password/reset") ?? throw new InvalidOperationException("L’API n’a pas retourné le mot de passe temporaire.");
            var dialog = new Form { Text = "Mot de passe temporaire · affiché une seule fois", StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, ClientSize = new Size(620, 235), MaximizeBox = false, MinimizeBox = false, BackColor = Paper, Font = new Font("Segoe UI", 9F) };
            using (dialog)
            {
                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(20), BackColor = Paper };
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
                layout.Controls.Add(new Label { Text = $"Pour {user.FirstName} {user.LastName} · changement obligatoire à la prochaine connexion.", Dock = DockStyle.Fill, ForeColor = Ink, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
                // A read-only text box lets the admin select and copy the password without editing
                // it.
                var passwordBox = new TextBox { Text = response.TemporaryPassword, ReadOnly = true, Dock = DockStyle.Fill, Font = new Font("Consolas", 12F), BackColor = Color.White };
                layout.Controls.Add(passwordBox, 0, 1);
                var feedback = new Label { Text = "Transmettez ce secret séparément. À la fermeture, il ne sera plus récupérable.", Dock = DockStyle.Fill, ForeColor = Muted, TextAlign = ContentAlignment.MiddleLeft };
                layout.Controls.Add(feedback, 0, 2);
                var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, BackColor = Paper };
                var done = MakeActionButton("Terminé"); done.DialogResult = DialogResult.OK;
                var copy = MakeActionButton("Copier");
                // If the clipboard call throws, the error is logged, the admin is told to copy by
                // hand, and the text is preselected to make that easier.
                copy.Click += (_, _) => { try { Clipboard.SetText(passwordBox.Text); feedback.Text = "Copié dans le presse-papiers. Transmettez-le séparément."; } catch (Exception copyException) { _logger.Error(copyException, "Copie du mot de passe temporaire impossible"); feedback.Text = "Copie impossible : sélectionnez le texte et copiez-le manuellement."; passwordBox.SelectAll(); } };
                actions.Controls.Add(done); actions.Controls.Add(copy); layout.Controls.Add(actions, 0, 3);
                dialog.Controls.Add(layout); dialog.AcceptButton = done;
                // The password is cleared from the text box as soon as the dialog closes.
                dialog.FormClosed += (_, _) => passwordBox.Clear();
                dialog.ShowDialog(this);
                // The users view is refreshed however the dialog was closed.
                await NavigateAsync("Utilisateurs");
            }
        }
        catch (Exception exception)
        {
            // Any exception in the try lands here, including one from the refresh after the
            // password was already shown. The message is always the same rejection text.
            _logger.Error(exception, "Réinitialisation du mot de passe utilisateur impossible");
            MessageBox.Show(this, "Réinitialisation refusée. Vérifiez votre rôle et l’organisation du compte.", "Mot de passe inchangé", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
