// Chat IA, Mes Agents and Équipes d'agents as a user runs them: the dashboard opened on a signed-in
// client, the pages reached from the sidebar, the replies read on screen and through the API.
using System.Reflection;
using FenveTra.Contracts;

namespace FenveTra.Desktop.Tests;

/// <summary>
/// The collection attribute puts these tests on one shared StandInApiFixture, and xUnit runs tests
/// of the same collection one after another. Conversations, agents and groups made by one test are
/// therefore still on the server for the next. Tests that would disturb that shared state start a
/// StandInApiFixture of their own.
/// </summary>
[Collection(StandInApiCollection.Name)]
public sealed class ChatPageTests(StandInApiFixture api)
{
    /// <summary>
    /// Sign-in pairs for the two accounts these tests use. Both go through SignInPaidAsync, so the
    /// dashboard opens on a paid account.
    /// </summary>
    private const string User = "utilisateur@fenvetra.test", UserPassword = "Lune-Rousse-Atelier-73";
    private const string Admin = "admin@fenvetra.test", AdminPassword = "Boreal-Gestion-4821";

    /// <summary>
    /// Builds a harness, opens the dashboard on the given client and goes to Chat IA. It returns
    /// only once the send button is enabled. The caller owns the harness and disposes it, which is
    /// why every test writes `using var _ = ui`.
    /// </summary>
    private static (FormsHarness Ui, TextBox Input) OpenChat(ApiClient client)
    {
        var ui = new FormsHarness();
        ui.OpenDashboard(client);
        ui.Navigate("Chat IA");
        // The chat box has no usable name here, so it is recognised by its shape: multiline with a
        // 20 000 character cap.
        var input = ui.Find<TextBox>(t => t.Multiline && t.MaxLength == 20_000, "chat input");
        // Returning earlier would let a test type or send while the conversation history is still
        // loading.
        ui.WaitUntil(() => ui.FindText<Button>("Envoyer").Enabled, "history loaded");
        return (ui, input);
    }

    /// <summary>
    /// Finds a combo box by its accessible name. The same string is also passed to Find as its
    /// description.
    /// </summary>
    private static ComboBox Picker(FormsHarness ui, string accessibleName) => ui.Find<ComboBox>(c => c.AccessibleName == accessibleName, accessibleName);

    /// <summary>
    /// Selects the first item whose text contains the label. If no item matches, FindIndex gives
    /// -1, and a SelectedIndex of -1 leaves the combo box with no selection.
    /// </summary>
    private static void Choose(FormsHarness ui, ComboBox picker, string label) =>
        ui.Run(() => picker.SelectedIndex = picker.Items.Cast<object>().ToList().FindIndex(i => i.ToString()!.Contains(label)));

    /// <summary>
    /// Calls the protected Control.OnKeyDown through reflection on the UI thread. The TextBox's
    /// KeyDown handling then runs as for a real key press, with no keyboard input involved.
    /// </summary>
    private static void Key(FormsHarness ui, TextBox input, Keys key) => ui.Run(() =>
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(input, [new KeyEventArgs(key)]));

    /// <summary>
    /// A reply counts as finished only when Arrêter is disabled and Envoyer is enabled again.
    /// Either one alone can hold for a moment while a reply is starting or ending.
    /// </summary>
    private static void WaitIdle(FormsHarness ui) => ui.WaitUntil(() => !ui.FindText<Button>("Arrêter").Enabled && ui.FindText<Button>("Envoyer").Enabled, "reply finished");

