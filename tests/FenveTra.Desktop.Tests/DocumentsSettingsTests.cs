// Documents, Base de connaissances and Paramètres as a user runs them: upload through the
// file dialog, download, delete, indexing under the limits, search, devices, password change (in
// the settings and forced at sign-in), theme and voice settings.
using System.Net;
using FenveTra.Contracts;

namespace FenveTra.Desktop.Tests;

/// <summary>
/// Shares the collection's fixture. Tests that fill the knowledge limit or change a password start
/// a fixture of their own so the others are not affected.
/// </summary>
[Collection(StandInApiCollection.Name)]
public sealed class DocumentsSettingsTests(StandInApiFixture api)
{
    /// <summary>
    /// Each file gets its own new directory, so names can repeat between tests and a download copy
    /// can sit beside its source.
    /// </summary>
    private static string TempFile(string name, string text)
    {
        var directory = Path.Combine(Path.GetTempPath(), "fenvetra-docs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Finds the button with that caption whose ancestors include a label containing the card text.
    /// This tells apart the identical buttons on different cards.
    /// </summary>
    private static Button CardButton(FormsHarness ui, string cardText, string caption)
        => ui.Find<Button>(b => b.Text == caption && Ancestors(b).Any(p => p.Controls.OfType<Label>().Any(l => l.Text.Contains(cardText))), $"« {caption} » of {cardText}");

    /// <summary>
    /// Yields the parent chain upward, without the control itself.
    /// </summary>
    private static IEnumerable<Control> Ancestors(Control control)
    {
        for (var parent = control.Parent; parent is not null; parent = parent.Parent) yield return parent;
    }

    [Fact]
    public async Task Documents_upload_download_delete_and_open_the_knowledge_base()
    {
        var client = await api.SignInAsync(StandInApiFixture.SuperAdminEmail, StandInApiFixture.SuperAdminPassword);
        // A GUID in the name keeps this upload distinct from files other tests leave on the shared
        // fixture.
        var source = TempFile($"depot-{Guid.NewGuid():N}.txt", "Registre des dépôts : la clé du local est au secrétariat.\n");
        using var ui = new FormsHarness();
        ui.OpenDashboard(client);
        ui.Navigate("Documents");

        // The file dialog is answered with the source path. The server then lists the stored name
        // with the same byte size as the source.
        ui.Click(ui.FindText<Button>("Choisir un fichier…"));
        ui.ChooseFile(source);
        ui.Answer("Fichier stocké", "OK");
        var stored = Path.GetFileName(source);
        ui.FindText<Label>(stored);
        Assert.Contains(await client.GetAsync<List<UploadedFileDto>>("api/files") ?? [], f => f.Stored == stored && f.Size == new FileInfo(source).Length);

        var copy = Path.Combine(Path.GetDirectoryName(source)!, "copie.txt");
        // The download goes to a copy next to the source, and its bytes must match the source's.
        ui.Click(CardButton(ui, stored, "Télécharger"));
        ui.ChooseFile(copy);
        ui.Answer("Téléchargement terminé.", "OK");
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(copy));

        // Answering No first leaves the card in place. The second attempt, answered Yes, removes
        // it from both the page and the server.
        ui.Click(CardButton(ui, stored, "Supprimer"));
        ui.Answer("Supprimer le document", "No", "Non");
        ui.Click(CardButton(ui, stored, "Supprimer"));
        ui.Answer("Supprimer le document", "Yes", "Oui");
        ui.WaitUntil(() => !ui.Shows(stored), "the card to go");
        Assert.DoesNotContain(await client.GetAsync<List<UploadedFileDto>>("api/files") ?? [], f => f.Stored == stored);

        // The page's link leads to the knowledge base, which shows its section of files ready to
        // index.
        ui.Click(ui.FindText<Button>("Ouvrir la base de connaissances"));
        ui.FindText<Label>("Prêts à indexer");
    }

    [Fact]
    public async Task Knowledge_indexes_searches_and_removes_a_document()
    {
        var client = await api.SignInAsync(StandInApiFixture.SuperAdminEmail, StandInApiFixture.SuperAdminPassword);
        // A unique word ensures the search can only find this document's passage.
        var word = "zorblax" + Guid.NewGuid().ToString("N").Substring(0, 6);
        var file = TempFile($"guide-{word}.txt", $"Le mot {word} désigne la salle des archives au deuxième étage.\n");
        await client.UploadFileAsync(file);
        var stored = Path.GetFileName(file);
        // The indexed count before the action is used to check both counters after indexing: one
        // more indexed, and one fewer of the 25 places left.
        var before = (await client.GetAsync<List<KnowledgeDocumentDto>>("api/knowledge/documents"))!.Count;
        using var ui = new FormsHarness();
        ui.OpenDashboard(client);
        ui.Navigate("Base de connaissances");

        ui.Click(CardButton(ui, stored, "Indexer ce document"));
        ui.Find<Label>(l => l.Text == "●  INDEXÉ" && Ancestors(l).Any(p => p.Controls.OfType<Label>().Any(n => n.Text == stored)), "indexed card");
        Assert.True(ui.Shows((before + 1).ToString()) && ui.Shows((25 - before - 1).ToString()));

        var query = ui.Find<TextBox>(t => t.MaxLength == 1000, "search box");
        // An empty search is refused with a message instead of being run.
        ui.Click(ui.FindText<Button>("Rechercher"));
        ui.Answer("Saisis quelques mots à rechercher.", "OK");
        // Spaces around the words are trimmed before the search is made.
        ui.Run(() => query.Text = $"  {word} archives ");
        ui.Click(ui.FindText<Button>("Rechercher"));
        ui.FindText<Label>($"{stored} · passage 1");
        ui.FindText<Label>("salle des archives");
        // A query of only short common words, sent straight to the API, still gets between one and
        // five results.
        var hits = await client.PostJsonAsync<KnowledgeSearchRequest, KnowledgeSearchResponse>("api/knowledge/search", new KnowledgeSearchRequest("le la des du"));
        Assert.InRange(hits!.Results.Count, 1, 5);

        // Removing the document makes its card offer indexing again, and the server no longer
        // lists it. The stored file is deleted so the shared fixture keeps no trace of it.
        ui.Click(CardButton(ui, stored, "Retirer de la base"));
        ui.Find<Button>(b => b.Text == "Indexer ce document" && Ancestors(b).Any(p => p.Controls.OfType<Label>().Any(l => l.Text == stored)), "candidate again");
        Assert.DoesNotContain(await client.GetAsync<List<KnowledgeDocumentDto>>("api/knowledge/documents") ?? [], d => d.Stored == stored);
        await client.DeleteFileAsync(stored);
    }

    [Fact]
    public async Task Knowledge_offers_only_supported_files_within_limits_and_the_stand_in_refuses_the_rest()
    {
        var client = await api.SignInAsync(StandInApiFixture.SuperAdminEmail, StandInApiFixture.SuperAdminPassword);
        var tag = Guid.NewGuid().ToString("N").Substring(0, 8);
        // Three files: a short Markdown file that is offered, a text file one byte over 128 KiB,
        // and a .docx. The last two are neither offered on the page nor accepted by the API.
        var files = new[]
        {
            TempFile($"ok-{tag}.md", "# Titre\nUn texte court."),
            TempFile($"big-{tag}.txt", new string('a', 128 * 1024 + 1)),
            TempFile($"office-{tag}.docx", "PK binaire"),
        };
        foreach (var file in files) await client.UploadFileAsync(file);
        var names = files.Select(Path.GetFileName).ToArray();
        using var ui = new FormsHarness();
        ui.OpenDashboard(client);
        ui.Navigate("Base de connaissances");
        CardButton(ui, names[0], "Indexer ce document");
        Assert.False(ui.Shows(names[1]) || ui.Shows(names[2]));

        // Asked directly, the server answers 413 for the oversized file and 415 for the .docx.
        foreach (var (name, status) in new[] { (names[1], HttpStatusCode.RequestEntityTooLarge), (names[2], HttpStatusCode.UnsupportedMediaType) })
        {
            var refused = await Assert.ThrowsAnyAsync<HttpRequestException>(() => client.PostJsonAsync<IndexKnowledgeDocumentRequest, KnowledgeDocumentDto>("api/knowledge/documents", new IndexKnowledgeDocumentRequest(name!)));
            Assert.Equal(status, refused.StatusCode);
        }
        foreach (var name in names) await client.DeleteFileAsync(name!);
    }

    [Fact]
    public async Task Knowledge_limit_of_25_disables_indexing_and_the_stand_in_refuses_a_26th()
    {
        // Uses its own fixture because it fills the knowledge base to its limit.
        using var own = new StandInApiFixture();
        var client = await own.SignInAsync(StandInApiFixture.SuperAdminEmail, StandInApiFixture.SuperAdminPassword);
        var indexed = (await client.GetAsync<List<KnowledgeDocumentDto>>("api/knowledge/documents"))!.Count;
        // Counting from the documents already indexed up to 25, each file is uploaded and indexed.
        // fiche-25 is uploaded but left unindexed, so the base holds 25.
        for (var i = indexed; i < 26; i++)
        {
            var file = TempFile($"fiche-{i}.txt", $"Fiche numéro {i} du classeur.");
            await client.UploadFileAsync(file);
            if (i < 25)
                await client.PostJsonAsync<IndexKnowledgeDocumentRequest, KnowledgeDocumentDto>("api/knowledge/documents", new IndexKnowledgeDocumentRequest(Path.GetFileName(file)));
        }
        using var ui = new FormsHarness();
        ui.OpenDashboard(client);
        ui.Navigate("Base de connaissances");
        // With 25 documents indexed, the remaining card's button reads "Limite atteinte" and is
        // disabled. A direct request is refused with 409.
        var full = CardButton(ui, "fiche-25.txt", "Limite atteinte");
        Assert.False(ui.Run(() => full.Enabled));
        var refused = await Assert.ThrowsAnyAsync<HttpRequestException>(() => client.PostJsonAsync<IndexKnowledgeDocumentRequest, KnowledgeDocumentDto>("api/knowledge/documents", new IndexKnowledgeDocumentRequest("fiche-25.txt")));
        Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);
    }

