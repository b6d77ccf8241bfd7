// The "Toolsets & Skills" page as LoadIntegrationsPageAsync (DashboardForm.IntegrationsPage.cs) builds it, tried
// through the sidebar against the stand-in API: figures, cards and filter, plugin actions, MCP
// servers, MCP catalogue, the accounts without grants; then the rules the page reads payloads with.
using System.Net;
using System.Reflection;
using System.Text.Json;
using FenveTra.Contracts;

namespace FenveTra.Desktop.Tests;

/// <summary>A stand-in of its own for the tests that change the plugins and MCP servers.</summary>
public sealed class IntegrationsStandIn : IDisposable
{
    public StandInApiFixture Api { get; } = new();

    public void Dispose() => Api.Dispose();
}

[Collection(StandInApiCollection.Name)]
public sealed class IntegrationsPageTests(StandInApiFixture api, IntegrationsStandIn own) : IClassFixture<IntegrationsStandIn>
{
    private const string Page = "Toolsets & Skills";

    private static FormsHarness OpenPage(ApiClient client)
    {
        var ui = new FormsHarness();
        ui.OpenDashboard(client);
        ui.Navigate(Page);
        ui.FindText<Label>("Intégrations IA");
        return ui;
    }

    private static Control Card(FormsHarness ui, string title) => ui.Find<Panel>(p => p.AccessibleName == title, "card « " + title + " »");

    /// <summary>The text under the title of the card, once the card is shown.</summary>
    private static string Body(FormsHarness ui, string title)
    {
        var card = Card(ui, title);
        return ui.Run(() => card.Controls[1].Text);
    }

    /// <summary>The button captioned <paramref name="text"/> on the card titled <paramref name="card"/>.</summary>
    private static Button ButtonOn(FormsHarness ui, string card, string text) =>
        ui.Find<Button>(b => b.Text == text && Ancestors(b).Any(p => p.AccessibleName == card), $"« {text} » on « {card} »");

    private static bool HasButton(FormsHarness ui, string card, string text, bool enabledOnly = false) =>
        ui.Run(() => ui.All<Button>().Any(b => b.Visible && b.Text == text && (b.Enabled || !enabledOnly) && Ancestors(b).Any(p => p.AccessibleName == card)));

    private static IEnumerable<Control> Ancestors(Control control)
    {
        for (var parent = control.Parent; parent is not null; parent = parent.Parent) yield return parent;
    }

    private static bool CardShown(FormsHarness ui, string title) =>
        ui.Run(() => ui.All<Panel>().Any(p => p.AccessibleName == title && p.Visible));

    [Fact]
    public async Task Figures_cards_search_and_state_filter()
    {
        using var ui = OpenPage(await api.SignInPaidAsync("admin@fenvetra.test", "Boreal-Gestion-4821"));
        foreach (var figure in new[] { "Toolsets : 6", "Skills : 5", "Plugins : 6", "Connecteurs MCP : 5" })
            ui.Find<Panel>(p => p.AccessibleName == figure, figure);
        Card(ui, "Fichiers de l’espace");
        Card(ui, "Compte rendu de réunion");

        var search = ui.Find<TextBox>(t => t.PlaceholderText == "Rechercher une capacité ou une compétence…", "search box");
        ui.Run(() => search.Text = "courriel");
        ui.WaitUntil(() => !CardShown(ui, "Fichiers de l’espace"), "the search hides other cards");
        Assert.True(CardShown(ui, "Brouillons de courriels"));

        var state = ui.Find<ComboBox>(c => c.Items.Contains("Inactifs"), "state filter");
        ui.Run(() => { search.Text = ""; state.SelectedIndex = 2; });
        ui.WaitUntil(() => CardShown(ui, "Veille réglementaire") && CardShown(ui, "Brouillons de courriels"), "inactive cards");
        Assert.False(CardShown(ui, "Compte rendu de réunion"));
        ui.Run(() => state.SelectedIndex = 1);
        ui.WaitUntil(() => CardShown(ui, "Compte rendu de réunion") && !CardShown(ui, "Veille réglementaire"), "active cards");
        // The plugin and MCP cards are not filtered.
        Assert.True(CardShown(ui, "Serveurs MCP Hermes"));
    }