    /// <summary>
    /// Reads a private instance field of the open DashboardForm by reflection and casts it to T.
    /// Single throws if no dashboard or more than one dashboard is open, and a misspelt name fails
    /// on the null from GetField.
    /// </summary>
    private static T Field<T>(FormsHarness ui, string name) => ui.Run(() => (T)typeof(DashboardForm)
        .GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Application.OpenForms.OfType<DashboardForm>().Single())!);

    /// <summary>The active conversation's turns as the stand-in stored them.</summary>
    private static async Task<string> HistoryAsync(ApiClient client, FormsHarness ui) =>
        (await client.GetAsync<System.Text.Json.JsonElement>($"api/chat/{Field<string>(ui, "_conversationId")}/messages")).GetRawText();

    /// <summary>
    /// Checks four things in turn: an empty send adds nothing, a reply shows its metadata, Enter
    /// sends, and the server audit records the chosen model.
    /// </summary>
    [Fact]
    public async Task Send_streams_the_reply_then_sources_tokens_and_tools_with_the_chosen_model()
    {
        var client = await api.SignInPaidAsync(User, UserPassword);
        var (ui, input) = OpenChat(client);
        using var _ = ui;
        // Counts the bubbles before pressing Envoyer with an empty input.
        var bubbles = ui.Run(() => ui.All<Panel>().Count(p => p.Name.EndsWith("MessageBubble")));
        ui.Click(ui.FindText<Button>("Envoyer"));
        // The 300 ms pause gives a send time to add a bubble, so an unchanged count shows that
        // empty input is not sent.
        Thread.Sleep(300);
        Assert.Equal(bubbles, ui.Run(() => ui.All<Panel>().Count(p => p.Name.EndsWith("MessageBubble"))));

        // The model picked here is the name searched for in the audit log at the end of the test.
        Choose(ui, Picker(ui, "Modèle IA autorisé pour ce compte"), "fenvetra-rapide");
        ui.Run(() => { ui.FindText<CheckBox>("Répondre avec la base").Checked = true; input.Text = "Quel est le plafond des notes de frais pour un repas ?"; });
        ui.Click(ui.FindText<Button>("Envoyer"));
        // Waiting for Arrêter to become enabled confirms the reply is streaming. The label lookup
        // on the next line then waits until the usage line has been drawn.
        ui.WaitUntil(() => ui.FindText<Button>("Arrêter").Enabled, "reply running");
        ui.FindText<Label>("Consommation mesurée pour cette réponse");
        Assert.True(ui.Shows("Sources de la base : Procédure notes de frais.md"));
        Assert.True(ui.Shows("Outils utilisés : recherche_base_connaissances"));
        // The assistant's name is shown followed by a line break, and the waiting text has been
        // replaced.
        Assert.True(ui.Shows("FENVETRA" + Environment.NewLine));
        Assert.False(ui.Shows("FENVETRA prépare votre réponse"));
        // A ChatMessageText label left blank would mean a bubble was created but never received
        // text.
        Assert.DoesNotContain(ui.All<Label>(), l => l.Name == "ChatMessageText" && l.Text.Trim().Length == 0);

        // Enter sends as the button does.
        ui.Run(() => input.Text = "Et pour un hôtel ?");
        // Return goes through the same KeyDown path as a real key. The user's line appears at
        // once, and after the reply the stored history on the server holds it too.
        Key(ui, input, Keys.Return);
        ui.FindText<Label>("Et pour un hôtel ?");
        WaitIdle(ui);
        Assert.Contains("Et pour un hôtel ?", await HistoryAsync(client, ui));
        // The audit is read with the super-admin account and filtered by the model name. An event
        // mentioning that model shows the picker's choice reached the server, not just the screen.
        var audit = await (await api.SignInAsync(StandInApiFixture.SuperAdminEmail, StandInApiFixture.SuperAdminPassword))
            .GetAsync<AuditPageDto>("api/audit/page?q=fenvetra-rapide");
        Assert.Contains(audit!.Events, e => e.Detail!.Contains("modèle fenvetra-rapide"));
    }

    [Fact]
    public async Task Group_target_and_mentions_answer_per_agent()
    {
        var client = await api.SignInPaidAsync(User, UserPassword);
        var (ui, input) = OpenChat(client);
        using var _ = ui;
        // With a group as target, each agent answers in its own AssistantMessageBubble, whose
        // AccessibleName is that agent's name.
        Choose(ui, Picker(ui, "Agent ou groupe pour la réponse"), "Cellule rédaction");
        ui.Run(() => input.Text = "Prépare une note sur le salon.");
        ui.Click(ui.FindText<Button>("Envoyer"));
        ui.Find<Panel>(p => p.AccessibleName == "Rédacteur" && p.Name == "AssistantMessageBubble", "Rédacteur bubble");
        ui.Find<Panel>(p => p.AccessibleName == "Analyste" && p.Name == "AssistantMessageBubble", "Analyste bubble");
        WaitIdle(ui);
        // The stored history prefixes each agent's reply with its name and a dash, so both members
        // must appear in it.
        var history = await HistoryAsync(client, ui);
        Assert.Contains("Rédacteur —", history);
        Assert.Contains("Analyste —", history);

        // A mention: the list opens on "@", arrows move, Enter inserts the name instead of sending.
        Choose(ui, Picker(ui, "Agent ou groupe pour la réponse"), "Assistant");
        // The input is given real focus before typing, and the test waits until Focused is true so
        // later key presses act on a focused box.
        ui.Run(() => { input.FindForm()!.Activate(); input.Focus(); });
        ui.WaitUntil(() => input.Focused, "focused input");
        // Setting Text and then AppendText leaves the caret just after the "@". An "@" preceded by
        // a space and followed by the caret is what opens a mention query.
        ui.Run(() => { input.Text = "Relis ceci "; input.AppendText("@"); });
        // The suggestion list is recognised by having two entries. Entries have a prefix before
        // the name, so only the last space-separated word is compared.
        var list = ui.Find<ListBox>(l => l.Items.Count == 2, "mention suggestions");
        Assert.Equal("Analyste", ui.Run(() => list.Items[0].ToString()!.Trim().Split(' ').Last()));
        // Down moves from Analyste to Rédacteur. Return then inserts "@Rédacteur " with a trailing
        // space, and closes the list instead of sending.
        Key(ui, input, Keys.Down);
        Key(ui, input, Keys.Return);
        ui.WaitUntil(() => input.Text == "Relis ceci @Rédacteur ", "mention inserted");
        Assert.False(ui.Run(() => list.Visible));
        // With the list closed, Return sends. The reply comes from Rédacteur even though the
        // picker targets Assistant, because the mention decides who answers.
        Key(ui, input, Keys.Return);
        ui.Find<Panel>(p => p.AccessibleName == "Rédacteur" && p.Controls.OfType<Label>().Any(l => l.Text.Contains("Relis")), "mentioned agent's reply");
        WaitIdle(ui);
    }

    [Fact]
    public async Task Stop_interrupts_on_the_server_and_a_time_out_says_so()
    {
        // A stand-in of its own: the local time-out leaves the long reply running on the server,
        // which would refuse the next message of another test in the same conversation (409).
        using var own = new StandInApiFixture();
        var client = await own.SignInPaidAsync(User, UserPassword);
        var (ui, input) = OpenChat(client);
        using var _ = ui;
        // A group target gives a reply long enough to stop between agents. The first Rédacteur
        // bubble shows streaming has begun.
        Choose(ui, Picker(ui, "Agent ou groupe pour la réponse"), "Cellule rédaction");
        ui.Run(() => input.Text = "Rédige un long compte rendu de la réunion budgétaire de mars.");
        ui.Click(ui.FindText<Button>("Envoyer"));
        ui.Find<Panel>(p => p.AccessibleName == "Rédacteur", "first chunk");
        ui.Click(ui.FindText<Button>("Arrêter"));
        ui.FindText<Label>("La réponse a été interrompue. Tu peux envoyer un nouveau message.");
        WaitIdle(ui);
        Assert.Contains("(réponse interrompue)", await HistoryAsync(client, ui));
        // No Analyste header on screen means the second agent never started after the stop.
        Assert.False(ui.Shows("Analyste" + Environment.NewLine));

        // The reply's ceiling, reached without a stop, gives the time-out text.
        ui.Run(() => input.Text = "Rédige un autre compte rendu détaillé.");
        ui.Click(ui.FindText<Button>("Envoyer"));
        ui.WaitUntil(() => ui.FindText<Button>("Arrêter").Enabled, "reply running");
        // Cancelling the form's own cancellation source, without pressing Arrêter, makes the form
        // report the time-out text rather than the stop text. This stands for the reply ceiling
        // being reached.
        Field<CancellationTokenSource>(ui, "_chatCancellation").Cancel();
        ui.FindText<Label>("Le délai maximal de réponse est dépassé.");
        WaitIdle(ui);
    }

    /// <summary>
    /// Exercises attachments, starting a new chat and switching back, dictation, and the narrow
    /// layout.
    /// </summary>
    [Fact]
    public async Task Attachments_new_chat_switching_dictation_and_narrow_layout()
    {
        var client = await api.SignInPaidAsync(User, UserPassword);
        var (ui, input) = OpenChat(client);
        using var _ = ui;
        // At 1500 pixels wide the conversation sidebar is shown, since the sidebar breakpoint is
        // 1120.
        ui.Run(() => input.FindForm()!.Size = new Size(1500, 950));
        ui.Click(ui.FindText<Button>("Joindre un document"));
        // The dialog's only CheckedListBox is the chooser. If no file starts with the expected
        // name, FindIndex gives -1 and SetItemChecked throws.
        var files = ui.Find<CheckedListBox>(_ => true, "attachment chooser");
        ui.Run(() => files.SetItemChecked(files.Items.Cast<object>().ToList().FindIndex(i => i.ToString()!.StartsWith("charte-teletravail")), true));
        ui.Click(ui.FindText<Button>("Joindre la sélection"));
        // After joining, the attach button's caption shows how many documents are attached.
        ui.FindText<Button>("📎 1 document(s) joint(s)");
        ui.Run(() => input.Text = "Résume la pièce jointe.");
        ui.Click(ui.FindText<Button>("Envoyer"));
        ui.FindText<Label>("Outils utilisés : lecture_pieces_jointes");
        WaitIdle(ui);
        // The first message's text is kept so it can be found again after switching back to this
        // conversation.
        var first = ui.Run(() => ui.FindText<Label>("Résume la pièce jointe.").Text);

        // From a transcript scrolled to its end, the next conversation is drawn from the top.
        var transcript = Field<Panel>(ui, "_messages");
        // Lowering the window makes the transcript overflow, and a position far past the end
        // settles at the bottom of the scroll range.
        ui.Run(() => { input.FindForm()!.Height = 600; transcript.AutoScrollPosition = new Point(0, 10_000); });
        ui.WaitUntil(() => transcript.VerticalScroll.Value > 0, "transcript scrolled");
        ui.Click(ui.FindText<Button>("Nouveau chat"));
        // A new chat removes the old messages and shows the empty-conversation notice.
        ui.WaitUntil(() => !ui.Shows("Résume la pièce jointe.") && ui.Shows("Les réponses sont générées par FenveTra"), "empty conversation");
        // The notice sits at the transcript's top padding, which shows the new conversation is
        // drawn from the top and does not inherit the old scroll offset.
        Assert.Equal(transcript.Padding.Top, ui.Run(() => ui.FindText<Label>("Les réponses sont générées par FenveTra").Parent!.Top));
        // An empty conversation offers the attach action with a "＋" prefix.
        ui.FindText<Button>("＋ Joindre un document");
        // The conversation list is recognised by its 58-pixel rows, and its items are
        // ConversationHistoryEntry objects. Choosing any entry other than the current one reloads
        // the earlier conversation with its first message.
        var list = ui.Find<ListBox>(l => l.ItemHeight == 58, "conversation list");
        var current = Field<string>(ui, "_conversationId");
        ui.Run(() => list.SelectedIndex = list.Items.Cast<ConversationHistoryEntry>().ToList().FindIndex(e => e.Id != current));
        ui.FindText<Label>(first);

        // Dictation reads the phrases of the speech stand-in's input file, then stops.
        var speech = Path.Combine(Path.GetTempPath(), $"dictee-{Guid.NewGuid():N}.txt");
        // Each line of the file is one phrase for the speech input to read. The phrases land in
        // the box joined by a space.
        File.WriteAllLines(speech, ["bonjour l’équipe", "merci pour le compte rendu"]);
        Environment.SetEnvironmentVariable("FENVETRA_SPEECH_INPUT", speech);
        // FENVETRA_SPEECH_INPUT is set for the whole process, so it is cleared in finally whatever
        // the outcome.
        try
        {
            // The box is cleared so the dictated text can be compared on its own.
            ui.Run(() => input.Text = "");
            ui.Click(ui.FindText<Button>("Dicter"));
            ui.WaitUntil(() => input.Text == "bonjour l’équipe merci pour le compte rendu", "dictated text");
            // The dictation button changes its caption while listening, so it is found by either
            // word.
            ui.Click(ui.Find<Button>(b => b.Text.Contains("Dicter") || b.Text.Contains("dictée"), "dictation button"));
            // Dictation has stopped once the caption is back to its idle text and Envoyer is
            // enabled again.
            ui.WaitUntil(() => ui.Shows("🎙 Dicter") && ui.FindText<Button>("Envoyer").Enabled, "dictation stopped");
        }
        finally { Environment.SetEnvironmentVariable("FENVETRA_SPEECH_INPUT", null); }

        // Under the width DesktopLayoutMetrics gives, the sidebar hides and the picker shows.
        var split = ui.Find<SplitContainer>(s => s.Name == "ChatLightSurface", "chat layout");
        // At 900 pixels, below the 1120 breakpoint, the sidebar panel collapses and a compact
        // picker bound on "Id" becomes visible in its place.
        ui.Run(() => split.FindForm()!.Width = 900);
        ui.WaitUntil(() => split.Panel1Collapsed && ui.All<ComboBox>().Any(c => c.ValueMember == "Id" && c.Visible), "compact picker");
    }

    /// <summary>
    /// Uses its own fixture because it creates and deletes an agent.
    /// </summary>
    [Fact]
    public async Task My_agents_search_details_chat_create_and_delete()
    {
        using var own = new StandInApiFixture();
        var client = await own.SignInPaidAsync(User, UserPassword);
        using var ui = new FormsHarness();
        ui.OpenDashboard(client);
        ui.Navigate("Mes Agents");
        ui.FindText<Label>("Rédacteur");
        var search = ui.Find<TextBox>(t => t.AccessibleName == "Rechercher un agent", "search box");
        // The Rédacteur card is kept now so the test can check, after filtering, that the search
        // disposed of it.
        var writerCard = ui.Find<Control>(c => c.AccessibleName == "Rédacteur", "Rédacteur card");
        // This query keeps Analyste's card and drops Rédacteur's.
        ui.Run(() => search.Text = "chiffres");
        ui.WaitUntil(() => !ui.Shows("✍  Rédacteur") && ui.Shows("📊  Analyste"), "filtered cards");
        Assert.True(ui.Run(() => writerCard.IsDisposed)); // a card the search removes is released
        // After filtering, only one Détails button is left, so FindText picks Analyste's. Its
        // dialog is closed with OK.
        ui.Click(ui.FindText<Button>("Détails"));
        ui.Answer("Détails de l’agent", "OK");

        ui.Click(ui.FindText<Button>("Créer mon agent"));
        // The creation dialog has four text boxes. The test fills the first three and leaves the
        // fourth as it is.
        ui.WaitUntil(() => ui.All<TextBox>().Count(t => t.FindForm()?.Text == "Créer mon agent") == 4, "agent dialog");
        var boxes = ui.Run(() => ui.All<TextBox>().Where(t => t.FindForm()?.Text == "Créer mon agent").ToList());
        ui.Run(() => { boxes[0].Text = "Veilleur"; boxes[1].Text = "Suit les salons"; boxes[2].Text = "Liste les salons du mois."; });
        // The page button and the dialog's save button share the same caption, so the dialog's
        // title tells them apart.
        ui.Click(ui.Find<Button>(b => b.Text == "Créer mon agent" && b.FindForm()!.Text == "Créer mon agent", "dialog save"));
        ui.Answer("Agent créé", "OK");
        ui.FindText<Label>("Veilleur");
        // The server lists the new agent flagged as custom.
        Assert.Contains((await client.GetAsync<List<AgentDto>>("api/agents"))!, a => a.Name == "Veilleur" && a.IsCustom);

        // Each card button's grandparent carries the agent's name as its accessible name.
        ui.Click(ui.Find<Button>(b => b.Text == "Supprimer" && b.Parent!.Parent!.AccessibleName == "Veilleur", "delete Veilleur"));
        ui.Answer("Confirmer", "Yes", "Oui");
        ui.WaitUntil(() => !ui.Shows("Veilleur"), "card removed");

        // Discuter on a card switches to the chat with that agent chosen as the reply target.
        ui.Click(ui.Find<Button>(b => b.Text == "Discuter" && b.Parent!.Parent!.AccessibleName == "Analyste", "chat with Analyste"));
        ui.WaitUntil(() => ui.All<ComboBox>().Any(c => c.AccessibleName == "Agent ou groupe pour la réponse" && c.Text.Contains("Analyste")), "Analyste targeted");
    }

    /// <summary>
    /// Uses its own fixture because it deletes a group.
    /// </summary>
    [Fact]
    public async Task Admin_is_refused_deleting_a_grouped_agent_opens_users_and_deletes_a_group()
    {
        using var own = new StandInApiFixture();
        var client = await own.SignInPaidAsync(Admin, AdminPassword);
        using var ui = new FormsHarness();
        ui.OpenDashboard(client);
        ui.Navigate("Mes Agents");
        // Waits for at least one Supprimer button, then requires every one to end inside its
        // parent's client width.
        ui.WaitUntil(() => ui.All<Button>().Where(b => b.Text == "Supprimer").ToList() is { Count: > 0 } buttons && buttons.All(b => b.Right <= b.Parent!.ClientSize.Width), "every delete button inside its card");
        // Deleting Rédacteur is confirmed, but the server is then shown to still list it, after an
        // "Agents" message closed with OK.
        ui.Click(ui.Find<Button>(b => b.Text == "Supprimer" && b.Parent!.Parent!.AccessibleName == "Rédacteur", "delete Rédacteur"));
        ui.Answer("Confirmer", "Yes", "Oui");
        ui.Answer("Agents", "OK");
        Assert.Contains((await client.GetAsync<List<AgentDto>>("api/agents"))!, a => a.Id == "redacteur");
        // The assign button moves the dashboard to the Utilisateurs page, read from the form's
        // private page key.
        ui.Click(ui.FindText<Button>("Attribuer à un utilisateur"));
        ui.WaitUntil(() => Field<string>(ui, "_currentPageKey") == "Utilisateurs", "Utilisateurs page");

        ui.Navigate("Équipes d’agents");
        // One line per agent, with room for the icon that the font lacks (Mono draws it taller than measured).
        foreach (var member in new[] { "✍  Rédacteur", "📊  Analyste" })
            ui.Find<Label>(l => l.Text == member && l.Parent!.AccessibleName == "Cellule rédaction" && l.Height >= 26, member);
        // The group count taken before deleting is compared with the count after.
        var before = (await client.GetAsync<List<AgentGroupDto>>("api/groups"))!.Count;
        // The delete button is chosen by a sibling control whose text names the group.
        ui.Click(ui.Find<Button>(b => b.Text == "Supprimer l’équipe" && b.Parent!.Controls.OfType<Control>().Any(c => c.Text.Contains("Veille clients")), "delete Veille clients"));
        ui.Answer("Confirmer la suppression", "Yes", "Oui");
        ui.WaitUntil(() => !ui.Shows("Veille clients"), "group removed");
        Assert.Equal(before - 1, (await client.GetAsync<List<AgentGroupDto>>("api/groups"))!.Count);
    }
}