    [Fact]
    public async Task Settings_show_account_devices_usage_engine_and_revoke_another_device()
    {
        var client = await api.SignInAsync(StandInApiFixture.SuperAdminEmail, StandInApiFixture.SuperAdminPassword);
        // Two sign-ins for the same account make two devices. The second is the one revoked later.
        var other = await api.SignInAsync(StandInApiFixture.SuperAdminEmail, StandInApiFixture.SuperAdminPassword);
        using var ui = new FormsHarness();
        ui.OpenDashboard(client);
        ui.Navigate("Paramètres");
        ui.FindText<Label>("superadmin@fenvetra.test");
        ui.FindText<Label>("Tokens entrée / sortie / total");
        ui.FindText<Label>("Connexion authentifiée et prête.");
        ui.FindText<Label>("Le service ne propose pas d’audio conversationnel");

        // Trying to revoke this device only shows an explanation, which is closed with OK.
        ui.Click(CardButton(ui, "· cet appareil", "Révoquer"));
        ui.Answer("Pour couper la session de cet appareil", "OK");
        // Another device's row is found by a sibling label marking it as active.
        var otherRow = ui.Find<Button>(b => b.Text == "Révoquer" && b.Parent!.Controls.OfType<Label>().Any(l => l.Text.Contains("· actif")), "another device");
        ui.Click(otherRow);
        ui.Answer("Confirmer la révocation", "Yes", "Oui");
        ui.Answer("Appareil révoqué.", "OK");
        // The revoked session's token now gets 401, while the current session still lists devices.
        var refused = await Assert.ThrowsAnyAsync<HttpRequestException>(() => other.GetAsync<List<DeviceDto>>("api/devices"));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.NotEmpty(await client.GetAsync<List<DeviceDto>>("api/devices") ?? []);

        ui.Click(ui.FindText<Button>("Ouvrir Intégrations IA"));
        // The button opens Toolsets & Skills. The test recognises that page as opened once its nav
        // button's colour differs from Paramètres', which is no longer the active page.
        ui.WaitUntil(() => ui.All<NavigationButton>().Any(b => b.Text == "Toolsets & Skills" && b.BackColor != ui.All<NavigationButton>().First(n => n.Text == "Paramètres").BackColor), "Toolsets & Skills opened");
    }