    [Fact]
    public async Task Account_without_grants_sees_access_not_granted()
    {
        using var ui = OpenPage(await api.SignInPaidAsync("utilisateur@fenvetra.test", "Lune-Rousse-Atelier-73"));
        ui.Find<Panel>(p => p.AccessibleName == "Plugins : Protégés", "plugins figure");
        ui.Find<Panel>(p => p.AccessibleName == "Connecteurs MCP : Protégés", "MCP figure");
        Assert.Contains("Accès non attribué", Body(ui, "Plugins Hermes"));
        Assert.Contains("Accès non attribué", Body(ui, "Administration MCP"));
        Assert.False(ui.Shows("Ajouter un serveur MCP"));
        Assert.False(ui.Shows("Catalogue Hermes"));
    }

    [Fact]
    public async Task Plugins_install_toggle_update_and_remove()
    {
        var admin = await own.Api.SignInPaidAsync("admin@fenvetra.test", "Boreal-Gestion-4821");
        using var ui = OpenPage(admin);
        // Installed outside the catalogue: information only; shipped with Hermes: no remove.
        var outside = Card(ui, "Outils RH internes");
        Assert.Contains("hors catalogue vérifié", ui.Run(() => string.Join(" ", outside.Controls.Cast<Control>().Select(c => c.Text))));
        ButtonOn(ui, "Synthèse vocale", "Désactiver");
        Assert.False(HasButton(ui, "Synthèse vocale", "Retirer"));

        ui.Click(ButtonOn(ui, "Traduction", "Installer depuis le catalogue vérifié"));
        ui.Answer("Confirmer", "OK");
        ui.FindText<Label>("Traduction est prêt dans Hermes.");
        ui.Click(ButtonOn(ui, "Traduction", "Désactiver"));
        ui.Answer("Confirmer", "OK");
        ui.FindText<Label>("Plugin désactivé");
        ButtonOn(ui, "Traduction", "Activer");

        ui.Click(ButtonOn(ui, "Recherche web", "Mettre à jour"));
        ui.Answer("Confirmer", "OK");
        ui.FindText<Label>("Recherche web est à jour.");
        ui.WaitUntil(() => !HasButton(ui, "Recherche web", "Mettre à jour") && HasButton(ui, "Recherche web", "Retirer"), "no update left");

        ui.Click(ButtonOn(ui, "Traduction", "Retirer"));
        ui.Answer("Action définitive", "OK");
        ui.FindText<Label>("Traduction a été retiré.");
        ButtonOn(ui, "Traduction", "Installer depuis le catalogue vérifié");

        var catalog = await admin.GetAsync<JsonElement>("api/hermes/plugins/catalog");
        var web = catalog.GetProperty("entries").EnumerateArray().Single(e => e.GetProperty("name").GetString() == "Recherche web");
        Assert.False(web.GetProperty("update_available").GetBoolean());
    }

