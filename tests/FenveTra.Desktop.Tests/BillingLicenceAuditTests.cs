// Facturation, Paiements à valider, Licence and Journal d’audit as a user runs them: the pages of the
// dashboard against the stand-in API, behind its expired licence and unpaid billing.
using System.Reflection;
using FenveTra.Contracts;

namespace FenveTra.Desktop.Tests;

/// <summary>
/// Shares the collection's StandInApiFixture. Tests that renew the licence or move invoices through
/// payment create their own fixture with using instead, leaving the shared one as seeded.
/// </summary>
[Collection(StandInApiCollection.Name)]
public sealed class BillingLicenceAuditTests(StandInApiFixture api)
{
    private const string SuperAdmin = StandInApiFixture.SuperAdminEmail, SuperAdminPassword = StandInApiFixture.SuperAdminPassword;
    /// <summary>
    /// A non-admin account from the fixture's seed data, refused at sign-in while the licence is
    /// expired.
    /// </summary>
    private const string User = "utilisateur@fenvetra.test", UserPassword = "Lune-Rousse-Atelier-73";

    [Fact]
    public async Task Licence_page_renews_the_licence_so_the_other_roles_sign_in()
    {
        using var own = new StandInApiFixture();
        // Before renewal only the SuperAdmin can sign in, and that account is the way to reach the
        // licence page.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => own.SignInAsync(User, UserPassword));
        var admin = await own.SignInAsync(SuperAdmin, SuperAdminPassword);
        using var ui = new FormsHarness();
        ui.OpenDashboard(admin);
        ui.Navigate("Licence");
        ui.FindText<Label>("Licence expirée · accès suspendu");
        Assert.True(ui.Shows("4 / 25"));
        // Controls are changed through ui.Run, which performs the change on the form's thread.
        var day = DateTime.UtcNow.Date.AddYears(1);
        var expiry = ui.Find<DateTimePicker>(_ => true, "expiry");
        ui.Run(() => expiry.Value = day);
        ui.Click(ui.FindText<Button>("Enregistrer et appliquer"));
        ui.FindText<Label>("Licence active");

        var status = await admin.GetAsync<LicenseStatusDto>("api/admin/license");
        // The stored expiry is the last tick of the chosen UTC day: picking day D stores D+1 at
        // 00:00 UTC minus one tick, that is D at 23:59:59.9999999.
        Assert.Equal(new DateTimeOffset(day.AddDays(1), TimeSpan.Zero).AddTicks(-1), status!.License.ExpiresAt);
        // This sign-in, which threw before, now succeeds because the licence is active again.
        await own.SignInAsync(User, UserPassword);
    }

    [Fact]
    public async Task Licence_save_refuses_a_blank_plan_a_past_date_and_quotas_below_use()
    {
        // This test uses the shared fixture, so every save it attempts must be refused and nothing
        // may change.
        var admin = await api.SignInAsync(SuperAdmin, SuperAdminPassword);
        var before = (await admin.GetAsync<LicenseStatusDto>("api/admin/license"))!.License;
        using var ui = new FormsHarness();
        ui.OpenDashboard(admin);
        ui.Navigate("Licence");
        var save = ui.FindText<Button>("Enregistrer et appliquer");
        // Controls are found by their traits: the plan box is the TextBox capped at 40 characters,
        // and the account quota is the NumericUpDown capped at 10 000.
        var plan = ui.Find<TextBox>(t => t.MaxLength == 40, "plan box");
        var expiry = ui.Find<DateTimePicker>(_ => true, "expiry");
        var maxUsers = ui.Find<NumericUpDown>(n => n.Maximum == 10_000, "maximum accounts");

        // Three invalid saves in turn, each answered in a message box: a plan of spaces only,
        // yesterday's date, and finally a maximum of one account, which is refused with the "not
        // modified" message.
        ui.Run(() => plan.Text = "   ");
        ui.Click(save);
        ui.Answer("Le nom du plan est obligatoire.", "OK");
        ui.Run(() => { plan.Text = "Entreprise"; expiry.Value = DateTime.UtcNow.Date.AddDays(-1); });
        ui.Click(save);
        ui.Answer("Choisissez une date future.", "OK");
        ui.Run(() => { expiry.Value = DateTime.UtcNow.Date.AddYears(2); maxUsers.Value = 1; });
        ui.Click(save);
        ui.Answer("La licence n’a pas été modifiée.", "OK");

        // Reading the licence back through the API proves that none of the three attempts was
        // stored.
        var after = (await admin.GetAsync<LicenseStatusDto>("api/admin/license"))!.License;
        Assert.Equal((before.MaxUsers, before.ExpiresAt), (after.MaxUsers, after.ExpiresAt));
    }

