// The "Utilisateurs" page as an Admin and a SuperAdmin use it: figures, cards and search, then each
// button of a card on an account the test creates (the seeded accounts stay as other tests expect).
using System.Net;
using FenveTra.Contracts;

namespace FenveTra.Desktop.Tests;

/// <summary>
/// The tests drive the real dashboard through FormsHarness against the shared server. Cards are
/// reached through buttons whose Tag holds the user's id.
/// </summary>
[Collection(StandInApiCollection.Name)]
public sealed class UserAdminTests(StandInApiFixture api)
{
    /// <summary>
    /// Every account made by NewUserAsync starts with this password, which is reused later to sign
    /// in as that account.
    /// </summary>
    private const string InitialPassword = "Initial-Compte-2031";

    [Fact]
    public async Task Admin_sees_figures_cards_search_and_the_reserved_cards()
    {
        var admin = await api.SignInPaidAsync("admin@fenvetra.test", "Boreal-Gestion-4821");
        // The API's user list is the reference for tiles and counters, so the checks do not depend
        // on how many accounts other tests have added.
        var users = (await admin.GetAsync<List<AdminUserStatsDto>>("api/admin/users"))!;
        using var ui = OpenUsers(admin);

        // A tile is matched by its accessible name, for example "Utilisateurs : 12" when the list
        // holds twelve accounts.
        Tile(ui, "Utilisateurs", users.Count);
        Tile(ui, "Suspendus", users.Count(u => u.User.IsSuspended));
        Assert.True(ui.Shows("Camille Roux  ·  User"));
        Assert.True(ui.Shows("Modèles IA (2/3) : fenvetra-standard (medium) · fenvetra-rapide (fournisseur)"));
        Assert.True(ui.Shows("Compte courant"));
        // Accounts the Admin may not act on show notes in place of action buttons.
        Assert.True(ui.Shows("Action réservée"));
        var superAdmin = users.Single(u => u.User.Role == UserRole.SuperAdmin).User.Id;
        // No button on the page carries the SuperAdmin's id, so an Admin gets no action on that
        // account.
        Assert.DoesNotContain(ui.All<Button>(), b => b.Tag is Guid id && id == superAdmin);

        var search = ui.Find<TextBox>(t => t.AccessibleName == "Rechercher un utilisateur", "search box");
        ui.Run(() => search.Text = "superadmin");
        // The counter reads shown over total, here one match out of the full list.
        ui.FindText<Label>($"1 / {users.Count} utilisateur(s) affiché(s)");
        Assert.False(ui.Shows("Camille Roux"));
        ui.Run(() => search.Text = "roux user");
        // A two-word query made of a name and a role also narrows the list to one card.
        ui.FindText<Label>($"1 / {users.Count} utilisateur(s) affiché(s)");
    }

    [Fact]
    public async Task SuperAdmin_acts_on_an_admin_gets_no_agent_creation_and_sends_an_invitation()
    {
        // The SuperAdmin signs in without the paying step, because its sign-in works even with an
        // expired licence.
        var superAdmin = await api.SignInAsync(StandInApiFixture.SuperAdminEmail, StandInApiFixture.SuperAdminPassword);
        var adminId = (await superAdmin.GetAsync<List<AdminUserStatsDto>>("api/admin/users"))!.Single(u => u.User.Email == "admin@fenvetra.test").User.Id;
        // A fresh account means that clicking its buttons changes nothing the seed provides.
        var target = await NewUserAsync(superAdmin);
        using var ui = OpenUsers(superAdmin);

        Assert.True(CardButton(ui, adminId, "Suspendre l’accès").Enabled);
        // On an Admin's card the SuperAdmin can suspend access but gets no agent-creation button,
        // while a new user's card shows that button disabled.
        Assert.DoesNotContain(ui.All<Button>(), b => b.Tag is Guid id && id == adminId && b.Text == "Créer agent");
        Assert.False(CardButton(ui, target.Id, "Créer agent").Enabled);
        // The invitation flow depends on SMTP, which the page reports as configured.
        Assert.True(ui.Shows("SMTP est configuré."));
        ui.Click(CardButton(ui, target.Id, "Envoyer invitation e-mail"));
        ui.Answer("Confirmer l’invitation", "Yes", "Oui");
        // The final message names the target's email, confirming that the invitation was queued.
        ui.Answer($"Invitation mise en file pour {target.Email}.", "OK");
    }