    [Fact]
    public async Task Password_dialog_checks_its_fields_and_shows_the_refusal_of_a_wrong_current_password()
    {
        var client = await api.SignInAsync(StandInApiFixture.SuperAdminEmail, StandInApiFixture.SuperAdminPassword);
        using var ui = new FormsHarness();
        ui.OpenDashboard(client);
        ui.Navigate("Paramètres");
        ui.Click(ui.FindText<Button>("Changer mon mot de passe"));
        // The dialog has three boxes: current password, new password and confirmation.
        var boxes = ui.Run(() => ui.All<TextBox>().Where(t => t.FindForm()?.Text == "Changer le mot de passe").ToList());
        Assert.Equal(3, boxes.Count);
        var save = ui.Find<Button>(b => b.Text == "Enregistrer" && b.FindForm()?.Text == "Changer le mot de passe", "save");
        // Each case trips one check: a length of 12 to 128, a confirmation that differs, a new
        // password equal to the current one, and a wrong current password refused by the server.
        // The dialog stays open, so the same boxes are reused.
        foreach (var (current, next, confirmation, message) in new[]
        {
            ("x", "court", "court", "de 12 à 128 caractères"),
            ("x", "Nouveau-Secret-2040", "Nouveau-Secret-2041", "ne correspondent pas"),
            ("Nouveau-Secret-2040", "Nouveau-Secret-2040", "Nouveau-Secret-2040", "différent de l’actuel"),
            ("Mauvais-Secret-0000", "Nouveau-Secret-2040", "Nouveau-Secret-2040", "Le mot de passe actuel est incorrect"),
        })
        {
            ui.Run(() => { boxes[0].Text = current; boxes[1].Text = next; boxes[2].Text = confirmation; });
            ui.Click(save);
            ui.FindText<Label>(message);
        }
        ui.Click(ui.Find<Button>(b => b.Text == "Annuler" && b.FindForm()?.Text == "Changer le mot de passe", "cancel"));
        ui.WaitUntil(() => !ui.Shows("Nouveau mot de passe"), "the dialog to close");
        // Cancelling leaves the password unchanged, so the usual sign-in still works on the shared
        // fixture.
        Assert.NotNull(await api.SignInAsync(StandInApiFixture.SuperAdminEmail, StandInApiFixture.SuperAdminPassword));
    }