    [Fact]
    public async Task Unpaid_user_is_sent_to_Facturation_pays_there_and_works_after_approval()
    {
        using var own = new StandInApiFixture();
        // The licence is renewed first; without that, the user sign-in on the next line would
        // throw.
        var admin = await RenewLicenceAsync(own);
        var user = await own.SignInAsync(User, UserPassword);
        using var ui = new FormsHarness();
        using var opener = new FakeOpener();
        ui.Run(() => new DashboardForm(user, new DesktopLogger(Path.Combine(Path.GetTempPath(), "fenvetra-tests"))).Show());

        // The dashboard's routes answer 402 billing_expired: the program moves to Facturation.
        var first = ui.FindText<Label>("Abonnement · En attente de paiement");
        Assert.True(ui.Shows("Le premier mois est activé après validation du paiement par un administrateur."));
        var prepare = ui.FindText<Button>("Préparer le paiement du prochain mois");
        Assert.False(ui.Run(() => prepare.Enabled));
        ui.Navigate("Mes Agents");
        // Leaving the page sends the user straight back to Facturation. A second label with the
        // same text appears, and ReferenceEquals keeps the first one, still in the tree, from
        // matching.
        ui.Find<Label>(l => l.Text == "Abonnement · En attente de paiement" && !ReferenceEquals(l, first), "Facturation again");

        // Each document goes through the save dialog and FakeOpener's log. The PDF must begin with
        // "%PDF-" and the HTML must contain the invoice number.
        var pdf = opener.Download(ui, ButtonAfter(ui, "AV-2025-0001 · À régler", "Télécharger le PDF"), ".pdf");
        Assert.StartsWith("%PDF-", File.ReadAllText(pdf));
        var html = opener.Download(ui, ButtonAfter(ui, "AV-2025-0001 · À régler", "Ouvrir / imprimer le document"), ".html");
        Assert.Contains("AV-2025-0001", File.ReadAllText(html));

        var proof = Png();
        // Attaching the proof moves the card from "À régler" to "À vérifier". The copy downloaded
        // back must equal the attached bytes.
        ui.Click(ButtonAfter(ui, "AV-2025-0001 · À régler", "Joindre le justificatif"));
        ui.ChooseFile(proof);
        var sent = ButtonAfter(ui, "AV-2025-0001 · À vérifier", "Télécharger mon justificatif");
        Assert.Equal(File.ReadAllBytes(proof), File.ReadAllBytes(opener.Download(ui, sent, ".png")));

        var invoice = (await user.GetAsync<BillingOverviewDto>("api/billing"))!.Invoices.Single();
        // The admin refuses the proof with a note through the API. After the user navigates back,
        // the note is shown. Sending the proof again returns the invoice to "À vérifier" before
        // the approval.
        await admin.PostJsonAsync<SubmitBillingDecisionRequest, BillingInvoiceDto>($"api/admin/billing/invoices/{invoice.Id:D}/decision", new(false, "Montant illisible."));
        ui.Navigate("Facturation");
        ui.FindText<Label>("Note de l’administrateur : Montant illisible.");
        ui.Click(ButtonAfter(ui, "AV-2025-0001 · Refusé", "Renvoyer le justificatif"));
        ui.ChooseFile(proof);
        ui.FindText<Label>("AV-2025-0001 · À vérifier");
        await admin.PostJsonAsync<SubmitBillingDecisionRequest, BillingInvoiceDto>($"api/admin/billing/invoices/{invoice.Id:D}/decision", new(true, null));

        // Paid: the business pages load again, and the next month can be prepared.
        ui.Navigate("Mes Agents");
        // The agents page is recognised by a label containing "Rédacteur". No subscription banner
        // may remain once the invoice is approved.
        ui.Find<Label>(l => l.Text.Contains("Rédacteur"), "the agents page");
        Assert.False(ui.Shows("Abonnement ·"));
        ui.Navigate("Facturation");
        ui.FindText<Label>("Abonnement · Actif");
        ui.FindText<Label>("AV-2025-0001 · Approuvé");
        ui.Click(ui.FindText<Button>("Préparer le paiement du prochain mois"));
        ui.Answer("Créer un avis de paiement", "Yes", "Oui");
        // A new card ending in "· À régler" shows that the next month's notice was created.
        ui.Find<Panel>(p => p.AccessibleName?.EndsWith("· À régler") == true, "the next month's notice");
    }

