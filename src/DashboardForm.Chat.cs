using System.Text;
using FenveTra.Contracts;

namespace FenveTra.Desktop;

/// <summary>An entry of the chat's "Agent" picker: one agent, a group's agents, or none for the assistant.</summary>
internal sealed record ChatTarget(string Label, string[] AgentIds)
{
    public override string ToString() => Label;
}

/// <summary>A model the account may use; a null id stands for "no model".</summary>
internal sealed record ModelOption(string? Id, string Label)
{
    public override string ToString() => Label;
}

/// <summary>An entry of the compact conversation picker.</summary>
internal sealed record ConversationOption(string Id, string Label)
{
    public override string ToString() => Label;
}

/// <summary>A row of the floating @mention list.</summary>
internal sealed record ChatMentionSuggestion(AgentDto Agent, string Label)
{
    public override string ToString() => Label;
}

/// <summary>A Windows voice of the settings combo; the empty name is the default voice.</summary>
internal sealed record SpeechVoiceOption(string Name, string Label)
{
    public override string ToString() => Label;
}

/// <summary>Puts a dictated phrase into the chat box at the caret, as a separate word.</summary>
internal static class DictationTextComposer
{
    /// <summary>
    /// Replaces the selection with the phrase, adding a space on either side only where the
    /// neighbouring text has none. The phrase is cut so the text never exceeds
    /// <paramref name="maxLength"/> (0 or less: no limit).
    /// </summary>
    public static (string Text, int CaretIndex) Insert(string? text, int selectionStart, int selectionLength, string? phrase, int maxLength)
    {
        var source = text ?? string.Empty;
        var start = Math.Clamp(selectionStart, 0, source.Length);
        var end = (int)Math.Min(source.Length, (long)start + Math.Max(0, selectionLength));
        var before = source[..start];
        var after = source[end..];
        var spoken = (phrase ?? string.Empty).Trim();
        if (spoken.Length == 0) return (source, start);
        var prefix = before.Length > 0 && !char.IsWhiteSpace(before[^1]) ? " " : string.Empty;
        var suffix = after.Length > 0 && !char.IsWhiteSpace(after[0]) ? " " : string.Empty;
        var insertion = prefix + spoken + suffix;
        if (maxLength > 0)
        {
            var room = maxLength - before.Length - after.Length;
            if (room <= 0) return (source, start);
            if (insertion.Length > room) insertion = insertion[..room];
        }
        return (before + insertion + after, before.Length + insertion.Length);
    }
}

public sealed partial class DashboardForm
{
    // Caret position in the chat box when the @Mention button was clicked.
    private int _mentionTriggerIndex;

    // --- Chat IA: transcript bubbles ----------------------------------------------------------

    /// <summary>
    /// A chat bubble as <see cref="ChatTranscriptPanel"/> lays it out: a rounded panel named after
    /// its kind, holding exactly one "ChatMessageText" label. A speaker, when given, heads the text.
    /// </summary>
    private Panel MessageBubble(string text, bool fromUser = false, bool notice = false, string? speaker = null)
    {
        var bubble = new RoundedChatBubblePanel
        {
            Name = fromUser ? "UserMessageBubble" : notice ? "NoticeMessageBubble" : "AssistantMessageBubble",
            BackColor = fromUser ? ChatUserBubble : notice ? ChatCanvas : ChatSurface,
            BorderColor = ChatBorder,
            Padding = new Padding(14, 10, 14, 10),
            Margin = Padding.Empty,
            AccessibleName = fromUser ? "Vous" : speaker
        };
        var label = new Label
        {
            Name = "ChatMessageText",
            AutoSize = false,
            UseMnemonic = false,
            BackColor = Color.Transparent,
            ForeColor = notice ? ChatMuted : ChatText,
            Font = new Font("Segoe UI", notice ? 9f : 10f, notice ? FontStyle.Italic : FontStyle.Regular)
        };
        bubble.Controls.Add(label);
        SetSpeechBubbleText(bubble, label, speaker, text);
        return bubble;
    }