    [Fact]
    public async Task Create_user_adds_a_card_and_the_server_refuses_a_short_password_or_a_taken_email()
    {
        var admin = await api.SignInPaidAsync("admin@fenvetra.test", "Boreal-Gestion-4821");
        using var ui = OpenUsers(admin);
        var email = $"cree-{Guid.NewGuid():N}@fenvetra.test";

        // The first attempt uses a short password, and the server refuses it.
        FillCreateDialog(ui, "Inès", "Créée", email, "Court-1");
        ui.Answer("Compte non créé", "OK");
        // The second attempt uses an email already held by a seeded account.
        FillCreateDialog(ui, "Inès", "Créée", "utilisateur@fenvetra.test", InitialPassword);
        ui.Answer("Compte non créé", "OK");
        FillCreateDialog(ui, "Inès", "Créée", email, InitialPassword);
        // Only the valid third attempt adds a card.
        ui.FindText<Label>("Inès Créée  ·  User");

        var created = (await admin.GetAsync<List<AdminUserStatsDto>>("api/admin/users"))!.Single(u => u.User.Email == email).User;
        // An account created by an admin must change its password at first sign-in.
        Assert.True(created.MustChangePassword);
        // The taken email still belongs to exactly one account, so the refused create added
        // nothing.
        Assert.Single((await admin.GetAsync<List<AdminUserStatsDto>>("api/admin/users"))!, u => u.User.Email == "utilisateur@fenvetra.test");
    }

    [Fact]
    public async Task Create_agent_assigns_a_profile_until_the_user_limit_is_reached()
    {
        var admin = await api.SignInPaidAsync("admin@fenvetra.test", "Boreal-Gestion-4821");
        // With a limit of one agent, the first creation reaches the cap.
        var target = await NewUserAsync(admin, maxAgents: 1);
        using var ui = OpenUsers(admin);

        ui.Click(CardButton(ui, target.Id, "Créer agent"));
        var save = ui.FindText<Button>("Créer et attribuer");
        // Saving the empty form first only raises the required-fields message.
        ui.Click(save);
        ui.Answer("Informations requises", "OK");
        // These are the dialog's text boxes in order, filled below as name, description and
        // instructions.
        var boxes = ui.All<TextBox>().Where(t => t.FindForm() == save.FindForm()).ToList();
        ui.Run(() => { boxes[0].Text = "Agent tarif " + target.LastName; boxes[1].Text = "Prix et remises"; boxes[2].Text = "Répondre avec un tableau."; });
        ui.Click(save);
        ui.Answer("Agent créé", "OK");
        // The card's label starts with the email and must show the count 1/1.
        ui.Find<Label>(l => l.Text.StartsWith(target.Email) && l.Text.Contains("Profils agents créés : 1/1"), "the new count on the card");
        Assert.False(CardButton(ui, target.Id, "Créer agent").Enabled);
        Assert.True(ui.Shows("🤖 Agent tarif " + target.LastName));

        // A direct API call for a second agent is also refused, so the limit holds on the server
        // and not only through the disabled button.
        await Assert.ThrowsAnyAsync<Exception>(() => admin.PostJsonAsync<CreateAgentRequest, AgentDto>(
            $"api/admin/users/{target.Id:D}/agents", new CreateAgentRequest("Deuxième", "d", "i", "🤖")));
    }