    [Fact]
    public async Task Payments_page_searches_opens_documents_and_approves_a_month_from_now_then_from_the_expiry()
    {
        using var own = new StandInApiFixture();
        var admin = await RenewLicenceAsync(own);
        var user = await own.SignInAsync(User, UserPassword);
        var proof = Png();
        var first = (await user.GetAsync<BillingOverviewDto>("api/billing"))!.Invoices.Single();
        // The proof is uploaded through the API, so the admin page opens with exactly one proof to
        // examine.
        await user.UploadBillingProofAsync(first.Id, proof);
        using var ui = new FormsHarness();
        using var opener = new FakeOpener();
        ui.OpenDashboard(admin);
        ui.Navigate("Paiements à valider");
        ui.FindText<Label>("1 justificatif(s) à examiner");

        var search = ui.Find<TextBox>(t => t.AccessibleName == "Rechercher un compte de facturation", "account search");
        // A lowercase query with its words in reverse order still matches exactly one client and
        // hides the other client's card. An unknown term shows the no-match text, and clearing the
        // box restores the list.
        ui.Run(() => search.Text = "roux camille");
        ui.FindText<Label>("1 client(s) correspondant(s).");
        Assert.False(ui.Run(() => CardOf(ui, "Julien Lefèvre ·").Visible));
        ui.Run(() => search.Text = "inconnu");
        ui.FindText<Label>("Aucun client ne correspond à cette recherche.");
        ui.Run(() => search.Text = "");

        Assert.StartsWith("%PDF-", File.ReadAllText(opener.Download(ui, ButtonAfter(ui, "Camille Roux ·", "Ouvrir le contrat PDF"), ".pdf")));
        Assert.StartsWith("%PDF-", File.ReadAllText(opener.Download(ui, ButtonAfter(ui, "AV-2025-0001 · À vérifier", "Ouvrir le PDF"), ".pdf")));
        Assert.Equal(File.ReadAllBytes(proof), File.ReadAllBytes(opener.Download(ui, ButtonAfter(ui, "AV-2025-0001 · À vérifier", "Ouvrir le justificatif"), ".png")));

        ui.Click(ButtonAfter(ui, "AV-2025-0001 · À vérifier", "Approuver · +1 mois"));
        ui.Answer("Valider le paiement", "Yes", "Oui");
        ui.FindText<Label>("AV-2025-0001 · Approuvé");
        var paid = (await user.GetAsync<BillingOverviewDto>("api/billing"))!.Account!;
        Assert.Equal("active", paid.Status);
        // The first approval sets the expiry one month after the moment of approval. The
        // two-minute window covers the time between the approval and this check.
        Assert.InRange(paid.ExpiresAt!.Value, DateTimeOffset.UtcNow.AddMonths(1).AddMinutes(-2), DateTimeOffset.UtcNow.AddMonths(1));

        // A month paid while the expiry is still ahead extends it from that expiry.
        var next = await user.PostAsync<BillingInvoiceDto>("api/billing/invoices");
        await user.UploadBillingProofAsync(next!.Id, proof);
        ui.Navigate("Paiements à valider");
        ui.Click(ButtonAfter(ui, next.InvoiceNumber + " · À vérifier", "Approuver · +1 mois"));
        ui.Answer("Valider le paiement", "Yes", "Oui");
        ui.FindText<Label>(next.InvoiceNumber + " · Approuvé");
        // The second approval adds exactly one month to the previous expiry: an expiry at T
        // becomes T plus one month, not now plus one month.
        Assert.Equal(paid.ExpiresAt.Value.AddMonths(1), (await user.GetAsync<BillingOverviewDto>("api/billing"))!.Account!.ExpiresAt);
    }

