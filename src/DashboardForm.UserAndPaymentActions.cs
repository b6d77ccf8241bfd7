/*
 * Admin dashboard actions for users and billing. A modal dialog edits a user's phone number,
 * monthly token limit and permission flags, then PUTs them to the API. Search filters show or hide
 * cards on a flow panel by matching the user id stored in each control's Tag. Contract, invoice
 * and proof downloads go through SaveAndOpenBillingFileAsync. Approving or rejecting a payment
 * posts a decision and then reopens the pending-payments page. Cards need their Tag set to the
 * user id, as AddUserCard does, to take part in filtering.
 */
using FenveTra.Contracts;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    private async Task ShowUserAccessDialogAsync(UserDto user)
    {
        using var dialog = new FormShell($"Droits — {user.FirstName} {user.LastName}", 560, 470);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 2, RowCount = 7 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Local helper that appends an absolute-height row style and places the caption in column
        // 0 and the control in column 1. Row styles are appended in call order, so calls must
        // follow the row indices 0 to 5.
        void Row(string caption, Control control, int row, int height = 48)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            layout.Controls.Add(new Label { Text = caption, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Ink }, 0, row);
            control.Margin = new Padding(3, 10, 3, 8);
            layout.Controls.Add(control, 1, row);
        }
        var phone = InputBox(); phone.Text = user.PhoneNumber ?? "";
        // A null MonthlyTokenLimit means unlimited. The limit field then shows 100,000, and a
        // stored value outside 1 to 10,000,000,000 is clamped, so 0 shows as 1.
        var unlimited = new CheckBox { Text = "Compte illimité", Dock = DockStyle.Fill, ForeColor = Ink, Checked = !user.MonthlyTokenLimit.HasValue };
        // The limit starts disabled when the unlimited box starts checked; the CheckedChanged
        // handler keeps the two in opposite states.
        var tokenLimit = new NumericUpDown { Dock = DockStyle.Left, Width = 180, Minimum = 1, Maximum = 10_000_000_000, Value = Math.Clamp(user.MonthlyTokenLimit ?? 100_000, 1, 10_000_000_000), Enabled = !unlimited.Checked };
        unlimited.CheckedChanged += (_, _) => tokenLimit.Enabled = !unlimited.Checked;
        var cron = new CheckBox { Text = "Session Cron", Dock = DockStyle.Fill, ForeColor = Ink, Checked = user.CanManageAutomations };
        var mcp = new CheckBox { Text = "MCP", Dock = DockStyle.Fill, ForeColor = Ink, Checked = user.CanManageMcp };
        var plugins = new CheckBox { Text = "Plugins", Dock = DockStyle.Fill, ForeColor = Ink, Checked = user.CanManagePlugins };
        Row("Téléphone", phone, 0); Row("Jetons illimités", unlimited, 1); Row("Limite de jetons", tokenLimit, 2, 56);
        Row("Cron", cron, 3); Row("MCP", mcp, 4); Row("Plugins", plugins, 5);
        var save = new Button { Text = "Enregistrer", Width = 140, Height = 42, BackColor = Ink, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Anchor = AnchorStyles.Right };
        save.FlatAppearance.BorderSize = 0;
        // Placed in row 6 with a span of 2 so the button sits under both columns, right-anchored
        // under the inputs.
        layout.SetColumnSpan(save, 2); layout.Controls.Add(save, 0, 6);
        dialog.Content.Controls.Add(layout);
        save.Click += async (_, _) =>
        {
            // Disabling the button blocks a second PUT while the first is awaited. It is
            // re-enabled only on failure, because success closes the dialog.
            save.Enabled = false;
            try
            {
                // An unlimited account sends a null limit; otherwise the spinner value is
                // converted to a long. The phone number is trimmed, so a blank entry is sent as an
                // empty string.
                var command = new ConfigureUserAccessRequest(phone.Text.Trim(), unlimited.Checked ? null : decimal.ToInt64(tokenLimit.Value), cron.Checked, mcp.Checked, plugins.Checked);
                // The returned UserDto is not used here.
                await _api.PutJsonAsync<ConfigureUserAccessRequest, UserDto>($"api/admin/users/{user.Id:D}/access", command);
                dialog.DialogResult = DialogResult.OK; dialog.Close();
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Configuration des droits utilisateur impossible");
                MessageBox.Show(dialog, "Les droits n’ont pas été modifiés. Vérifiez le rôle SuperAdmin et les limites saisies.", "Droits inchangés", MessageBoxButtons.OK, MessageBoxIcon.Error);
                save.Enabled = true;
            }
        };
        // Blocks until the dialog closes; the save handler runs while it is open, and the dialog
        // result is not read afterwards.
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Builds the set of ids whose user matches the search text, then shows only tagged cards in
    /// that set. For example, 12 accounts with 3 matches shows 3 cards and the text "3 / 12".
    /// Controls without a Guid tag keep their current visibility.
    /// </summary>
    private static void ApplyAccountFilter(List<AdminBillingAccountDto> accounts, TextBox accountSearch, FlowLayoutPanel page, Label accountSearchStatus)
    {
        var visibleIds = accounts.Where(account => DesktopUserSearch.Matches(account.User, accountSearch.Text))
            .Select(account => account.User.Id)
            .ToHashSet();
        foreach (Control control in page.Controls)
            if (control.Tag is Guid id) control.Visible = visibleIds.Contains(id);
        accountSearchStatus.Text = $"{visibleIds.Count} / {accounts.Count} compte(s) affiché(s)";
    }

    /// <summary>
    /// The Tag set here is the only link between a card and the ids the filters compare against.
    /// </summary>
    private static void AddUserCard(FlowLayoutPanel page, UserDto user, Control control)
    {
        control.Tag = user.Id;
        page.Controls.Add(control);
    }

    /// <summary>
    /// Same filter as for accounts, but over user statistics; the status counts users, not
    /// controls.
    /// </summary>
    private static void ApplyUserFilter(List<AdminUserStatsDto> users, TextBox userSearch, FlowLayoutPanel page, Label userSearchStatus)
    {
        var visibleIds = users.Where(item => DesktopUserSearch.Matches(item.User, userSearch.Text))
            .Select(item => item.User.Id)
            .ToHashSet();
        foreach (Control control in page.Controls)
            if (control.Tag is Guid id) control.Visible = visibleIds.Contains(id);
        userSearchStatus.Text = $"{visibleIds.Count} / {users.Count} utilisateur(s) affiché(s)";
    }

    private Task DownloadContractAsync(UserDto user) =>
        SaveAndOpenBillingFileAsync($"api/admin/billing/users/{user.Id:D}/contract.pdf", $"Contrat-{user.FirstName}-{user.LastName}.pdf", "Document PDF|*.pdf");

    private Task DownloadInvoiceAsync(BillingInvoiceDto invoice) =>
        SaveAndOpenBillingFileAsync($"api/admin/billing/invoices/{invoice.Id:D}/pdf", invoice.InvoiceNumber + ".pdf", "Document PDF|*.pdf");

    /// <summary>
    /// The suggested file name has no extension, and the save filter accepts PDF or image proofs.
    /// </summary>
    private Task DownloadProofAsync(BillingInvoiceDto invoice) =>
        SaveAndOpenBillingFileAsync($"api/admin/billing/invoices/{invoice.Id:D}/proof", "Preuve-" + invoice.InvoiceNumber, "Fichiers de justificatif|*.pdf;*.png;*.jpg;*.jpeg");

    private async Task ValidatePaymentAsync(BillingInvoiceDto invoice, string name, Button approve)
    {
        // The amount is shown with two decimals in the current culture. Anything but Yes returns
        // before any request is sent.
        if (MessageBox.Show(this, $"Confirmer le virement de {invoice.Amount:N2} {invoice.Currency} et accorder un mois d’accès à {name} ?", "Valider le paiement", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        approve.Enabled = false;
        try
        {
            // Approval sends true with no reason. After success the pending-payments page is
            // reloaded, and the button is re-enabled only when the request fails.
            await _api.PostJsonAsync<SubmitBillingDecisionRequest, BillingInvoiceDto>($"api/admin/billing/invoices/{invoice.Id:D}/decision", new SubmitBillingDecisionRequest(true, null));
            await NavigateAsync("Paiements à valider");
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Approbation de facture impossible");
            MessageBox.Show(this, exception.Message, "Facturation", MessageBoxButtons.OK, MessageBoxIcon.Error);
            approve.Enabled = true;
        }
    }

    private async Task RejectPaymentAsync(BillingInvoiceDto invoice, Button reject)
    {
        // Rejecting lets the user send a new proof, as the prompt says, so the confirmation stops
        // before the request on anything but Yes.
        if (MessageBox.Show(this, "Refuser ce justificatif ? L’utilisateur pourra en envoyer un nouveau.", "Refuser le paiement", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        reject.Enabled = false;
        try
        {
            // Rejection always sends the same fixed reason text to the API.
            await _api.PostJsonAsync<SubmitBillingDecisionRequest, BillingInvoiceDto>($"api/admin/billing/invoices/{invoice.Id:D}/decision", new SubmitBillingDecisionRequest(false, "Justificatif à vérifier ou paiement non retrouvé."));
            await NavigateAsync("Paiements à valider");
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Refus de facture impossible");
            MessageBox.Show(this, exception.Message, "Facturation", MessageBoxButtons.OK, MessageBoxIcon.Error);
            reject.Enabled = true;
        }
    }
}