    [Fact]
    public async Task Plan_and_invoice_issues_an_invoice_after_checking_the_price()
    {
        var admin = await api.SignInPaidAsync("admin@fenvetra.test", "Boreal-Gestion-4821");
        var target = await NewUserAsync(admin);
        using var ui = OpenUsers(admin);

        ui.Click(CardButton(ui, target.Id, "Plan & facture"));
        // Issuing with the price left untouched is refused as invalid billing.
        ui.Click(ui.FindText<Button>("Enregistrer et émettre la facture"));
        ui.Answer("Facturation invalide", "OK");

        ui.Click(CardButton(ui, target.Id, "Plan & facture"));
        var amount = ui.Find<NumericUpDown>(n => n.FindForm()?.Text.StartsWith("Plan et facture") == true, "price");
        ui.Run(() => amount.Value = 49m);
        ui.Click(ui.FindText<Button>("Enregistrer et émettre la facture"));
        ui.Answer("Facture disponible", "OK");
        // The card updates only after the dialog closes, so the test waits for the plan line,
        // where the amount prints with two decimals.
        ui.WaitUntil(() => ui.Shows("Facturation : Standard · 49.00 EUR"), "the plan on the card");

        var invoices = (await admin.GetAsync<List<BillingInvoiceDto>>("api/admin/billing/invoices"))!;
        // The server must hold the issued invoice for this user, with 49 and EUR.
        Assert.Contains(invoices, i => i.UserId == target.Id && i.Amount == 49m && i.Currency == "EUR");
    }

    [Fact]
    public async Task Rights_and_limits_open_prefilled_check_the_phone_and_save()
    {
        var admin = await api.SignInPaidAsync("admin@fenvetra.test", "Boreal-Gestion-4821");
        var target = await NewUserAsync(admin);
        // Access is set through the API first, so the dialog's pre-filled values can be checked
        // against known ones.
        await admin.PutJsonAsync<ConfigureUserAccessRequest, UserDto>($"api/admin/users/{target.Id:D}/access",
            new ConfigureUserAccessRequest("0612345678", 250_000, true, false, false));
        using var ui = OpenUsers(admin);

        ui.Click(CardButton(ui, target.Id, "Droits & limites"));
        var limit = ui.Find<NumericUpDown>(n => n.FindForm()?.Text.StartsWith("Droits & limites") == true, "token limit");
        // The phone box is found by its pre-filled value.
        var phone = ui.Find<TextBox>(t => t.FindForm() == limit.FindForm() && t.Text == "0612345678", "pre-filled phone");
        var boxes = ui.All<CheckBox>().Where(c => c.FindForm() == limit.FindForm()).ToDictionary(c => c.Text);
        Assert.Equal(250_000m, ui.Run(() => limit.Value));
        Assert.True(boxes["Autoriser les tâches Cron"].Checked);
        Assert.False(boxes["Sans plafond mensuel"].Checked);
        Assert.False(boxes["Autoriser la gestion MCP"].Enabled);

        // A truncated phone number fails the form's own check, which reports it in a message box.
        ui.Run(() => phone.Text = "06 12");
        ui.Click(ui.FindText<Button>("Enregistrer les droits"));
        ui.Answer("Contrôle du formulaire", "OK");
        ui.Run(() => { phone.Text = "0699887766"; limit.Value = 400_000; boxes["Autoriser les tâches Cron"].Checked = false; });
        ui.Click(ui.FindText<Button>("Enregistrer les droits"));
        ui.WaitUntil(() => ui.Shows("Droits : Cron non autorisé · MCP non autorisé · plugins non autorisé · plafond 400"), "the new rights on the card");

        var saved = await UserAsync(admin, target.Id);
        // The server now holds the new phone, the 400 000 limit and the Cron right turned off.
        Assert.Equal(("0699887766", 400_000L, false), (saved.PhoneNumber, saved.MonthlyTokenLimit, saved.CanManageAutomations));
    }