    [Fact]
    public async Task Payments_page_sets_the_issuer_issues_a_plan_and_refuses_a_proof()
    {
        using var own = new StandInApiFixture();
        var admin = await RenewLicenceAsync(own);
        using var ui = new FormsHarness();
        ui.OpenDashboard(admin);
        ui.Navigate("Paiements à valider");

        // The billing-information dialog is opened twice. Saving with the issuer name cleared is
        // refused. Then the transfer text is replaced and saved, and the page shows the new
        // instructions.
        ui.Click(ui.FindText<Button>("Configurer l’émetteur et le virement"));
        var issuer = ui.Find<TextBox>(t => t.Text == "Atelier Ardent SAS", "issuer box");
        ui.Run(() => issuer.Text = "");
        // The Enregistrer button is matched together with its form's caption, so only the
        // billing-information dialog's button is clicked.
        ui.Click(ui.Find<Button>(b => b.Text == "Enregistrer" && b.FindForm()?.Text == "Informations de facturation", "save"));
        ui.Answer("Informations invalides", "OK");
        ui.Click(ui.FindText<Button>("Configurer l’émetteur et le virement"));
        var transfer = ui.Find<TextBox>(t => t.Text.StartsWith("Titulaire"), "transfer box");
        ui.Run(() => transfer.Text = "IBAN : FR76 0000 1111 2222");
        ui.Click(ui.Find<Button>(b => b.Text == "Enregistrer" && b.FindForm()?.Text == "Informations de facturation", "save"));
        ui.Find<Label>(l => l.Text.Contains("Instructions de virement : IBAN : FR76 0000 1111 2222"), "the new transfer details");

        ui.Click(ButtonAfter(ui, "Julien Lefèvre ·", "Plan & facture"));
        var amount = ui.Find<NumericUpDown>(n => n.FindForm()?.Text == "Plan et facture · Julien Lefèvre", "price");
        // A price of 0 is refused. The dialog is then reopened and the price control is looked up
        // again before it is set to 120.
        ui.Run(() => amount.Value = 0);
        ui.Click(ui.FindText<Button>("Enregistrer et émettre la facture"));
        ui.Answer("Facturation invalide", "OK");
        ui.Click(ButtonAfter(ui, "Julien Lefèvre ·", "Plan & facture"));
        amount = ui.Find<NumericUpDown>(n => n.FindForm()?.Text == "Plan et facture · Julien Lefèvre", "price");
        ui.Run(() => amount.Value = 120);
        ui.Click(ui.FindText<Button>("Enregistrer et émettre la facture"));
        ui.Answer("Facture disponible", "OK");

        // Signs in as the billed account's own user to read the invoice it was just issued.
        var julien = await own.SignInAsync("admin@fenvetra.test", "Boreal-Gestion-4821");
        var invoice = (await julien.GetAsync<BillingOverviewDto>("api/billing"))!.Invoices.Single();
        // The seeded plan is one the dialog offers, so saving without touching it keeps it.
        Assert.Equal((120m, "Business", "issued"), (invoice.Amount, invoice.Plan, invoice.Status));
        await julien.UploadBillingProofAsync(invoice.Id, Png());
        ui.Navigate("Paiements à valider");
        // Refusing with no typed note leaves the default note shown below. The last upload checks
        // that a refused invoice still accepts a new proof.
        ui.Click(ButtonAfter(ui, invoice.InvoiceNumber + " · À vérifier", "Refuser"));
        ui.Answer("Refuser le paiement", "Yes", "Oui");
        ui.FindText<Label>(invoice.InvoiceNumber + " · Refusé");
        Assert.True(ui.Shows("Note : Justificatif à vérifier ou paiement non retrouvé."));
        await julien.UploadBillingProofAsync(invoice.Id, Png());
    }

