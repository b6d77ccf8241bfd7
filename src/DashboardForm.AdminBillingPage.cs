/*
 * Builds the administrators' billing page: access is checked first, then invoices, client accounts
 * and issuer settings are fetched in turn, and one scrollable stack of cards and button rows is
 * filled and handed to CommitPage. Each client account adds a card and a button row that share the
 * user's id as Tag, and the local search filter relies on that Tag to show or hide both together.
 * Invoices follow the accounts, newest first, with their document, proof and decision buttons.
 * Each button starts an async handler whose task is discarded.
 */
using System.Text.RegularExpressions;
using FenveTra.Contracts;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    private async Task LoadAdminBillingAsync()
    {
        // A null current user fails this pattern too, so an anonymous session gets the notice and
        // no request is sent.
        if (_api.User?.Role is not (UserRole.SuperAdmin or UserRole.Admin))
        {
            ShowNotReady("La validation des paiements est réservée aux administrateurs.");
            return;
        }

        // The three requests run one after another. A null result becomes an empty list or a
        // default settings record, so the page still renders.
        var invoices = await _api.GetAsync<List<BillingInvoiceDto>>("api/admin/billing/invoices") ?? [];
        var accounts = await _api.GetAsync<List<AdminBillingAccountDto>>("api/admin/billing/accounts") ?? [];
        var billingSettings = await _api.GetAsync<BillingTenantSettingsDto>("api/admin/billing/settings")
                              ?? new BillingTenantSettingsDto("FenveTra", "", "", "");
        var page = CreatePageStack();
        // Only invoices whose status is exactly "proof_submitted" are counted, the same test that
        // later decides whether the approve and refuse buttons appear.
        var pending = invoices.Count(item => item.Status == "proof_submitted");
        page.Controls.Add(WhiteCard($"{pending} justificatif(s) à examiner", "Ouvrez la preuve avant de prendre une décision. Une approbation prolonge d’un mois depuis maintenant ou depuis l’échéance actuellement active ; chaque décision est journalisée."));
        page.Controls.Add(WhiteCard("Émetteur et paiement", $"{billingSettings.IssuerName}\r\n{billingSettings.LegalAddress}\r\nIdentifiant fiscal : {billingSettings.TaxNumber}\r\nInstructions de virement : {billingSettings.TransferInstructions}\r\nCes avis/reçus restent non fiscaux sans validation comptable et juridique."));
        var settingsButton = MakeActionButton("Configurer l’émetteur et le virement");
        settingsButton.Width = 290;
        // The settings fetched for this render are passed in, so the dialog starts from what the
        // card above displays.
        settingsButton.Click += (_, _) => _ = ConfigureBillingSettingsAsync(billingSettings);
        page.Controls.Add(settingsButton);
        page.Controls.Add(WhiteCard("Comptes clients et contrats", "Sélectionnez un compte pour configurer son plan, ses dates et son tarif. L’émission crée un document PDF visible dans Facturation côté utilisateur. Le projet de contrat est consultable ici ; il doit être vérifié et signé séparément."));
        var accountSearch = new TextBox { Dock = DockStyle.Top, Height = 38, PlaceholderText = "Rechercher un client par nom, e-mail, organisation ou téléphone…", Font = new Font("Segoe UI", 9.5f), BackColor = Color.White, ForeColor = Ink, AccessibleName = "Rechercher un compte de facturation" };
        var accountSearchStatus = new Label { Dock = DockStyle.Top, Height = 28, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Muted, Padding = new Padding(2, 6, 0, 4) };
        page.Controls.Add(accountSearchStatus);
        page.Controls.Add(accountSearch);
        if (accounts.Count == 0) page.Controls.Add(WhiteCard("Aucun compte client", "Aucun utilisateur n’est visible pour votre rôle dans cette organisation."));
        foreach (var account in accounts.OrderBy(item => item.User.LastName).ThenBy(item => item.User.FirstName))
        {
            var user = account.User;
            var details = $"{user.Email} · Téléphone : {user.PhoneNumber ?? "non renseigné"}\r\n{(user.BillingEnabled ? $"Plan {user.BillingPlan} · {user.MonthlyAmount:N2} {user.BillingCurrency}/mois · {BillingStatusLabel(user.BillingStatus)}" : "Tarif non configuré")}{(user.IsSuspended ? " · COMPTE SUSPENDU" : "")}\r\n" +
                          $"Compte créé : {FormatDate(user.CreatedAt)} · début du plan : {FormatDate(user.SubscriptionStartedAt)} · expiration : {FormatDate(user.SubscriptionExpiresAt)}\r\n" +
                          $"Documents : {account.InvoiceCount} · paiements à vérifier : {account.PendingPayments}" +
                          (account.LastPaymentAt is { } lastPayment ? $" · dernier paiement : {FormatDate(lastPayment)}" : "");
            var card = WhiteCard($"{user.FirstName} {user.LastName} · {user.OrganizationName}", details);
            // Account cards and their button rows carry the user id as Tag; ApplyAccountFilter
            // only considers controls tagged this way, and the invoice cards added below get no
            // Tag here.
            card.Tag = user.Id;
            page.Controls.Add(card);
            var row = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, BackColor = Paper, Margin = new Padding(0, 0, 0, 12), Tag = user.Id };
            var configure = MakeActionButton("Plan & facture");
            configure.Width = 170;
            // Enabled only if the target is not the signed-in user and not a SuperAdmin, and the
            // signed-in user is a SuperAdmin or the target is a plain User. Example: an Admin sees
            // the button disabled on another Admin's card but enabled on a User's card.
            configure.Enabled = user.Id != _api.User?.Id && user.Role != UserRole.SuperAdmin && (_api.User?.Role == UserRole.SuperAdmin || user.Role == UserRole.User);
            configure.AccessibleDescription = !configure.Enabled ? "Ce compte ne peut pas être configuré depuis la session administrateur actuelle." : $"Configurer le plan et émettre un document PDF pour {user.FirstName} {user.LastName}.";
            // The lambda captures this iteration's user, so each button configures its own
            // account.
            configure.Click += (_, _) => _ = ConfigureUserBillingAsync(user, true);
            row.Controls.Add(configure);
            var contract = MakeActionButton("Ouvrir le contrat PDF");
            contract.Width = 190;
            // The contract draft is offered only once billing is enabled for the account, matching
            // the accessible description below.
            contract.Enabled = user.BillingEnabled;
            contract.AccessibleDescription = user.BillingEnabled ? "Télécharger le projet de contrat PDF de ce compte." : "Configurez d’abord le plan et les dates de ce compte.";
            contract.Click += (_, _) => _ = DownloadContractAsync(user);
            row.Controls.Add(contract);
            page.Controls.Add(row);
        }
        void ApplyAccountFilter()
        {
            var raw = accountSearch.Text.Trim();
            // Lowercased, whitespace-split words with blanks and repeats removed; "  Dupont
            // dupont acme" gives ["dupont", "acme"].
            var keywords = Regex.Split(raw.ToLowerInvariant(), @"\s+")
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Distinct()
                .ToArray();
            var visible = 0;
            foreach (Control child in page.Controls)
            {
                if (child.Tag is not Guid userId || child is not Panel card) continue;
                // Every keyword must occur, ignoring case, in the joined name, e-mail,
                // organisation and phone of the account with this Tag. For "dupont acme", an
                // account matches only if both words appear somewhere in that text. With no
                // keywords, everything is shown.
                var match = keywords.Length == 0 || keywords.All(keyword => accounts.Any(item => item.User.Id == userId &&
                    $"{item.User.FirstName} {item.User.LastName} {item.User.Email} {item.User.OrganizationName} {item.User.PhoneNumber}".Contains(keyword, StringComparison.CurrentCultureIgnoreCase)));
                // The button row shares its card's Tag, so it gets the same visibility as the
                // card.
                card.Visible = match;
                // FlowLayoutPanel derives from Panel, so the button row also passes the check
                // above. Only the account cards are counted, so each account counts once: two
                // matching accounts give 2, not 4.
                if (card is CardPanel) visible += match ? 1 : 0;
            }
            // The empty-search message takes precedence even though all accounts are visible in
            // that case.
            accountSearchStatus.Text = keywords.Length == 0 ? "Saisissez un nom, une entreprise, un e-mail ou un téléphone pour afficher les comptes correspondants." : (visible == 0 ? "Aucun client ne correspond à cette recherche." : $"{visible} client(s) correspondant(s).");
        }
        accountSearch.TextChanged += (_, _) => ApplyAccountFilter();
        // Run once now so the status label has text before the user types anything.
        ApplyAccountFilter();
        if (invoices.Count == 0) page.Controls.Add(WhiteCard("Aucune facture", "Les utilisateurs doivent avoir un tarif activé puis créer leur avis de paiement depuis leur espace Facturation."));
        foreach (var invoice in invoices.OrderByDescending(item => item.IssuedAt))
        {
            // Without a display name, the user id in hyphenated "D" format is used, and the same
            // value is passed to the approval handler.
            var name = string.IsNullOrWhiteSpace(invoice.UserDisplayName) ? invoice.UserId.ToString("D") : invoice.UserDisplayName;
            var person = string.IsNullOrWhiteSpace(invoice.UserEmail) ? name : $"{name} · {invoice.UserEmail}";
            page.Controls.Add(WhiteCard(
                $"{invoice.InvoiceNumber} · {BillingInvoiceStatusLabel(invoice.Status)}",
                $"Utilisateur : {person}\r\nPlan : {invoice.Plan} · période UTC {invoice.PeriodStart?.ToUniversalTime().ToString("d") ?? "—"} – {invoice.PeriodEnd?.ToUniversalTime().ToString("d") ?? "—"}\r\nMontant : {invoice.Amount:N2} {invoice.Currency}\r\nÉmis le : {invoice.IssuedAt.ToLocalTime():g}" + (invoice.ReviewNote is null ? "" : $"\r\nNote : {invoice.ReviewNote}")));
            var actions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, BackColor = Paper, Margin = new Padding(0, 0, 0, 12) };
            var pdf = MakeActionButton("Ouvrir le PDF");
            pdf.Width = 175;
            pdf.Click += (_, _) => _ = DownloadInvoiceAsync(invoice);
            actions.Controls.Add(pdf);
            // The proof button appears only when a proof is attached, independently of the invoice
            // status.
            if (invoice.HasPaymentProof)
            {
                var proof = MakeActionButton("Ouvrir le justificatif");
                proof.Width = 195;
                proof.Click += (_, _) => _ = DownloadProofAsync(invoice);
                actions.Controls.Add(proof);
            }
            if (invoice.Status == "proof_submitted")
            {
                var approve = MakeActionButton("Approuver · +1 mois");
                approve.Width = 185;
                // The clicked button is handed to the handler together with the invoice.
                approve.Click += (_, _) => _ = ValidatePaymentAsync(invoice, name, approve);
                var reject = MakeActionButton("Refuser");
                reject.Width = 125;
                reject.Click += (_, _) => _ = RejectPaymentAsync(invoice, reject);
                actions.Controls.Add(approve);
                actions.Controls.Add(reject);
            }
            page.Controls.Add(actions);
        }
        // The page is committed only after every card and row exists, so the filter already ran
        // against the complete account list.
        CommitPage(page);
    }
}
