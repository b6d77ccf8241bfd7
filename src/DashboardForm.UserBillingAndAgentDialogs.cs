/*
 * Two modal dialogs on the dashboard form collect input, send it to the API through `_api` and
 * then reload a page. The billing dialog gathers a plan, a monthly price, a currency, a phone
 * number and subscription dates; it checks them only after the dialog closes, posts them to the
 * admin billing issue endpoint and shows the number of the returned invoice. The agent dialog
 * first checks whether a profile may be created, then checks its four fields inside the save
 * click, and posts either to the caller's own agents or to the chosen user's. Both log any failure
 * through `_logger` and show the exception message.
 */
using System.Text.RegularExpressions;
using FenveTra.Contracts;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    /// <summary>
    /// The entries are checked only once the dialog has closed with OK. If they are invalid, a
    /// warning is shown and the method returns without reopening the dialog, so the entries are
    /// lost. `returnToBillingPage` picks which page is reloaded after success.
    /// </summary>
    private async Task ConfigureUserBillingAsync(UserDto user, bool returnToBillingPage = false)
    {
        using var dialog = new Form
        {
            Text = $"Plan et facture · {user.FirstName} {user.LastName}",
            Width = 560,
            Height = 480,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Color.White
        };
        // Rows 0–6 size to their field, and row 7 takes the remaining height for the note and
        // buttons.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 2, RowCount = 8, AutoSize = false, BackColor = Color.White };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
        for (var i = 0; i < 7; i++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var planBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        planBox.Items.AddRange(new object[] { "Standard", "Business", "Professional" });
        // A DropDownList can only select an existing item, so a null or unknown stored plan falls
        // back to Standard.
        planBox.SelectedItem = planBox.Items.Contains(user.BillingPlan ?? "") ? user.BillingPlan : "Standard";
        // Assigning a Value outside Minimum..Maximum throws, so the stored amount is clamped
        // first; a stored 1,500,000 shows as 1,000,000. Zero is allowed here but rejected after
        // the dialog closes.
        var amount = new NumericUpDown { Minimum = 0m, Maximum = 1_000_000m, DecimalPlaces = 2, Increment = 1m, Value = Math.Clamp(user.MonthlyAmount, 0m, 1_000_000m), Dock = DockStyle.Fill };
        var currency = new TextBox { Text = string.IsNullOrWhiteSpace(user.BillingCurrency) ? "EUR" : user.BillingCurrency, MaxLength = 3, CharacterCasing = CharacterCasing.Upper, Dock = DockStyle.Fill };
        var phone = new TextBox { Text = user.PhoneNumber ?? "", MaxLength = 40, Dock = DockStyle.Fill };
        // Shows the UTC date of the stored start, or today's UTC date when there is none.
        var start = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = (user.SubscriptionStartedAt ?? DateTimeOffset.UtcNow).UtcDateTime.Date, Dock = DockStyle.Fill };
        // With no stored expiry, the default is one month after today's UTC date.
        var expires = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = user.SubscriptionExpiresAt?.UtcDateTime.Date ?? DateTime.UtcNow.Date.AddMonths(1), Dock = DockStyle.Fill };

        AddField("Utilisateur", new Label { Text = $"{user.FirstName} {user.LastName} · {user.Email}", AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Color.FromArgb(37, 51, 44) }, 0);
        AddField("Plan", planBox, 1);
        AddField("Prix mensuel", amount, 2);
        AddField("Devise ISO · 3 lettres", currency, 3);
        AddField("Téléphone", phone, 4);
        AddField("Début (UTC)", start, 5);
        AddField("Expiration (fin de journée UTC)", expires, 6);

        var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Color.White };
        actions.Controls.Add(new Label { Text = "Le prix est saisi par l’administrateur. La facture PDF sera créée et apparaîtra dans Facturation pour cet utilisateur.", AutoSize = true, MaximumSize = new Size(500, 0), ForeColor = Muted }, 0, 0);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var issueButton = MakeActionButton("Enregistrer et émettre la facture");
        // Setting DialogResult makes a click close the dialog at once, with no check at that
        // point.
        issueButton.DialogResult = DialogResult.OK;
        var cancelButton = new Button { Text = "Annuler", DialogResult = DialogResult.Cancel, AutoSize = true };
        buttons.Controls.Add(issueButton);
        buttons.Controls.Add(cancelButton);
        actions.Controls.Add(buttons, 0, 1);
        layout.Controls.Add(actions, 0, 7);
        layout.SetColumnSpan(actions, 2);

        dialog.Controls.Add(layout);
        dialog.AcceptButton = issueButton;
        dialog.CancelButton = cancelButton;
        // Cancel, Escape or the close box all return here before any API call.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        // The price must be above zero, the trimmed currency exactly three letters, the start no
        // later than today (UTC), and the expiry strictly after the start. A start and expiry on
        // the same day fail; an expiry one day later passes.
        if (amount.Value <= 0m
            || !Regex.IsMatch(currency.Text.Trim(), "^[A-Za-z]{3}$")
            || start.Value.Date > DateTime.UtcNow.Date
            || expires.Value.Date <= start.Value.Date)
        {
            MessageBox.Show(this, "Saisis un prix mensuel positif, une devise de 3 lettres, un début aujourd’hui ou antérieur et une expiration après le début.", "Facturation invalide", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            // The currency is sent in upper case. A null response is turned into an exception so
            // the catch below reports it like an HTTP failure.
            var invoice = await _api.PostJsonAsync<ConfigureUserBillingRequest, BillingInvoiceDto>(
                    $"api/admin/users/{user.Id:D}/billing/issue",
                    new ConfigureUserBillingRequest(
                        amount.Value,
                        currency.Text.Trim().ToUpperInvariant(),
                        0,
                        planBox.SelectedItem?.ToString() ?? "Standard",
                        FactureDateToUtc(start.Value),
                        FactureEndDateToUtc(expires.Value),
                        phone.Text.Trim()))
                ?? throw new InvalidOperationException("L’API n’a pas retourné la facture créée.");
            // The page is reloaded before the confirmation so the list behind the message box
            // already shows the new state.
            if (returnToBillingPage) await NavigateAsync("Paiements à valider");
            else await NavigateAsync("Utilisateurs");
            MessageBox.Show(this, $"Facture {invoice.InvoiceNumber} créée pour {user.FirstName} {user.LastName}. Elle est maintenant visible dans sa page Facturation Desktop/web.", "Facture disponible", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception exception)
        {
            // Any exception from the post or from the navigation ends up here and is logged.
            _logger.Error(exception, "Configuration du plan ou émission de facture impossible");
            MessageBox.Show(this, exception.Message, "Facturation", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        // Local helper that captures `layout`; it puts the label in column 0 and the control in
        // column 1 of the given row.
        void AddField(string label, Control control, int row)
        {
            layout.Controls.Add(FieldLabel(label), 0, row);
            layout.Controls.Add(control, 1, row);
        }

        // Keeps only the picked calendar day and marks it as UTC with no time-zone conversion, so
        // day D becomes D 00:00:00 +00:00.
        static DateTimeOffset FactureDateToUtc(DateTime value) =>
            new DateTimeOffset(DateTime.SpecifyKind(value.Date, DateTimeKind.Utc));

        // Takes day D to D+1 00:00 UTC and then subtracts one tick, giving D 23:59:59.9999999 UTC,
        // the end of day named in the field label.
        static DateTimeOffset FactureEndDateToUtc(DateTime value) =>
            new DateTimeOffset(DateTime.SpecifyKind(value.Date, DateTimeKind.Utc)).AddDays(1).AddTicks(-1);
    }

    /// <summary>
    /// `agentsCreated` is the number of profiles the user already has and is shown as used/max in
    /// the header. With `own` true, only suspension and quota are checked here; otherwise
    /// DesktopManagedAgentPolicy decides, given the signed-in API user.
    /// </summary>
    private async Task CreateManagedAgentAsync(UserDto user, int agentsCreated, bool own = false)
    {
        // For example, with MaxAgents 3 and agentsCreated 3, an own-account request is refused
        // before any dialog opens.
        if (own ? user.IsSuspended || agentsCreated >= user.MaxAgents : !DesktopManagedAgentPolicy.CanCreateAgentFor(_api.User, user, agentsCreated))
        {
            MessageBox.Show(this, "Ce compte est suspendu, son quota est atteint ou votre rôle ne permet pas cette action.", "Création de profil refusée", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        using var dialog = new Form
        {
            Text = own ? "Créer mon agent" : "Créer un agent · " + user.FirstName + " " + user.LastName,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            ClientSize = new Size(620, 640),
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Color.White
        };
        // The eleven heights are applied in order to rows 0–10, so adding a row means changing
        // both RowCount and this list.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 11, BackColor = Color.White };
        foreach (var height in new[] { 56, 24, 38, 24, 60, 24, 180, 24, 38, 48, 50 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        layout.Controls.Add(new Label
        {
            Text = $"{user.FirstName} {user.LastName} · {user.Email}\r\nProfil privé · {agentsCreated}/{user.MaxAgents} agent(s) utilisé(s)",
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            ForeColor = Ink,
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);
        layout.Controls.Add(FieldLabel("Nom du profil"), 0, 1);
        var name = new TextBox { Dock = DockStyle.Fill, MaxLength = 60, PlaceholderText = "Ex. Agent tarification" };
        layout.Controls.Add(name, 0, 2);
        layout.Controls.Add(FieldLabel("Description"), 0, 3);
        var description = new TextBox { Dock = DockStyle.Fill, Multiline = true, MaxLength = 500, PlaceholderText = "Mission et domaine de compétence" };
        layout.Controls.Add(description, 0, 4);
        layout.Controls.Add(FieldLabel("Instructions du rôle"), 0, 5);
        var instructions = new TextBox { Dock = DockStyle.Fill, Multiline = true, MaxLength = 6000, ScrollBars = ScrollBars.Vertical, PlaceholderText = "Rôle, objectifs, contraintes et format de réponse" };
        layout.Controls.Add(instructions, 0, 6);
        layout.Controls.Add(FieldLabel("Icône (emoji)"), 0, 7);
        var icon = new TextBox { Dock = DockStyle.Fill, Text = "🤖", MaxLength = 8 };
        layout.Controls.Add(icon, 0, 8);
        layout.Controls.Add(new Label { Text = (own ? "Le profil sera enregistré dans ton compte." : "Le profil sera créé et attribué à cet utilisateur.") + " N’inclus aucun mot de passe, clé ou secret dans ses instructions.", Dock = DockStyle.Fill, ForeColor = Muted, Font = new Font("Segoe UI", 8.5F), TextAlign = ContentAlignment.MiddleLeft }, 0, 9);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, BackColor = Color.White };
        var save = MakeActionButton(own ? "Créer mon agent" : "Créer et attribuer");
        save.Width = 180;
        var cancel = new Button { Text = "Annuler", Width = 100, Height = 42, DialogResult = DialogResult.Cancel };
        // The save button has no DialogResult, so nothing closes until this handler allows it.
        // When a field is blank, the dialog stays open and keeps what was typed.
        save.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(name.Text) || string.IsNullOrWhiteSpace(description.Text) || string.IsNullOrWhiteSpace(instructions.Text) || string.IsNullOrWhiteSpace(icon.Text))
            {
                MessageBox.Show(dialog, "Renseigne le nom, la description, les instructions et une icône.", "Informations requises", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // OK is set before closing so that ShowDialog below returns OK and not Cancel.
            dialog.DialogResult = DialogResult.OK;
            dialog.Close();
        };
        actions.Controls.Add(save);
        actions.Controls.Add(cancel);
        layout.Controls.Add(actions, 0, 10);
        dialog.Controls.Add(layout);
        dialog.AcceptButton = save;
        dialog.CancelButton = cancel;
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            // The endpoint depends on `own`. All four values are trimmed, and a null response
            // becomes an exception handled by the catch below.
            var created = await _api.PostJsonAsync<CreateAgentRequest, AgentDto>(
                    own ? "api/agents" : $"api/admin/users/{user.Id:D}/agents",
                    new CreateAgentRequest(name.Text.Trim(), description.Text.Trim(), instructions.Text.Trim(), icon.Text.Trim()))
                ?? throw new InvalidOperationException("L’API n’a pas confirmé la création du profil.");
            // The user list is reloaded so the agent count and quota shown reflect the new
            // profile.
            // One's own profile reloads the page on screen (Mes Agents or Chat IA) instead.
            await (own ? RefreshPageAsync() : NavigateAsync("Utilisateurs"));
            // `created.Name` comes from the API response, not from the text box, so it shows the
            // name as the server stored it.
            MessageBox.Show(this, own ? $"Le profil « {created.Name} » a été créé dans ton compte." : $"Le profil « {created.Name} » a été créé et attribué à {user.FirstName} {user.LastName}.", "Agent créé", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception exception)
        {
            // Failures from the post or from the page refresh are both logged here and shown with
            // the exception message.
            _logger.Error(exception, "Création d’un profil pour un compte administré impossible");
            MessageBox.Show(this, exception.Message, "Création de l’agent impossible", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