    /// <summary>
    /// Adds an assistant bubble with a "listen" button to the transcript. The returned builder
    /// collects the streamed text; the name is the speaker shown.
    /// </summary>
    private (Panel Card, Label BodyLabel, StringBuilder Content, string Name) AppendSpeechBubble(Control transcript, string? speaker, string text)
    {
        var name = string.IsNullOrWhiteSpace(speaker) ? "FENVETRA" : speaker!;
        var card = MessageBubble(text, false, false, name);
        var label = card.Controls.OfType<Label>().Single();
        var listen = new Button { Text = "▶ Écouter", AccessibleName = "Lire la réponse à voix haute" };
        // The text is read when clicked, so the button reads the reply as it stands then.
        listen.Click += (_, _) => ToggleSpeech(listen, label.Tag as string ?? label.Text);
        card.Controls.Add(listen);
        transcript.Controls.Add(card);
        return (card, label, new StringBuilder(text), name);
    }

    /// <summary>Gives the listen button of a bubble the chat look.</summary>
    private static void StyleSpeechToolbar(Panel card)
    {
        foreach (var button in card.Controls.OfType<Button>())
        {
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = ChatSurface;
            button.ForeColor = ChatAccent;
            button.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            button.Cursor = Cursors.Hand;
            button.UseVisualStyleBackColor = false;
            button.FlatAppearance.BorderColor = ChatBorder;
            button.FlatAppearance.BorderSize = 1;
        }
    }

    /// <summary>Replaces a bubble's text and keeps its speaker.</summary>
    private static void SetSpeechBubbleText(Panel card, Label? label, string text)
        => SetSpeechBubbleText(card, label, null, text);

    /// <summary>
    /// Replaces a bubble's text, headed by the speaker (or the one it already had), then lays the
    /// transcript out again, since the bubble's height follows its text.
    /// </summary>
    private static void SetSpeechBubbleText(Panel card, Label? label, string? speaker, string text)
    {
        label ??= card.Controls.OfType<Label>().FirstOrDefault();
        if (label is null || label.IsDisposed) return;
        if (!string.IsNullOrWhiteSpace(speaker)) card.AccessibleName = speaker;
        var heading = card.Name == "AssistantMessageBubble" ? card.AccessibleName : null;
        // The bare text is kept apart from the heading, for the listen button.
        label.Tag = text;
        label.Text = string.IsNullOrWhiteSpace(heading) ? text : heading + Environment.NewLine + text;
        (card.Parent as ChatTranscriptPanel)?.RelayoutMessages();
    }

    /// <summary>A flat chat button: filled accent when primary, muted when subtle, outlined otherwise.</summary>
    private static Button MakeChatActionButton(string caption, bool primary = false, bool subtle = false)
    {
        var button = new Button
        {
            Text = caption,
            Height = 34,
            Width = 120,
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? ChatAccent : ChatSurface,
            ForeColor = primary ? Color.White : subtle ? ChatMuted : ChatAccent,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Margin = new Padding(6, 1, 0, 5),
            UseMnemonic = false,
            UseVisualStyleBackColor = false
        };
        button.FlatAppearance.BorderColor = primary ? ChatAccent : ChatBorder;
        button.FlatAppearance.BorderSize = 1;
        return button;
    }

    // --- Chat IA: conversations, attachments, menus -------------------------------------------

    /// <summary>
    /// Refills the compact picker with the recent conversations, the active one first (it is the
    /// one a picker bound later selects), and refreshes the sidebar list.
    /// </summary>
    private void RefreshConversationPicker()
    {
        var entries = _conversationHistory.GetRecent(_api.User?.Id ?? Guid.Empty);
        var active = entries.FirstOrDefault(entry => entry.Id.Equals(_conversationId, StringComparison.OrdinalIgnoreCase));
        if (_activeConversationLabel is { IsDisposed: false })
            _activeConversationLabel.Text = active is null ? "Nouvelle discussion" : $"Discussion · {active.UpdatedAt.ToLocalTime():g}";
        if (_conversationPicker is { IsDisposed: false } picker)
        {
            var options = entries.Where(entry => !ReferenceEquals(entry, active)).Select(entry => new ConversationOption(entry.Id, entry.Label)).ToList();
            options.Insert(0, active is null ? new ConversationOption(_conversationId, "Nouvelle discussion") : new ConversationOption(active.Id, active.Label));
            // Filling the picker changes its selection; the flag tells the handlers it is not a switch.
            _refreshingConversationList = true;
            try
            {
                picker.DataSource = options;
                picker.SelectedValue = active?.Id ?? _conversationId;
            }
            finally { _refreshingConversationList = false; }
        }
        // The list of a page already left is disposed and skipped; a new page fills its own.
        if (_conversationList is { IsDisposed: false }) RefreshConversationList();
    }

