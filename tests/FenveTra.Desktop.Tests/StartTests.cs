// The program's start as Program and LoginForm join it: the sign-in window checks the stand-in API,
// signs in, opens the dashboard, and comes back after sign-out.
namespace FenveTra.Desktop.Tests;

[Collection(StandInApiCollection.Name)]
public sealed class StartTests(StandInApiFixture api)
{
    [Fact]
    public void Sign_in_opens_the_dashboard_and_sign_out_comes_back()
    {
        // This process-wide variable points the sign-in window at the shared server and must be
        // set before the form is built.
        Environment.SetEnvironmentVariable("SMARTAI_API_BASE_URL", api.BaseUrl);
        using var ui = new FormsHarness();
        var logger = new DesktopLogger(Path.Combine(Path.GetTempPath(), "fenvetra-tests"));
        ui.Run(() => new LoginForm(logger).Show());

        ui.FindText<Label>("Serveur disponible");
        // The email box is the text box that masks nothing, which tells it apart from the password
        // box.
        var email = ui.Find<TextBox>(t => !t.UseSystemPasswordChar && t.PasswordChar == '\0', "email box");
        var password = ui.Find<TextBox>(t => t.UseSystemPasswordChar, "password box");
        ui.Run(() => { email.Text = "superadmin@fenvetra.test"; password.Text = "mauvais-mot-de-passe"; });
        ui.Click(ui.FindText<Button>("SE CONNECTER"));
        // A wrong password shows the inline error and keeps the window open for a second try.
        ui.FindText<Label>("Email ou mot de passe incorrect.");

        ui.Run(() => password.Text = "Polaris-Sentinelle-2031");
        ui.Click(ui.FindText<Button>("SE CONNECTER"));
        // The dashboard opens some time after the click, so the test waits for it among the open
        // forms.
        ui.WaitUntil(() => Application.OpenForms.OfType<DashboardForm>().Any(), "the dashboard");
        ui.FindText<Label>("Approbations en attente");
        Assert.True(ui.Shows("Licence"));

        ui.Click(ui.FindText<Button>("Se déconnecter"));
        // The confirmation is accepted through its yes button, under either listed caption.
        ui.Answer("Confirmer la déconnexion", "Yes", "Oui");
        ui.FindText<Label>("Déconnexion réussie. La session de ce poste est révoquée côté serveur.");
        // After sign-out no dashboard form remains open, and the sign-in window shows the
        // revocation message.
        Assert.False(ui.Run(() => Application.OpenForms.OfType<DashboardForm>().Any()));
    }

    [Fact]
    public void Eye_button_shows_and_masks_the_password()
    {
        Environment.SetEnvironmentVariable("SMARTAI_API_BASE_URL", api.BaseUrl);
        using var ui = new FormsHarness();
        ui.Run(() => new LoginForm(new DesktopLogger(Path.Combine(Path.GetTempPath(), "fenvetra-tests"))).Show());
        var password = ui.Find<TextBox>(t => t.UseSystemPasswordChar, "password box");
        var eye = ui.Find<Button>(b => b.AccessibleName == "Afficher le mot de passe", "eye button");

        ui.Click(eye);
        ui.WaitUntil(() => !password.UseSystemPasswordChar && eye.AccessibleName == "Masquer le mot de passe", "password shown");
        ui.Click(eye);
        ui.WaitUntil(() => password.UseSystemPasswordChar, "password masked");
    }

    [Fact]
    public void Refresh_with_the_server_down_keeps_sign_in_disabled()
    {
        // This test uses its own server because it stops it; disposing the shared fixture would
        // break the rest of the collection.
        var own = new StandInApiFixture();
        Environment.SetEnvironmentVariable("SMARTAI_API_BASE_URL", own.BaseUrl);
        using var ui = new FormsHarness();
        ui.Run(() => new LoginForm(new DesktopLogger(Path.Combine(Path.GetTempPath(), "fenvetra-tests"))).Show());
        ui.FindText<Label>("Serveur disponible");
        // The server stops only after the first check succeeded, so only the refresh can notice
        // that it is down.
        own.Dispose();

        ui.Click(ui.FindText<Button>("Actualiser"));
        ui.FindText<Label>("Serveur indisponible");
        // The sign-in button is found by a caption containing its text and must end up disabled.
        Assert.False(ui.Run(() => ui.All<Button>().First(b => b.Text.Contains("SE CONNECTER")).Enabled));
    }
}