    [Fact]
    public async Task Mcp_servers_add_test_toggle_delete_and_oauth()
    {
        using var ui = OpenPage(await own.Api.SignInPaidAsync("admin@fenvetra.test", "Boreal-Gestion-4821"));
        // A server brought by a plugin has no actions.
        Card(ui, "agenda");
        Assert.False(HasButton(ui, "agenda", "Tester"));

        // Add: a bad environment line is refused, then an HTTP and a stdio server are added.
        ui.Click(ui.FindText<Button>("Ajouter un serveur MCP"));
        var name = ui.Find<TextBox>(t => t.PlaceholderText == "ex. docs-server", "name box");
        var transport = ui.Find<ComboBox>(c => c.Items.Contains("Commande locale (stdio)"), "transport");
        ui.Run(() =>
        {
            name.Text = "outil-local";
            transport.SelectedIndex = 1;
            ui.All<TextBox>().Single(t => t.PlaceholderText == "npx, uvx ou chemin binaire").Text = "outil-mcp";
            ui.All<TextBox>().Single(t => t.PlaceholderText == "NOM=VALEUR · un par ligne").Text = "SANS_SIGNE";
        });
        ui.Click(ui.FindText<Button>("Ajouter dans Hermes"));
        ui.Answer("MCP", "OK");

        ui.Click(ui.FindText<Button>("Ajouter un serveur MCP"));
        ui.Run(() =>
        {
            ui.All<TextBox>().Single(t => t.PlaceholderText == "ex. docs-server").Text = "outil-local";
            ui.All<ComboBox>().Single(c => c.Items.Contains("Commande locale (stdio)")).SelectedIndex = 1;
            ui.All<TextBox>().Single(t => t.PlaceholderText == "npx, uvx ou chemin binaire").Text = "outil-mcp";
            ui.All<TextBox>().Single(t => t.PlaceholderText == "Un argument par ligne").Text = "--lecture\r\n--verbeux";
            ui.All<TextBox>().Single(t => t.PlaceholderText == "NOM=VALEUR · un par ligne").Text = "OUTIL_MODE=demo";
        });
        ui.Click(ui.FindText<Button>("Ajouter dans Hermes"));
        ui.Answer("Code exécuté côté serveur", "Yes", "Oui");
        Assert.Contains("Commande : outil-mcp", Body(ui, "outil-local"));

        ui.Click(ui.FindText<Button>("Ajouter un serveur MCP"));
        ui.Run(() =>
        {
            ui.All<TextBox>().Single(t => t.PlaceholderText == "ex. docs-server").Text = "wiki-interne";
            ui.All<TextBox>().Single(t => t.PlaceholderText == "https://serveur-mcp.example/mcp").Text = "https://wiki.atelier.test/mcp";
        });
        ui.Click(ui.FindText<Button>("Ajouter dans Hermes"));
        ui.Answer("Administration MCP", "Yes", "Oui");
        Assert.Contains("URL : https://wiki.atelier.test/mcp", Body(ui, "wiki-interne"));

        ui.Click(ButtonOn(ui, "crm-interne", "Tester"));
        ui.FindText<Label>("Connexion réussie (");
        ui.Click(ButtonOn(ui, "ancien-ticketing", "Tester"));
        ui.FindText<Label>("Le test n’a pas réussi.");

        ui.Click(ButtonOn(ui, "crm-interne", "Désactiver"));
        ui.FindText<Label>("MCP désactivé");
        ButtonOn(ui, "crm-interne", "Activer");
        Assert.StartsWith("Inactif", Body(ui, "crm-interne"));

        ui.Click(ButtonOn(ui, "ancien-ticketing", "Supprimer"));
        ui.Answer("Action définitive", "OK");
        ui.FindText<Label>("MCP supprimé");
        ui.WaitUntil(() => !CardShown(ui, "ancien-ticketing"), "the deleted server gone");

        // OAuth: the browser (xdg-open on Linux) is asked for the stand-in's authorisation page.
        var bin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fenvetra-xdg-" + Guid.NewGuid().ToString("N")));
        var opened = Path.Combine(bin.FullName, "opened.txt");
        var script = Path.Combine(bin.FullName, "xdg-open");
        File.WriteAllText(script, $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
        System.Diagnostics.Process.Start("chmod", $"+x \"{script}\"")!.WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin.FullName + ":" + path);
        try
        {
            ui.Click(ButtonOn(ui, "drive-partenaire", "Connecter OAuth"));
            ui.FindText<Label>("Le navigateur s’ouvre pour l’autorisation du connecteur.");
            ui.WaitUntil(() => File.Exists(opened), "xdg-open called");
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
        var url = File.ReadAllText(opened).Trim();
        Assert.StartsWith(own.Api.BaseUrl + "/oauth/authorize?flow=", url);
        using (var browser = new HttpClient())
            Assert.Contains("Autorisation accordée", await browser.GetStringAsync(url));
        ui.Click(ButtonOn(ui, "drive-partenaire", "Tester"));
        ui.FindText<Label>("Connexion réussie (2 outil(s)).");
    }

    [Fact]
    public async Task Mcp_catalogue_installs_with_confirmation_and_with_variables()
    {
        var admin = await own.Api.SignInPaidAsync("admin@fenvetra.test", "Boreal-Gestion-4821");
        using var ui = OpenPage(admin);
        Assert.Contains("schéma de variables invalide", Body(ui, "export-paie"));
        Assert.False(HasButton(ui, "export-paie", "Installer dans Hermes") || HasButton(ui, "export-paie", "Configurer et installer"));

        ui.Click(ButtonOn(ui, "meteo-chantiers", "Installer dans Hermes"));
        ui.Answer("FenveTra —", "Yes", "Oui");
        ui.FindText<Label>("meteo-chantiers a été ajouté à Hermes.");
        ButtonOn(ui, "meteo-chantiers", "Tester");

        ui.Click(ButtonOn(ui, "agenda-exchange", "Configurer et installer"));
        ui.FindText<Label>("Secret client de l’application inscrite · requis");
        var secret = ui.Find<TextBox>(t => t.PlaceholderText == "EXCHANGE_CLIENT_SECRET", "secret box");
        Assert.True(ui.Run(() => secret.UseSystemPasswordChar));
        Assert.False(ui.Run(() => ui.All<TextBox>().Single(t => t.PlaceholderText == "EXCHANGE_TENANT_ID").UseSystemPasswordChar));
        ui.Click(ui.FindText<Button>("Continuer"));
        ui.Answer("Configuration incomplète", "OK");
        ui.Run(() =>
        {
            ui.All<TextBox>().Single(t => t.PlaceholderText == "EXCHANGE_TENANT_ID").Text = "atelier-ardent";
            secret.Text = "s3cret";
        });
        ui.Click(ui.FindText<Button>("Continuer"));
        ui.FindText<Label>("agenda-exchange a été ajouté à Hermes.");
        ButtonOn(ui, "agenda-exchange", "Tester");
        var servers = await admin.GetAsync<JsonElement>("api/mcp");
        Assert.Contains(servers.GetProperty("servers").EnumerateArray(), s => s.GetProperty("name").GetString() == "agenda-exchange" && s.GetProperty("source").GetString() == "catalog");
    }

    [Fact]
    public async Task Pending_install_is_kept_while_the_outcome_is_unknown_and_cleared_once_known()
    {
        await own.Api.SignInPaidAsync("admin@fenvetra.test", "Boreal-Gestion-4821");
        // The install answers 504 (outcome unknown) once, then goes to the stand-in.
        var timeouts = 1;
        var client = new ApiClient(new HttpClient(new Intercept(request =>
            request.RequestUri!.AbsolutePath == "/api/mcp/catalog/install" && Interlocked.Decrement(ref timeouts) >= 0
                ? new HttpResponseMessage(HttpStatusCode.GatewayTimeout) : null)));
        Assert.True(await client.LoginAsync(own.Api.BaseUrl, "admin@fenvetra.test", "Boreal-Gestion-4821", Guid.NewGuid()));
        using var ui = OpenPage(client);
        var form = ui.Run(() => Application.OpenForms.OfType<DashboardForm>().Single());
        var pending = typeof(DashboardForm).GetField("_pendingMcpInstallation", BindingFlags.Instance | BindingFlags.NonPublic)!;

        void Configure(string url)
        {
            ui.Click(ButtonOn(ui, "suivi-tickets", "Configurer et installer"));
            ui.Run(() =>
            {
                ui.All<TextBox>().Single(t => t.PlaceholderText == "TICKETS_URL").Text = url;
                ui.All<TextBox>().Single(t => t.PlaceholderText == "TICKETS_API_KEY").Text = "cle-support";
            });
            ui.Click(ui.FindText<Button>("Continuer"));
        }

        Configure("https://support.atelier.test");
        ui.FindText<Label>("Le résultat est toujours indéterminé.");
        Assert.NotNull(ui.Run(() => pending.GetValue(form)));
        Assert.False(ui.Run(() => ButtonOn(ui, "suivi-tickets", "Configurer et installer").Enabled));

        // Known outcome (refused: the URL must be https): the record is dropped.
        ui.Navigate(Page);
        ui.WaitUntil(() => HasButton(ui, "suivi-tickets", "Configurer et installer", enabledOnly: true), "reloaded page");
        Configure("http://support.atelier.test");
        ui.FindText<Label>("Impossible d’installer le serveur MCP suivi-tickets.");
        Assert.Null(ui.Run(() => pending.GetValue(form)));
    }

    [Fact]
    public void Formatter_extracts_items_and_the_variable_schema()
    {
        var extract = Formatter("ExtractItems");
        int Count(string json) => ((IReadOnlyList<JsonElement>)extract.Invoke(null, [Json(json)])!).Count;
        Assert.Equal(2, Count("""[1, 2]"""));
        Assert.Equal(3, Count("""{"skills": [1, 2, 3]}"""));
        Assert.Equal(0, Count("""{"skills": "none"}"""));

        var schema = Formatter("ExtractRequiredEnvironment");
        List<HermesCatalogEnvironmentVariable> Read(string json) => (List<HermesCatalogEnvironmentVariable>)schema.Invoke(null, [Json(json)])!;
        var names = Read("""{"requiredEnvironment": ["SERVICE_URL", "SERVICE_API_KEY"]}""");
        Assert.Equal(new[] { false, true }, names.Select(v => v.Secret));
        var objects = Read("""{"required_environment": [{"name": "TENANT", "prompt": "Locataire", "required": false, "secret": true}]}""");
        Assert.Equal(("TENANT", "Locataire", false, true), (objects[0].Name, objects[0].Prompt, objects[0].Required, objects[0].Secret));
        Assert.Empty(Read("""{"name": "sans-variables"}"""));
        foreach (var invalid in new[] { """{"env": "TOKEN"}""", """{"env": ["1BAD"]}""", """{"env": ["A", "A"]}""", """{"env": [{"name": "A", "required": "yes"}]}""", """{"env": [3]}""" })
            Assert.IsType<InvalidDataException>(Assert.Throws<TargetInvocationException>(() => Read(invalid)).InnerException);
    }

    [Fact]
    public void Authorisation_links_pass_the_url_and_navigation_checks_only_when_safe()
    {
        var require = Formatter("RequireSafeHermesInternalUrl");
        var validate = typeof(DashboardForm).GetMethod("TryValidateOAuthNavigation", BindingFlags.Static | BindingFlags.NonPublic)!;
        bool Opens(string url)
        {
            var uri = (Uri?)require.Invoke(null, [Json(JsonSerializer.Serialize(new { authorizationUrl = url })), "authorizationUrl"]);
            return uri is not null && (bool)validate.Invoke(null, [uri, null])!;
        }
        Assert.True(Opens("https://auth.example.test/authorize?flow=1"));
        Assert.True(Opens("http://127.0.0.1:5080/oauth/authorize?flow=1"));
        Assert.False(Opens("http://auth.example.test/authorize"));
        Assert.False(Opens("https://user:pass@auth.example.test/"));
        Assert.False(Opens("javascript:alert(1)"));
        Assert.False(Opens("/oauth/authorize"));
        Assert.False(Opens("https://auth.example.test/\nx"));
        Assert.False(Opens("https://auth.example.test/" + new string('a', 2100)));
    }

    private static MethodInfo Formatter(string method) =>
        typeof(DashboardForm).Assembly.GetType("FenveTra.Desktop.HermesCatalogFormatter")!.GetMethod(method)!;

    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>Answers what <c>answer</c> returns; anything else goes to the real server.</summary>
    private sealed class Intercept(Func<HttpRequestMessage, HttpResponseMessage?> answer) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => answer(request) is { } response ? Task.FromResult(response) : base.SendAsync(request, cancellationToken);
    }
}