    [Fact]
    public async Task Ai_models_come_from_the_catalogue_refuse_a_duplicate_and_save()
    {
        var admin = await api.SignInPaidAsync("admin@fenvetra.test", "Boreal-Gestion-4821");
        var target = await NewUserAsync(admin);
        using var ui = OpenUsers(admin);

        // A new account's button caption starts at 0/3.
        ui.Click(CardButton(ui, target.Id, "Modèles IA · 0/3"));
        var pickers = Pickers(ui, "Modèles IA · ");
        Assert.Equal(4, ui.Run(() => pickers[0].Items.Count));
        // Choosing the same entry in two pickers triggers the duplicate check on save.
        ui.Run(() => { pickers[0].SelectedIndex = 2; pickers[2].SelectedIndex = 2; });
        ui.Click(ui.FindText<Button>("Enregistrer les modèles"));
        ui.Answer("Modèle en double", "OK");
        ui.Run(() => { pickers[2].SelectedIndex = 3; pickers[3].SelectedIndex = 4; });
        ui.Click(ui.FindText<Button>("Enregistrer les modèles"));
        // Finding the button under its new caption shows that two models were saved.
        CardButton(ui, target.Id, "Modèles IA · 2/3");

        var saved = await UserAsync(admin, target.Id);
        // The saved list keeps the order and the reasoning levels the server returns.
        Assert.Equal([new UserModelAssignmentDto("fenvetra-rapide", null), new UserModelAssignmentDto("fenvetra-raisonnement", "medium")], saved.AllowedModels);
    }

    [Fact]
    public async Task Trusted_devices_are_listed_and_revoking_one_ends_its_session()
    {
        var admin = await api.SignInPaidAsync("admin@fenvetra.test", "Boreal-Gestion-4821");
        var target = await NewUserAsync(admin);
        // Signing the new account in gives it one trusted device to list.
        var session = await api.SignInAsync(target.Email, InitialPassword);
        using var ui = OpenUsers(admin);

        ui.Click(CardButton(ui, target.Id, "Appareils de confiance"));
        ui.FindText<Label>("1 appareil(s) actif(s)");
        Assert.True(ui.Shows("FenveTra · Windows · Actif"));
        ui.Click(ui.FindText<Button>("Révoquer"));
        ui.Answer("Révoquer l’appareil", "Yes", "Oui");
        ui.FindText<Label>("0 appareil(s) actif(s)");
        Assert.True(ui.Shows("FenveTra · Windows · Révoqué le"));
        // The revoked device's session now gets 401 on an authenticated route.
        Assert.Equal(HttpStatusCode.Unauthorized, await StatusAsync(session, "api/notifications"));
    }

    [Fact]
    public async Task SuperAdmin_changes_the_role_from_a_prefilled_dialog_and_revokes_the_sessions()
    {
        var superAdmin = await api.SignInAsync(StandInApiFixture.SuperAdminEmail, StandInApiFixture.SuperAdminPassword);
        // An agent limit of four lets the test check the dialog's pre-filled value.
        var target = await NewUserAsync(superAdmin, maxAgents: 4);
        var session = await api.SignInAsync(target.Email, InitialPassword);
        using var ui = OpenUsers(superAdmin);

        ui.Click(CardButton(ui, target.Id, "Modifier rôle / quota"));
        var role = ui.Find<ComboBox>(c => c.FindForm()?.Text == "Modifier les accès utilisateur", "role");
        var limit = ui.Find<NumericUpDown>(n => n.FindForm() == role.FindForm(), "agent limit");
        // The dialog opens with the account's current role and agent limit.
        Assert.Equal((UserRole.User, 4m), ui.Run(() => ((UserRole)role.SelectedItem!, limit.Value)));
        ui.Run(() => { role.SelectedItem = UserRole.Admin; limit.Value = 6; });
        ui.Click(ui.Find<Button>(b => b.Text == "Enregistrer" && b.FindForm() == role.FindForm(), "save"));
        ui.FindText<Label>($"{target.FirstName} {target.LastName}  ·  Admin");

        var saved = await UserAsync(superAdmin, target.Id);
        Assert.Equal((UserRole.Admin, 6), (saved.Role, saved.MaxAgents));
        // Changing the role ended the account's existing session.
        Assert.Equal(HttpStatusCode.Unauthorized, await StatusAsync(session, "api/notifications"));
        // The seed's only Admin stays the last active one for the other tests.
        await superAdmin.PatchJsonAsync<SetUserSuspensionRequest, UserDto>($"api/admin/users/{target.Id:D}/suspension", new SetUserSuspensionRequest(true));
    }