    [Fact]
    public async Task Audit_journal_shows_searches_filters_pages_and_exports_the_recorded_events()
    {
        var admin = await api.SignInAsync(SuperAdmin, SuperAdminPassword);
        // This user's id later filters the CSV export, and its e-mail must appear on a sign-in
        // row.
        var camille = (await api.SignInPaidAsync(User, UserPassword)).User!;
        var settings = await admin.GetAsync<BillingTenantSettingsDto>("api/admin/billing/settings");
        // 101 saves with unchanged values add audit events, so the journal holds more than one
        // 100-row page and the pager can be tested.
        for (var i = 0; i < 101; i++)
            await admin.PutJsonAsync<UpdateBillingTenantSettingsRequest, BillingTenantSettingsDto>("api/admin/billing/settings",
                new(settings!.IssuerName, settings.LegalAddress, settings.TaxNumber, settings.TransferInstructions));
        using var ui = new FormsHarness();
        using var opener = new FakeOpener();
        ui.OpenDashboard(admin);
        ui.Navigate("Journal d’audit");

        var table = ui.Find<DataGridView>(_ => true, "events grid");
        var count = ui.Find<Label>(l => l.Text.StartsWith("1–100 / "), "the first page");
        // The total is read from the counter "first–last / total" by taking the text after the
        // slash.
        var total = int.Parse(ui.Run(() => count.Text).Split('/')[1].Trim());
        Assert.True(total > 100);
        ui.Click(ui.FindText<Button>("Suivant"));
        // For example, with 130 events the second page reads "101–130 / 130", and with 250 it
        // reads "101–200 / 250".
        ui.Find<Label>(l => l.Text == $"101–{Math.Min(200, total)} / {total}", "the second page");
        ui.Click(ui.FindText<Button>("Précédent"));
        ui.Find<Label>(l => l.Text == $"1–100 / {total}", "the first page again");

        var search = ui.Find<TextBox>(t => t.PlaceholderText.StartsWith("ID corrélation"), "search box");
        // The expected count for the search comes from the API; limit=1 is enough because only
        // Total is used.
        var found = (await admin.GetAsync<AuditPageDto>("api/audit/page?limit=1&q=" + Uri.EscapeDataString("Informations de facturation modifiées")))!.Total;
        ui.Run(() => search.Text = "Informations de facturation modifiées");
        ui.Click(ui.FindText<Button>("Appliquer"));
        // Every row of the filtered page must carry the searched action. With 101 matches, for
        // example, the counter reads "1–100 / 101".
        ui.Find<Label>(l => l.Text == $"1–{Math.Min(100, found)} / {found}", "the searched count");
        Assert.All(Column(ui, table, "Action"), action => Assert.Equal("Informations de facturation modifiées", action));

        ui.Run(() => search.Text = "");
        var authors = ui.Find<ComboBox>(c => c.Items.Count > 1, "author filter");
        ui.Run(() => authors.SelectedItem = authors.Items.Cast<object>().Single(o => o.ToString() == "Camille Roux"));
        // The search box is cleared and an author is chosen, without clicking Appliquer. WaitUntil
        // polls until rows exist and each Actor cell shows that author.
        ui.WaitUntil(() => table.Rows.Count > 0 && Column(ui, table, "Actor").All(a => a == "Camille Roux"), "Camille's events");

        var csv = Path.Combine(Path.GetTempPath(), $"audit-{Guid.NewGuid():N}.csv");
        ui.Click(ui.FindText<Button>("Exporter CSV"));
        ui.ChooseFile(csv);
        ui.Answer("L’export CSV est enregistré.", "OK");
        var expected = Path.GetTempFileName();
        await admin.DownloadProtectedFileAsync($"api/audit/export.csv?userId={camille.Id:D}", expected);
        // The CSV saved through the UI must equal, as text, the file downloaded from the export
        // endpoint filtered by the same user id.
        Assert.Equal(File.ReadAllText(expected), File.ReadAllText(csv));
        Assert.Contains(";Connexion;" + camille.Email + ";", File.ReadAllText(csv));
    }