    [Fact]
    public async Task Password_change_in_the_settings_gives_a_new_session()
    {
        // Uses its own fixture because the password really changes.
        using var own = new StandInApiFixture();
        var client = await own.SignInAsync(StandInApiFixture.SuperAdminEmail, StandInApiFixture.SuperAdminPassword);
        var oldToken = client.AccessToken;
        using var ui = new FormsHarness();
        ui.OpenDashboard(client);
        ui.Navigate("Paramètres");
        ui.Click(ui.FindText<Button>("Changer mon mot de passe"));
        var boxes = ui.Run(() => ui.All<TextBox>().Where(t => t.FindForm()?.Text == "Changer le mot de passe").ToList());
        ui.Run(() => { boxes[0].Text = StandInApiFixture.SuperAdminPassword; boxes[1].Text = "Nouveau-Secret-2040"; boxes[2].Text = "Nouveau-Secret-2040"; });
        ui.Click(ui.Find<Button>(b => b.Text == "Enregistrer" && b.FindForm()?.Text == "Changer le mot de passe", "save"));
        ui.WaitUntil(() => !ui.Shows("Nouveau mot de passe"), "the dialog to close");
        // After the change the client holds a different access token, the device count is shown,
        // and the new password signs in.
        Assert.NotEqual(oldToken, client.AccessToken);
        ui.FindText<Label>("appareil(s) actif(s)");
        Assert.NotNull(await own.SignInAsync(StandInApiFixture.SuperAdminEmail, "Nouveau-Secret-2040"));
    }