    [Fact]
    public async Task Reset_password_shows_a_temporary_password_that_must_be_changed()
    {
        var admin = await api.SignInPaidAsync("admin@fenvetra.test", "Boreal-Gestion-4821");
        var target = await NewUserAsync(admin);
        using var ui = OpenUsers(admin);

        ui.Click(CardButton(ui, target.Id, "Réinitialiser le mot de passe"));
        ui.Answer("Confirmer la réinitialisation", "Yes", "Oui");
        // The temporary password sits in a read-only box of the dialog titled as shown only once.
        var secret = ui.Find<TextBox>(t => t.ReadOnly && t.FindForm()?.Text == "Mot de passe temporaire · affiché une seule fois", "temporary password");
        var temporary = ui.Run(() => secret.Text);
        // A generated temporary password is 16 characters long.
        Assert.Equal(16, temporary.Length);
        ui.Click(ui.FindText<Button>("Terminé"));
        ui.WaitUntil(() => !ui.Shows("affiché une seule fois"), "the password dialog closed");

        // After the reset, the initial password no longer signs in.
        await Assert.ThrowsAnyAsync<Exception>(() => api.SignInAsync(target.Email, InitialPassword));
        var signedIn = await api.SignInAsync(target.Email, temporary);
        // The temporary password does sign in, and it requires a change.
        Assert.True(signedIn.User!.MustChangePassword);
    }

    [Fact]
    public async Task Suspension_refuses_the_sign_in_until_the_account_is_reactivated()
    {
        var admin = await api.SignInPaidAsync("admin@fenvetra.test", "Boreal-Gestion-4821");
        var target = await NewUserAsync(admin);
        using var ui = OpenUsers(admin);

        ui.Click(CardButton(ui, target.Id, "Suspendre l’accès"));
        ui.Answer("Confirmer la suspension", "Yes", "Oui");
        // Suspension flips the card's button to reactivate and adds the suspended line after the
        // email.
        CardButton(ui, target.Id, "Réactiver l’accès");
        ui.Find<Label>(l => l.Text.StartsWith(target.Email + "\r\nCOMPTE SUSPENDU"), "the suspended card");
        // Sign-in for the suspended account raises the same message as for the seeded suspended
        // account.
        var refused = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => api.SignInAsync(target.Email, InitialPassword));
        Assert.Equal("Ce compte est suspendu. Contactez l’administrateur de votre organisation.", refused.Message);