    [Fact]
    public void Billing_status_labels_name_every_status()
    {
        // Calls the form's private static label methods by reflection, passing the status as the
        // only argument.
        string Label(string method, string status) => (string)typeof(DashboardForm)
            .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [status])!;
        // An empty status is shown as "Non configuré", while an unknown invoice status comes back
        // unchanged.
        Assert.Equal(["Essai", "Actif", "En attente de paiement", "Période de grâce", "Expiré", "Non configuré"],
            new[] { "trial", "active", "awaiting_payment", "grace_period", "expired", "" }.Select(s => Label("BillingStatusLabel", s)));
        Assert.Equal(["À régler", "À vérifier", "Approuvé", "Refusé", "autre"],
            new[] { "issued", "proof_submitted", "approved", "rejected", "autre" }.Select(s => Label("BillingInvoiceStatusLabel", s)));
    }

    private static async Task<ApiClient> RenewLicenceAsync(StandInApiFixture own)
    {
        var admin = await own.SignInAsync(SuperAdmin, SuperAdminPassword);
        var license = (await admin.GetAsync<LicenseStatusDto>("api/admin/license"))!.License;
        // Keeps the plan and both quotas and moves only the expiry a year ahead. The signed-in
        // SuperAdmin client is returned for later admin calls.
        await admin.PutJsonAsync<UpdateLicenseRequest, LicenseStatusDto>("api/admin/license",
            new UpdateLicenseRequest(license.Plan, license.MaxUsers, license.MaxDevices, DateTimeOffset.UtcNow.AddYears(1)));
        return admin;
    }

    private static string Png()
    {
        var path = Path.Combine(Path.GetTempPath(), $"virement-{Guid.NewGuid():N}.png");
        // Writes a small fixed set of bytes under a unique .png name. Downloaded proofs are
        // compared against this file.
        File.WriteAllBytes(path, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 4]);
        return path;
    }

    /// <summary>The card (WhiteCard, named by its title) whose title starts with the text.</summary>
    private static Control CardOf(FormsHarness ui, string title) =>
        ui.All<Panel>().First(p => p.AccessibleName?.StartsWith(title) == true);

    /// <summary>The button of the row that follows the card on the page.</summary>
    private static Button ButtonAfter(FormsHarness ui, string cardTitle, string text)
    {
        Button? button = null;
        ui.WaitUntil(() =>
        {
            // Only visible cards count, so cards of a page that is no longer shown are skipped.
            var card = ui.All<Panel>().FirstOrDefault(p => p.Visible && p.AccessibleName?.StartsWith(cardTitle) == true);
            var page = card?.Parent;
            if (page is null) return false;
            // The row is the sibling control right after the card in its parent, so the card must
            // have a following sibling.
            var row = page.Controls[page.Controls.GetChildIndex(card) + 1];
            // Only an enabled button with exactly this text is accepted. The assignment inside the
            // condition keeps it so it can be returned once WaitUntil succeeds.
            return (button = row.Controls.OfType<Button>().FirstOrDefault(b => b.Text == text && b.Enabled)) is not null;
        }, $"« {text} » of « {cardTitle} »");
        return button!;
    }

    private static List<string> Column(FormsHarness ui, DataGridView table, string name) =>
        ui.Run(() => table.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[name].Value?.ToString() ?? "").ToList());

    /// <summary>An xdg-open first on PATH that logs what the program opens.</summary>
    private sealed class FakeOpener : IDisposable
    {
        /// <summary>
        /// The PATH captured here is restored on Dispose. The variable is process-wide, so leaving
        /// it changed would affect later tests.
        /// </summary>
        private readonly string? _path = Environment.GetEnvironmentVariable("PATH");
        private readonly string _log;

        public FakeOpener()
        {
            // Creates a unique temp folder holding an xdg-open shell script that appends its first
            // argument to opened.txt. Putting the folder first on PATH sends the program's open
            // calls to this script.
            var bin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fenvetra-open-" + Guid.NewGuid().ToString("N"))).FullName;
            _log = Path.Combine(bin, "opened.txt");
            File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{_log}'\n");
            // The script is made executable, and the code waits for that before PATH is changed.
            System.Diagnostics.Process.Start("chmod", $"+x \"{Path.Combine(bin, "xdg-open")}\"")!.WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + ":" + _path);
        }

        /// <summary>Clicks the button, saves to a new file in the dialog and waits until the program opens it.</summary>
        public string Download(FormsHarness ui, Button button, string extension)
        {
            // Each download gets a unique name, so the log check cannot match a file opened
            // earlier.
            var file = Path.Combine(Path.GetTempPath(), $"facturation-{Guid.NewGuid():N}{extension}");
            ui.Click(button);
            ui.ChooseFile(file);
            // Returns only after the program has opened this exact path.
            ui.WaitUntil(() => File.Exists(_log) && File.ReadAllText(_log).Contains(file), "the saved file opened");
            return file;
        }

        public void Dispose() => Environment.SetEnvironmentVariable("PATH", _path);
    }
}
