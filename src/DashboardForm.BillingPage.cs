/*
 * Builds the dashboard's billing page from the server's billing overview: a subscription status
 * card, bank transfer instructions, a button that creates a payment request, and one card with
 * action buttons per invoice. Controls are collected in a page stack and shown with a single
 * CommitPage call, on both the early exit and the normal path. Invoice buttons download files
 * through SaveAndOpenBillingFileAsync or upload a payment proof, and successful changes navigate
 * to "Facturation" again. ConfigureBillingSettingsAsync is a separate modal editor that validates
 * issuer and transfer details and sends them with a PUT.
 */
using FenveTra.Contracts;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    private async Task LoadBillingPageAsync()
    {
        // A null response becomes an exception, so no page is built from missing data.
        var overview = await _api.GetAsync<BillingOverviewDto>("api/billing")
            ?? throw new InvalidOperationException("L’API n’a pas retourné l’état de la facturation.");
        var stack = CreatePageStack();
        var account = overview.Account;
        // A missing or disabled account shows only an explanatory card, with no create, download
        // or upload buttons.
        if (account is null || !account.Enabled)
        {
            stack.Controls.Add(WhiteCard("Facturation non activée", "Votre compte conserve ses droits actuels. Demandez à l’administrateur d’attribuer un tarif mensuel pour activer les échéances et les factures."));
            CommitPage(stack);
            return;
        }

        // The expiry is shown as a UTC short date, and the grace deadline as a local short date
        // and time; a null value shows fixed French text instead, e.g. a null ExpiresAt gives "À
        // activer après paiement".
        var expiry = account.ExpiresAt?.ToUniversalTime().ToString("d") ?? "À activer après paiement";
        var grace = account.GraceUntil?.ToLocalTime().ToString("g") ?? "date indisponible";
        // Only "grace_period" and "expired" get their own text; every other status, such as
        // "trial", "active" or "awaiting_payment", falls to the default branch, which depends only
        // on whether ExpiresAt is set.
        var status = account.Status switch
        {
            "grace_period" => $"L’échéance est passée ; l’accès reste actif pendant la période de grâce jusqu’au {grace}. Régularisez avant cette date.",
            "expired" => $"La période de grâce de {account.GraceDays} jours est terminée. Les fonctions de travail sont suspendues ; Facturation reste accessible.",
            _ => account.ExpiresAt is null
                ? "Le premier mois est activé après validation du paiement par un administrateur."
                : $"Échéance : {expiry}. Rappel {account.ReminderDays} jours avant ; en cas de retard, l’accès reste ouvert {account.GraceDays} jours jusqu’au {grace}."
        };
        // MonthlyAmount uses N2 in the current culture, so 29.5 shows with two decimals, for
        // example "29.50" or "29,50".
        stack.Controls.Add(WhiteCard(
            $"Abonnement · {BillingStatusLabel(account.Status)}",
            $"Plan : {account.Plan}\r\nTarif mensuel : {account.MonthlyAmount:N2} {account.Currency}\r\nDébut UTC : {account.StartedAt?.ToUniversalTime().ToString("d") ?? "non renseigné"} · expiration UTC : {expiry}\r\n{status}"));

        // The null-forgiving operator is safe here because IsNullOrWhiteSpace returned false,
        // which means Settings and its TransferInstructions are not null.
        stack.Controls.Add(WhiteCard(
            "Paiement par virement",
            "Créez l’avis de paiement, effectuez le virement selon les coordonnées suivantes, puis téléversez le justificatif PDF/JPEG/PNG. L’accès du mois n’est prolongé qu’après validation manuelle. Aucun prélèvement n’est effectué.\r\n\r\n" +
            (string.IsNullOrWhiteSpace(overview.Settings?.TransferInstructions) ? "Les coordonnées bancaires ne sont pas encore renseignées. Contactez votre administrateur avant tout virement." : overview.Settings!.TransferInstructions)));
        // Only "issued" and "proof_submitted" count as open; "rejected" and "approved" invoices do
        // not block creating a new request.
        var hasOpenRequest = overview.Invoices.Any(invoice => invoice.Status is "issued" or "proof_submitted");
        var create = MakeActionButton("＋  Préparer le paiement du prochain mois");
        create.Width = 300;
        create.Enabled = !hasOpenRequest;
        // The button is disabled while the request runs, which blocks a second click. It is
        // re-enabled only on failure, because success navigates away from the page.
        create.Click += async (_, _) =>
        {
            var question = MessageBox.Show(this,
                "Créer un avis de paiement pour un mois d’abonnement ? Aucun prélèvement automatique ne sera effectué.",
                "Facturation",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (question != DialogResult.Yes) return;
            create.Enabled = false;
            try
            {
                // The returned invoice is not used; the new invoice appears once the page is
                // rebuilt by the navigation.
                await _api.PostAsync<BillingInvoiceDto>("api/billing/invoices");
                await NavigateAsync("Facturation");
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Création de l’avis de paiement impossible");
                MessageBox.Show(this, exception.Message, "Facturation", MessageBoxButtons.OK, MessageBoxIcon.Error);
                create.Enabled = true;
            }
        };
        stack.Controls.Add(create);
        if (hasOpenRequest)
        {
            stack.Controls.Add(WhiteCard("Paiement en cours", "Une demande ouverte existe déjà. Envoyez son justificatif ou attendez la décision de l’administrateur avant d’en créer une autre."));
        }

        // The create button has already been added, so an account with no invoices still gets this
        // note below it.
        if (overview.Invoices.Count == 0)
        {
            stack.Controls.Add(WhiteCard("Aucun document", "Aucune demande de paiement n’a encore été créée."));
        }

        // Invoices are listed newest first by IssuedAt. Each iteration has its own invoice
        // variable, so every click handler below targets the invoice of its own card.
        foreach (var invoice in overview.Invoices.OrderByDescending(item => item.IssuedAt))
        {
            stack.Controls.Add(WhiteCard(
                $"{invoice.InvoiceNumber} · {BillingInvoiceStatusLabel(invoice.Status)}",
                $"Plan : {invoice.Plan}\r\nPériode UTC : {invoice.PeriodStart?.ToUniversalTime().ToString("d") ?? "non renseignée"} – {invoice.PeriodEnd?.ToUniversalTime().ToString("d") ?? "non renseignée"}\r\nMontant : {invoice.Amount:N2} {invoice.Currency}\r\nÉmis le : {invoice.IssuedAt.ToLocalTime():g}" +
                (invoice.PaidAt is null ? "" : $"\r\nValidé le : {invoice.PaidAt.Value.ToLocalTime():g} · accès jusqu’au {invoice.AccessUntil?.ToLocalTime().ToString("d")}") +
                (string.IsNullOrWhiteSpace(invoice.ReviewNote) ? "" : $"\r\nNote de l’administrateur : {invoice.ReviewNote}")));

            // Each invoice gets its own wrapping button row, placed directly after its card.
            var actions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, BackColor = Paper, Margin = new Padding(0, 0, 0, 12) };
            var pdf = MakeActionButton("Télécharger le PDF");
            pdf.Width = 200;
            // The PDF and HTML buttons use the same helper and differ only in route suffix, file
            // name and filter.
            pdf.Click += async (_, _) => await SaveAndOpenBillingFileAsync($"api/billing/invoices/{invoice.Id:D}/pdf", $"Avis-{invoice.InvoiceNumber}.pdf", "Document PDF|*.pdf");
            actions.Controls.Add(pdf);
            var document = MakeActionButton("Ouvrir / imprimer le document");
            document.Width = 230;
            document.Click += async (_, _) => await SaveAndOpenBillingFileAsync($"api/billing/invoices/{invoice.Id:D}/document", $"Avis-{invoice.InvoiceNumber}.html", "Document HTML|*.html");
            actions.Controls.Add(document);
            // The proof download button appears only when the server reports a stored proof.
            if (invoice.HasPaymentProof)
            {
                var proof = MakeActionButton("Télécharger mon justificatif");
                proof.Width = 225;
                proof.Click += async (_, _) => await SaveAndOpenBillingFileAsync($"api/billing/invoices/{invoice.Id:D}/proof", $"Justificatif-{invoice.InvoiceNumber}", "Fichiers de justificatif|*.pdf;*.png;*.jpg;*.jpeg");
                actions.Controls.Add(proof);
            }
            // Upload is offered only for "issued" and "rejected"; "proof_submitted" waits for
            // review, and "approved" is final.
            if (invoice.Status is "issued" or "rejected")
            {
                var upload = MakeActionButton(invoice.Status == "rejected" ? "Renvoyer le justificatif" : "Joindre le justificatif");
                upload.Width = 225;
                upload.Click += async (_, _) =>
                {
                    // The dialog is disposed when the handler ends, and CheckFileExists prevents
                    // picking a path that does not exist.
                    using var picker = new OpenFileDialog
                    {
                        Title = "Choisir une preuve de virement",
                        Filter = "PDF, PNG ou JPEG|*.pdf;*.png;*.jpg;*.jpeg",
                        CheckFileExists = true
                    };
                    if (picker.ShowDialog(this) != DialogResult.OK) return;
                    upload.Enabled = false;
                    try
                    {
                        // This follows the same disable, call, navigate or re-enable pattern as
                        // the create button.
                        await _api.UploadBillingProofAsync(invoice.Id, picker.FileName);
                        await NavigateAsync("Facturation");
                    }
                    catch (Exception exception)
                    {
                        _logger.Error(exception, "Téléversement du justificatif refusé");
                        MessageBox.Show(this, exception.Message, "Facturation", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        upload.Enabled = true;
                    }
                };
                actions.Controls.Add(upload);
            }
            stack.Controls.Add(actions);
        }

        stack.Controls.Add(WhiteCard("Documents de paiement", "Téléchargez directement l’avis/reçu PDF ou ouvrez la version HTML pour imprimer. Ces documents restent non fiscaux ; faites valider les mentions légales avant tout usage comptable."));
        CommitPage(stack);
    }

    /// <summary>
    /// Asks for a save location, downloads the protected file there, then opens it. Cancelling the
    /// dialog returns without any request. Errors are logged and shown rather than rethrown, so the
    /// click handlers that await this method see no exception.
    /// </summary>
    private async Task SaveAndOpenBillingFileAsync(string route, string suggestedName, string filter)
    {
        using var dialog = new SaveFileDialog { FileName = suggestedName, Filter = filter, AddExtension = true, OverwritePrompt = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The file is opened only after the download finishes. If the download throws, the
            // open step is skipped.
            await _api.DownloadProtectedFileAsync(route, dialog.FileName);
            // The system opens the file with its associated viewer; it is never run as a program.
            DesktopShell.Open(dialog.FileName);
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Téléchargement du document de facturation impossible");
            MessageBox.Show(this, exception.Message, "Facturation", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// A modal editor prefilled from the current tenant settings. The user's choice closes the
    /// dialog before any checks run.
    /// </summary>
    private async Task ConfigureBillingSettingsAsync(BillingTenantSettingsDto current)
    {
        using var dialog = new Form
        {
            Text = "Informations de facturation",
            Width = 620,
            Height = 520,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        // Two columns split 32/68 percent; rows 0–3 hold the four fields and row 4 holds the
        // notice.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 2, RowCount = 5 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68));
        // This local function adds a label in column 0 and its input in column 1 of the given row.
        // Multiline inputs are 104 pixels high with a vertical scrollbar, while single-line inputs
        // are 30 pixels high.
        TextBox MakeText(string label, string value, int row, bool multiline = false)
        {
            var heading = new Label { Text = label, Anchor = AnchorStyles.Left, AutoSize = true, Padding = new Padding(0, 10, 0, 8) };
            var input = new TextBox { Dock = DockStyle.Fill, Multiline = multiline, Height = multiline ? 104 : 30, ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None, Text = value, Margin = new Padding(0, 5, 0, 5) };
            layout.Controls.Add(heading, 0, row); layout.Controls.Add(input, 1, row);
            return input;
        }
        var issuer = MakeText("Émetteur", current.IssuerName, 0);
        var address = MakeText("Adresse légale", current.LegalAddress, 1, true);
        var tax = MakeText("Identifiant fiscal", current.TaxNumber, 2);
        var transfer = MakeText("Coordonnées de virement", current.TransferInstructions, 3, true);
        layout.Controls.Add(new Label { Text = "Les données sont visibles aux utilisateurs. Les documents restent non fiscaux sans validation dédiée.", AutoSize = true, MaximumSize = new Size(550, 0), ForeColor = Muted }, 0, 4);
        // The notice label just placed at column 0, row 4 is looked up again so it can span both
        // columns.
        layout.SetColumnSpan(layout.GetControlFromPosition(0, 4), 2);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft };
        var save = MakeActionButton("Enregistrer");
        // Setting DialogResult lets the save button close the dialog without a click handler.
        save.DialogResult = DialogResult.OK;
        var cancel = new Button { Text = "Annuler", DialogResult = DialogResult.Cancel, AutoSize = true };
        buttons.Controls.Add(save); buttons.Controls.Add(cancel);
        dialog.Controls.Add(layout); dialog.Controls.Add(buttons); dialog.AcceptButton = save; dialog.CancelButton = cancel;
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Limits are 120, 500, 80 and 1200 characters, and the issuer is required. Lengths are
        // measured before trimming, so 118 characters plus three trailing spaces are rejected as
        // 121. Because the dialog is already closed, a failed check discards the typed values.
        if (string.IsNullOrWhiteSpace(issuer.Text) || issuer.Text.Length > 120 || address.Text.Length > 500 || tax.Text.Length > 80 || transfer.Text.Length > 1200)
        {
            MessageBox.Show(this, "Un champ dépasse sa longueur maximale ou le nom d’émetteur est vide.", "Informations invalides", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        try
        {
            // Fields are trimmed only when the request is built; the returned settings are not
            // used.
            await _api.PutJsonAsync<UpdateBillingTenantSettingsRequest, BillingTenantSettingsDto>("api/admin/billing/settings", new UpdateBillingTenantSettingsRequest(issuer.Text.Trim(), address.Text.Trim(), tax.Text.Trim(), transfer.Text.Trim()));
            // Navigates to the administration page "Paiements à valider", not to "Facturation".
            await NavigateAsync("Paiements à valider");
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Enregistrement des coordonnées de virement impossible");
            MessageBox.Show(this, exception.Message, "Facturation", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Any unrecognised or empty account status displays as "Non configuré".
    /// </summary>
    private static string BillingStatusLabel(string status) => status switch
    {
        "trial" => "Essai",
        "active" => "Actif",
        "awaiting_payment" => "En attente de paiement",
        "grace_period" => "Période de grâce",
        "expired" => "Expiré",
        _ => "Non configuré"
    };

    /// <summary>
    /// An unrecognised invoice status is shown as its raw value.
    /// </summary>
    private static string BillingInvoiceStatusLabel(string status) => status switch
    {
        "issued" => "À régler",
        "proof_submitted" => "À vérifier",
        "approved" => "Approuvé",
        "rejected" => "Refusé",
        _ => status
    };
}