    /// <summary>Shows on the attach button how many documents go with the next message.</summary>
    private void UpdateChatAttachmentButton()
    {
        if (_chatAttachmentButton is not { IsDisposed: false } button) return;
        var count = _selectedChatAttachmentIds.Count;
        button.Text = count == 0 ? "＋ Joindre un document" : $"📎 {count} document(s) joint(s)";
        button.AccessibleDescription = count == 0
            ? "Aucun document n’est joint au prochain message."
            : "Joints au prochain message : " + string.Join(", ", _selectedChatAttachmentIds);
    }

    /// <summary>
    /// Lets the user tick, among the organisation's documents, those sent with the next message.
    /// The ticks replace the previous choice; cancelling keeps it.
    /// </summary>
    private void ChooseChatAttachments()
    {
        if (_availableChatFiles.Count == 0)
        {
            MessageBox.Show(this, "Aucun document n’est disponible pour le chat. Ajoute un fichier depuis la page Documents ou le menu « Importer un fichier ».", "Pièces jointes", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dialog = new FormShell("Joindre des documents", 560, 440);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(18, 14, 18, 8), BackColor = Color.White };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        layout.Controls.Add(new Label { Text = "Coche les documents à transmettre avec le prochain message. Ils restent joints jusqu’au changement de discussion.", Dock = DockStyle.Fill, ForeColor = LightMuted, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        var files = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9.5f) };
        foreach (var file in _availableChatFiles)
            files.Items.Add($"{file.Stored} · {file.Size / 1024d:N0} Ko · {file.UploadedAt.ToLocalTime():g}", _selectedChatAttachmentIds.Contains(file.Stored));
        layout.Controls.Add(files, 0, 1);
        var attach = MakeActionButton("Joindre la sélection", accent: true);
        attach.Width = 190;
        attach.DialogResult = DialogResult.OK;
        layout.Controls.Add(attach, 0, 2);
        dialog.Content.Controls.Add(layout);
        dialog.AcceptButton = attach;
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _selectedChatAttachmentIds.Clear();
        foreach (int index in files.CheckedIndices) _selectedChatAttachmentIds.Add(_availableChatFiles[index].Stored);
        UpdateChatAttachmentButton();
    }

    /// <summary>
    /// The menu of the agent button under the composer: the agent action of the role (create one's
    /// own profile, or pick the account on Utilisateurs), then the import of a local file that is
    /// joined to the next message.
    /// </summary>
    private void PopulateFileImportMenu(ContextMenuStrip menu)
    {
        menu.Items.Add(_api.User?.Role == UserRole.User ? "Créer mon agent…" : "Attribuer un agent à un utilisateur…", null, async (_, _) => await CreateAgentOrOpenUsersAsync());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Importer un fichier et le joindre…", null, async (_, _) => await ImportChatFileAsync());
        menu.Items.Add("Joindre un document existant…", null, (_, _) => ChooseChatAttachments());
    }

    /// <summary>
    /// Uploads a local file to the organisation's documents, reloads the chat's list and joins the
    /// new file to the next message.
    /// </summary>
    private async Task ImportChatFileAsync()
    {
        using var picker = new OpenFileDialog { Title = "Importer un fichier pour le chat", CheckFileExists = true, Multiselect = false };
        if (picker.ShowDialog(this) != DialogResult.OK) return;
        var known = _availableChatFiles.Select(file => file.Stored).ToHashSet(StringComparer.OrdinalIgnoreCase);
        try
        {
            await _api.UploadFileAsync(picker.FileName);
            _availableChatFiles = await _api.GetAsync<List<UploadedFileDto>>("api/files") ?? [];
            foreach (var file in _availableChatFiles.Where(file => !known.Contains(file.Stored))) _selectedChatAttachmentIds.Add(file.Stored);
            UpdateChatAttachmentButton();
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Import d’un fichier pour le chat impossible");
            MessageBox.Show(this, "Le fichier n’a pas pu être importé. Vérifie son format et sa taille, puis réessaie.", "Pièces jointes", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // The chat's dictation button runs the Windows dictation of ToggleDictation.
    private void StartSpeechRecognizer() => ToggleDictation();

    private void StopSpeechRecognizer() => StopDictation(clearText: false);

    /// <summary>Opens Chat IA with this agent as the target of the next message.</summary>
    private async Task UseAgentInChatAsync(string agentId)
    {
        await NavigateAsync("Chat IA");
        // A later navigation, or a chat page that failed to load, leaves nothing to preselect.
        if (_currentPageKey != "Chat IA" || _chatTargetPicker is not { IsDisposed: false } picker) return;
        var target = picker.Items.OfType<ChatTarget>().FirstOrDefault(item => item.AgentIds is [var id] && id == agentId);
        if (target is null)
        {
            ShowToast("Agent indisponible", "Ce profil n’est plus accessible ; l’assistant FENVETRA répondra.", isError: true);
            return;
        }
        picker.SelectedItem = target;
        if (_messageInput is { IsDisposed: false } input) input.Focus();
    }

    // --- Mes Agents ---------------------------------------------------------------------------

    private async Task LoadAgentsPageAsync()
    {
        var loadContext = _navigationContext.Value;
        var agents = await _api.GetAsync<List<AgentDto>>("api/agents", _navigationCancellation?.Token ?? CancellationToken.None) ?? [];
        if (!_navigationLoads.IsCurrent(loadContext)) return;
        _knownAgents = agents;

        var page = CreatePageStack();
        var header = WhiteCard("Profils d’agents", $"{agents.Count} profil(s) accessible(s). Cherche par nom, description ou état ; ouvre un profil pour discuter avec lui.");
        var tools = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, BackColor = Color.Transparent, Padding = new Padding(0, 6, 0, 0), Margin = Padding.Empty };
        var search = new TextBox { Width = 340, PlaceholderText = "Rechercher un agent…", BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10f), Margin = new Padding(0, 14, 12, 0), AccessibleName = "Rechercher un agent" };
        var create = MakeActionButton(_api.User?.Role == UserRole.User ? "＋ Créer mon agent" : "＋ Attribuer à un utilisateur", async (_, _) => await CreateAgentOrOpenUsersAsync(), accent: true);
        create.Width = 220;
        tools.Controls.Add(search);
        tools.Controls.Add(create);
        header.Controls.Add(tools);
        page.Controls.Add(header);

        var profiles = WhiteCard("Profils", "");
        // A column is never narrower than a card's three buttons, its padding and border need.
        var grid = new ResponsiveCardGrid(324, 3) { Dock = DockStyle.Top, Margin = new Padding(0, 8, 0, 0), BackColor = Color.Transparent };
        RenderAgentCards(grid, search);
        search.TextChanged += (_, _) => RenderAgentCards(grid, search);
        profiles.Controls.Add(grid);
        page.Controls.Add(profiles);
        CommitPage(page);
    }

    /// <summary>A profile card: name, state and model, description, then chat, details and (own profiles) delete.</summary>
    private Control AgentProfileCard(AgentDto agent)
    {
        var stateText = agent.ActiveTasks > 0
            ? $"En activité · {agent.ActiveTasks} tâche(s)"
            : string.IsNullOrWhiteSpace(agent.Status) ? "Disponible" : agent.Status!;
        var card = new Panel { Height = 176, BackColor = Color.White, Padding = new Padding(12), Margin = new Padding(0, 0, 14, 14), BorderStyle = BorderStyle.FixedSingle, AccessibleName = agent.Name };
        var name = new Label { Text = $"{agent.Icon}  {agent.Name}", Dock = DockStyle.Top, Height = 26, Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = LightInk, AutoEllipsis = true, UseMnemonic = false };
        var meta = new Label { Text = $"{stateText} · {(string.IsNullOrWhiteSpace(agent.Model) ? "modèle par défaut" : agent.Model)} · {agent.SkillCount} compétence(s)", Dock = DockStyle.Top, Height = 22, Font = new Font("Segoe UI", 8.5f), ForeColor = LightMuted, AutoEllipsis = true, UseMnemonic = false };
        var description = new Label { Text = string.IsNullOrWhiteSpace(agent.Description) ? "Aucune description" : agent.Description, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9f), ForeColor = LightMuted, AutoEllipsis = true, UseMnemonic = false };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, WrapContents = false, BackColor = Color.White, Margin = Padding.Empty, Padding = Padding.Empty };
        var chat = MakeActionButton("Discuter", async (_, _) => await UseAgentInChatAsync(agent.Id), accent: true);
        chat.Width = 104;
        chat.Height = 32;
        chat.Margin = new Padding(0, 4, 6, 0);
        var details = MakeActionButton("Détails", (_, _) => ShowAgentDetails(agent, stateText));
        details.Width = 86;
        details.Height = 32;
        details.Margin = new Padding(0, 4, 6, 0);
        actions.Controls.Add(chat);
        actions.Controls.Add(details);
        // A user deletes only the profiles created in an account; an administrator any profile.
        if (agent.IsCustom || _api.User?.Role is UserRole.Admin or UserRole.SuperAdmin)
        {
            var delete = MakeActionButton("Supprimer", async (_, _) => await DeleteAgentAsync(agent));
            delete.Width = 96;
            delete.Height = 32;
            delete.Margin = new Padding(0, 4, 0, 0);
            delete.BackColor = Color.FromArgb(166, 57, 48);
            actions.Controls.Add(delete);
        }
        // Docking is resolved in reverse order of addition: the Fill label goes first.
        card.Controls.Add(description);
        card.Controls.Add(actions);
        card.Controls.Add(meta);
        card.Controls.Add(name);
        return card;
    }