    [Fact]
    public async Task Forced_password_change_at_sign_in_opens_the_dashboard_only_after_the_change()
    {
        using var own = new StandInApiFixture();
        var admin = await own.SignInAsync(StandInApiFixture.SuperAdminEmail, StandInApiFixture.SuperAdminPassword);
        var license = await admin.GetAsync<LicenseStatusDto>("api/admin/license");
        // The licence expiry is set a year ahead, with plan and limits unchanged, before the new
        // user signs in.
        await admin.PutJsonAsync<UpdateLicenseRequest, LicenseStatusDto>("api/admin/license", new UpdateLicenseRequest(
            license!.License.Plan, license.License.MaxUsers, license.License.MaxDevices, DateTimeOffset.UtcNow.AddYears(1)));
        using var ui = new FormsHarness();
        var logger = new DesktopLogger(Path.Combine(Path.GetTempPath(), "fenvetra-tests"));

        // This account starts with a temporary password.
        var declined = await own.SignInAsync("nouveau@fenvetra.test", "Provisoire-Mars-58");
        // Posted: the forced dialog is modal and opens as the dashboard is shown.
        ui.Post(() => new DashboardForm(declined, logger).Show());
        ui.FindText<Label>("Changement obligatoire du mot de passe temporaire");
        // Cancelling the forced change closes the dashboard itself.
        ui.Click(ui.FindText<Button>("Annuler"));
        ui.WaitUntil(() => !Application.OpenForms.OfType<DashboardForm>().Any(), "the dashboard to close");

        // A second sign-in gives a new client for the path where the change is made.
        var client = await own.SignInAsync("nouveau@fenvetra.test", "Provisoire-Mars-58");
        ui.Post(() => new DashboardForm(client, logger).Show());
        ui.FindText<Label>("Changement obligatoire du mot de passe temporaire");
        var boxes = ui.Run(() => ui.All<TextBox>().Where(t => t.FindForm()?.Text == "Sécuriser le compte").ToList());
        ui.Run(() => { boxes[0].Text = "Provisoire-Mars-58"; boxes[1].Text = "Nouveau-Depart-2040"; boxes[2].Text = "Nouveau-Depart-2040"; });
        ui.Click(ui.Find<Button>(b => b.Text == "Enregistrer" && b.FindForm()?.Text == "Sécuriser le compte", "save"));
        ui.WaitUntil(() => !ui.Shows("Changement obligatoire"), "the dialog to close");
        // Once saved, the signed-in user no longer has to change the password.
        Assert.False(client.User!.MustChangePassword);
        // The dashboard opens; its first page sends this User with unpaid billing to Facturation.
        ui.WaitUntil(() => Application.OpenForms.OfType<DashboardForm>().Any(f => f.Visible), "the dashboard");
        ui.FindText<Label>("Facturation");
    }