        ui.Click(CardButton(ui, target.Id, "Réactiver l’accès"));
        CardButton(ui, target.Id, "Suspendre l’accès");
        // After reactivation the same credentials sign in again, and any refusal here would throw.
        await api.SignInAsync(target.Email, InitialPassword);
    }

    [Fact]
    public async Task Own_stand_in_refuses_an_account_past_the_licence_and_keeps_the_last_admin_active()
    {
        // This test uses its own server because lowering the licence's user cap would block
        // account creation in the other tests.
        using var own = new StandInApiFixture();
        var superAdmin = await own.SignInPaidAsync(StandInApiFixture.SuperAdminEmail, StandInApiFixture.SuperAdminPassword);
        var license = (await superAdmin.GetAsync<LicenseStatusDto>("api/admin/license"))!.License;
        // Only accounts other than the SuperAdmin are counted, and the cap is set to that count,
        // leaving no room for another.
        var inUse = (await superAdmin.GetAsync<List<AdminUserStatsDto>>("api/admin/users"))!.Count(u => u.User.Role != UserRole.SuperAdmin);
        await superAdmin.PutJsonAsync<UpdateLicenseRequest, LicenseStatusDto>("api/admin/license",
            new UpdateLicenseRequest(license.Plan, inUse, license.MaxDevices, DateTimeOffset.UtcNow.AddYears(1)));
        var adminId = (await superAdmin.GetAsync<List<AdminUserStatsDto>>("api/admin/users"))!.Single(u => u.User.Email == "admin@fenvetra.test").User.Id;
        using var ui = OpenUsers(superAdmin);

        // Creating one more account goes over the cap and is refused.
        FillCreateDialog(ui, "Hors", "Quota", $"quota-{Guid.NewGuid():N}@fenvetra.test", InitialPassword);
        ui.Answer("Compte non créé", "OK");
        // Suspending the only active Admin is refused by the server.
        ui.Click(CardButton(ui, adminId, "Suspendre l’accès"));
        ui.Answer("Confirmer la suspension", "Yes", "Oui");
        ui.Answer("Action refusée", "OK");

        var users = (await superAdmin.GetAsync<List<AdminUserStatsDto>>("api/admin/users"))!;
        // The account count is unchanged and the Admin is still active.
        Assert.Equal(inUse, users.Count(u => u.User.Role != UserRole.SuperAdmin));
        Assert.False(users.Single(u => u.User.Id == adminId).User.IsSuspended);
    }

    /// <summary>
    /// Each call opens its own harness on the users page and waits for the create button as proof
    /// that the page has loaded; the caller disposes the harness.
    /// </summary>
    private static FormsHarness OpenUsers(ApiClient client)
    {
        var ui = new FormsHarness();
        ui.OpenDashboard(client);
        ui.Navigate("Utilisateurs");
        ui.FindText<Button>("Créer un utilisateur");
        return ui;
    }

    private async Task<UserDto> NewUserAsync(ApiClient admin, int maxAgents = 3)
    {
        // Eight hex characters of a new Guid make the last name and the email unique for each
        // call.
        var last = Guid.NewGuid().ToString("N").Substring(0, 8);
        return (await admin.PostJsonAsync<CreateUserRequest, UserDto>("api/admin/users", new CreateUserRequest(
            "Essai", last, $"essai-{last}@fenvetra.test", InitialPassword, UserRole.User, maxAgents, [], null)))!;
    }

    /// <summary>
    /// The helper re-reads the full admin list and picks the account by id; Single throws if it is
    /// missing.
    /// </summary>
    private static async Task<UserDto> UserAsync(ApiClient admin, Guid id)
        => (await admin.GetAsync<List<AdminUserStatsDto>>("api/admin/users"))!.Single(u => u.User.Id == id).User;

    private static async Task<HttpStatusCode> StatusAsync(ApiClient client, string path)
    {
        // The request goes through the client's own HttpClient, so its base address and bearer
        // apply; GetAsync returns failure statuses without throwing.
        using var response = await client.Http.GetAsync(path);
        return response.StatusCode;
    }

    /// <summary>
    /// Card buttons carry the user's id in Tag, and both the id and the caption must match.
    /// </summary>
    private static Button CardButton(FormsHarness ui, Guid userId, string text)
        => ui.Find<Button>(b => b.Tag is Guid id && id == userId && b.Text == text, $"« {text} » on the card");

    /// <summary>
    /// A tile exposes its title and value, separated by " : ", as its accessible name.
    /// </summary>
    private static void Tile(FormsHarness ui, string title, int value)
        => ui.Find<Panel>(p => p.AccessibleName == $"{title} : {value}", $"tile {title} : {value}");

    /// <summary>
    /// The helper finds one picker in the dialog whose title starts with the given text, then
    /// returns every ComboBox of that same dialog in the harness's order.
    /// </summary>
    private static List<ComboBox> Pickers(FormsHarness ui, string title)
    {
        var first = ui.Find<ComboBox>(c => c.FindForm()?.Text.StartsWith(title) == true, "pickers");
        return ui.All<ComboBox>().Where(c => c.FindForm() == first.FindForm()).ToList();
    }

    /// <summary>
    /// It opens the create dialog and fills its four text boxes as first name, last name, email and
    /// password, leaving any resulting message for the caller to answer.
    /// </summary>
    private static void FillCreateDialog(FormsHarness ui, string first, string last, string email, string password)
    {
        ui.Click(ui.FindText<Button>("Créer un utilisateur"));
        var create = ui.FindText<Button>("Créer l’utilisateur");
        var boxes = ui.All<TextBox>().Where(t => t.FindForm() == create.FindForm()).ToList();
        ui.Run(() => { boxes[0].Text = first; boxes[1].Text = last; boxes[2].Text = email; boxes[3].Text = password; });
        ui.Click(create);
    }
}