    /// <summary>
    /// The dialog of CreateManagedAgentAsync for one's own profile, counted among the profiles the
    /// account created: POST api/agents, then the page on screen is reloaded.
    /// </summary>
    private async Task CreateAgentAsync()
    {
        if (_api.User is not { } me) return;
        await CreateManagedAgentAsync(me, _knownAgents.Count(agent => agent.IsCustom && agent.CreatedByUserId == me.Id), own: true);
    }

    // --- Équipes d’agents ---------------------------------------------------------------------

    private async Task LoadGroupsPageAsync()
    {
        var loadContext = _navigationContext.Value;
        var cancellationToken = _navigationCancellation?.Token ?? CancellationToken.None;
        var groupsTask = _api.GetAsync<List<AgentGroupDto>>("api/groups", cancellationToken);
        var agentsTask = _api.GetAsync<List<AgentDto>>("api/agents", cancellationToken);
        await Task.WhenAll(groupsTask, agentsTask);
        if (!_navigationLoads.IsCurrent(loadContext)) return;
        _knownGroups = await groupsTask ?? [];
        _knownAgents = await agentsTask ?? [];

        var page = CreatePageStack();
        page.Controls.Add(WhiteCard("Équipes d’agents", $"{_knownGroups.Count} équipe(s) · {_knownAgents.Count} profil(s) accessible(s). Dans le chat, une équipe fait répondre ses profils l’un après l’autre."));
        foreach (var group in _knownGroups)
        {
            var card = WhiteCard(group.Name, $"{group.AgentIds.Count} agent(s)");
            var members = group.AgentIds.Select(id => FindKnownAgent(id) is { } agent ? $"{agent.Icon}  {agent.Name}" : $"Profil non accessible ({id})").ToArray();
            // One line per agent, each as high as the agent name labels: under Mono a line whose
            // icon the font lacks is drawn taller than measured, and a label drops a line that does
            // not fit.
            foreach (var member in members.DefaultIfEmpty("Aucun agent dans cette équipe."))
                card.Controls.Add(new Label { Text = member, AutoSize = true, MinimumSize = new Size(0, 26), ForeColor = Ink, Font = new Font("Segoe UI", 9.5f), Margin = new Padding(0, 2, 0, 0), UseMnemonic = false });
            var delete = MakeActionButton("Supprimer l’équipe");
            delete.Width = 180;
            delete.Click += async (_, _) => await DeleteGroupAsync(group, delete);
            card.Controls.Add(delete);
            page.Controls.Add(card);
        }
        if (_knownGroups.Count == 0) page.Controls.Add(EmptyLabel("Aucune équipe d’agents pour le moment."));
        CommitPage(page);
    }
}