    [Fact]
    public async Task Theme_is_saved_applied_now_and_at_the_next_start()
    {
        var home = Path.Combine(Path.GetTempPath(), "fenvetra-theme-" + Guid.NewGuid().ToString("N"));
        var saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // XDG_DATA_HOME is pointed at an empty home so preferences go to home/FenveTra. The old
        // value is restored in finally.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try
        {
            var client = await api.SignInAsync(StandInApiFixture.SuperAdminEmail, StandInApiFixture.SuperAdminPassword);
            using var ui = new FormsHarness();
            var form = ui.OpenDashboard(client);
            // The form's first control's background stands for the window's theme colour.
            var light = ui.Run(() => form.Controls[0].BackColor);
            var title = ui.Find<Label>(l => l.Text.Contains("SMART AI"), "sidebar title");
            // The sidebar title's colour is recorded so the test can check it comes back after the
            // return to Clair.
            var titleInk = ui.Run(() => title.ForeColor);
            ui.Navigate("Paramètres");
            ui.Click(ui.Find<Button>(b => Equals(b.Tag, "Sombre"), "theme Sombre"));
            ui.WaitUntil(() => form.Controls[0].BackColor != light, "the dark theme on the window");
            Assert.Equal("Sombre", DesktopPreferences.Load(Path.Combine(home, "FenveTra")).Theme);
            var dark = ui.Run(() => form.Controls[0].BackColor);

            // A second dashboard reads the saved preference and opens dark straight away. It is
            // disposed before the theme is switched back.
            var next = ui.Run(() => { var again = new DashboardForm(client, new DesktopLogger(home)); again.Show(); return again; });
            Assert.Equal(dark, ui.Run(() => next.Controls[0].BackColor));
            ui.Run(() => next.Dispose());
            ui.Click(ui.Find<Button>(b => Equals(b.Tag, "Clair"), "theme Clair"));
            ui.WaitUntil(() => form.Controls[0].BackColor == light, "the light theme back");
            Assert.Equal(titleInk, ui.Run(() => title.ForeColor));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved); }
    }

    [Fact]
    public void Preferences_keep_device_and_theme_across_loads_and_fall_back_on_unknown_or_corrupt_files()
    {
        var directory = Path.Combine(Path.GetTempPath(), "fenvetra-prefs-" + Guid.NewGuid().ToString("N"));
        // Loading from a missing directory gives defaults with a device id. A save followed by a
        // fresh load keeps the id, the theme and the speech rate.
        var first = DesktopPreferences.Load(directory);
        first.Theme = "Sombre";
        first.SpeechRate = 1.5;
        first.Save();
        var again = DesktopPreferences.Load(directory);
        Assert.Equal((first.DeviceId, "Sombre", 1.5), (again.DeviceId, again.Theme, again.SpeechRate));

        // An unknown theme name falls back to Clair and keeps the device id. Unparseable content
        // also gives Clair, with a new non-empty device id.
        File.WriteAllText(Path.Combine(directory, "preferences.json"), "{\"Theme\":\"Fuchsia\",\"DeviceId\":\"" + first.DeviceId + "\"}");
        Assert.Equal((first.DeviceId, "Clair"), (DesktopPreferences.Load(directory).DeviceId, DesktopPreferences.Load(directory).Theme));
        File.WriteAllText(Path.Combine(directory, "preferences.json"), "{ pas du json");
        var corrupt = DesktopPreferences.Load(directory);
        Assert.Equal("Clair", corrupt.Theme);
        Assert.NotEqual(Guid.Empty, corrupt.DeviceId);
    }

    [Fact]
    public async Task Voice_card_lists_the_voices_saves_the_speed_and_reads_the_test_sentence()
    {
        var home = Path.Combine(Path.GetTempPath(), "fenvetra-voice-" + Guid.NewGuid().ToString("N"));
        var saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try
        {
            var client = await api.SignInAsync(StandInApiFixture.SuperAdminEmail, StandInApiFixture.SuperAdminPassword);
            using var ui = new FormsHarness();
            ui.OpenDashboard(client);
            ui.Navigate("Paramètres");
            // The voice list is recognised by its first entry, the default voice, and the test
            // needs at least one other voice to choose.
            var voices = ui.Find<ComboBox>(c => c.Items.Count > 0 && c.Items[0].ToString() == "Voix Windows par défaut", "voice list");
            Assert.True(ui.Run(() => voices.Items.Count) >= 2);
            ui.Run(() => voices.SelectedIndex = 1);
            var rate = ui.Find<TrackBar>(_ => true, "speed");
            // A slider value of 30 shows 1.50×, with either decimal separator. It is saved as a
            // rate of 1.5, together with a non-empty voice name.
            ui.Run(() => rate.Value = 30);
            ui.WaitUntil(() => ui.Shows("1.50×") || ui.Shows("1,50×"), "the speed shown");
            var preferences = DesktopPreferences.Load(Path.Combine(home, "FenveTra"));
            Assert.Equal(1.5, preferences.SpeechRate);
            Assert.False(string.IsNullOrEmpty(preferences.SpeechVoiceName));

            // While the test sentence is being read the button offers to stop, then it returns to
            // its first caption.
            ui.Click(ui.FindText<Button>("▶ Tester la voix"));
            ui.FindText<Button>("■ Arrêter");
            ui.FindText<Button>("▶ Tester la voix", 20);
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved); }
    }
}
