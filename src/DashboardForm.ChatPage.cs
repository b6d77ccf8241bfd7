/*
 * Builds the native chat page of the dashboard. It first fetches agents, groups, chat files and
 * knowledge documents in parallel and stores them in form fields. It then assembles a split
 * layout: a conversation sidebar on the left and, on the right, a header with the conversation
 * picker, the transcript, and a composer holding the target, model and mention controls, the
 * attachment bar, the input and the send, stop and dictation buttons. Handlers are wired either to
 * form methods or to a ChatPageContext instance that keeps references to the form and to the
 * composer controls. The navigation context is checked after the fetches, after the page is
 * committed and after history loads, and the method stops as soon as that context is no longer
 * current.
 */
using FenveTra.Contracts;

namespace FenveTra.Desktop;

/// <summary>
/// Surface principale native, fidèle au workspace web : rail de navigation, conversation à droite,
/// bibliothèque technique séparée juste en dessous et espace groupe compact réservé au chat.
/// </summary>
public sealed partial class DashboardForm : Form
{
    /// <summary>
    /// Async method whose awaits return to the UI thread, so all control creation happens there.
    /// The method returns early, leaving fields untouched or the page uncommitted, when another
    /// navigation has superseded this load.
    /// </summary>
    private async Task BuildChatPageAsync()
    {
        // Captured before any await, so each later IsCurrent check compares against the navigation
        // that started this build, not one started meanwhile.
        var loadContext = _navigationContext.Value;
        // When no navigation cancellation source exists, the fetches run with
        // CancellationToken.None and cannot be cancelled.
        CancellationToken cancellationToken = _navigationCancellation?.Token ?? CancellationToken.None;
        // The four requests are started without awaiting, so they run concurrently and the page
        // waits for the slowest one rather than for the sum of all four.
        Task<PageEndpointResult<List<AgentDto>>> agentsTask = FetchPageEndpointAsync<List<AgentDto>>(
            "api/agents",
            "profils d’agents",
            cancellationToken);
        Task<PageEndpointResult<List<AgentGroupDto>>> groupsTask = FetchPageEndpointAsync<List<AgentGroupDto>>(
            "api/groups",
            "équipes d’agents",
            cancellationToken);
        Task<PageEndpointResult<List<UploadedFileDto>>> chatFilesTask = FetchPageEndpointAsync<List<UploadedFileDto>>(
            "api/files",
            "documents du chat",
            cancellationToken);
        Task<PageEndpointResult<List<KnowledgeDocumentDto>>> knowledgeDocumentsTask = FetchPageEndpointAsync<List<KnowledgeDocumentDto>>(
            "api/knowledge/documents",
            "base de connaissances du chat",
            cancellationToken);

        // All fetches must finish before the staleness check. The check at the next line keeps a
        // superseded load from overwriting _knownAgents and the other shared fields.
        await Task.WhenAll(agentsTask, groupsTask, chatFilesTask, knowledgeDocumentsTask);
        if (!_navigationLoads.IsCurrent(loadContext)) return;

        // Each task has already completed, so these awaits only unwrap results and do not wait
        // again.
        PageEndpointResult<List<AgentDto>> agents = await agentsTask;
        PageEndpointResult<List<AgentGroupDto>> groups = await groupsTask;
        PageEndpointResult<List<UploadedFileDto>> chatFiles = await chatFilesTask;
        PageEndpointResult<List<KnowledgeDocumentDto>> knowledgeDocuments = await knowledgeDocumentsTask;

        // An endpoint reported as unavailable becomes an empty list rather than null, so the
        // pickers and menus below can enumerate these fields unconditionally. Value is assumed
        // non-null whenever Available is true.
        _knownAgents = agents.Available ? agents.Value! : [];
        _knownGroups = groups.Available ? groups.Value! : [];
        _availableChatFiles = chatFiles.Available ? chatFiles.Value! : [];
        List<KnowledgeDocumentDto> knowledgeList = knowledgeDocuments.Available ? knowledgeDocuments.Value! : [];
        // An empty knowledge list and a failed fetch are treated the same: both leave the
        // knowledge checkbox disabled further down.
        _knowledgeBaseAvailable = knowledgeList.Count > 0;

        // --- Onglet Chat : une colonne historique, des sujets groupés au-dessus du fil ---
        SplitContainer layout = new SplitContainer
        {
            Name = "ChatLightSurface",
            Dock = DockStyle.Fill,
            Orientation = Orientation.Vertical,
            SplitterWidth = 1,
            SplitterDistance = 252,
            FixedPanel = FixedPanel.Panel1,
            IsSplitterFixed = true,
            BorderStyle = BorderStyle.None,
            BackColor = ChatCanvas
        };
        // The chat page's split, kept in a field.
        _chatSplit = layout;
        // The handlers of this page live on its closure object, which holds the form and the controls.
        var chat = new ChatPageContext { owner = this, layout = layout };
        // The 10-pixel right padding leaves a gap between the sidebar and the conversation column,
        // because the splitter itself is only 1 pixel wide.
        layout.Panel1.BackColor = ChatSurface;
        layout.Panel1.Padding = new Padding(0, 0, 10, 0);
        layout.Panel2.BackColor = ChatCanvas;

        // The transcript is placed in the middle row of composerLayout, the only row that
        // stretches.
        _messages = new ChatTranscriptPanel
        {
            Dock = DockStyle.Fill,
            BackColor = ChatCanvas,
            Padding = new Padding(24, 18, 24, 18)
        };

        // --- Composeur IDE (toolbar agent/modèle au-dessus de la zone de saisie, comme sur le web) ---
        Panel composer = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = ChatSurface,
            Padding = new Padding(14, 10, 14, 10),
            Margin = Padding.Empty
        };

        // Rows are 58 pixels for the header, the remaining space for the transcript, and a fixed
        // 252 pixels for the composer. Resizing the window therefore grows or shrinks only the
        // transcript.
        TableLayoutPanel composerLayout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = ChatCanvas,
            Padding = Padding.Empty
        };
        composerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        composerLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58f));
        composerLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        composerLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 252f));

        // The label takes whatever width remains after the picker's 260 pixels and the button's
        // 142 pixels, and AutoEllipsis truncates long titles.
        TableLayoutPanel historyHeader = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            BackColor = Color.White,
            Padding = new Padding(16, 8, 10, 8),
            Margin = Padding.Empty
        };
        historyHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        historyHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 260f));
        historyHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 142f));
        _activeConversationLabel = new Label
        {
            Text = "Nouvelle discussion",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
            ForeColor = ChatText,
            AutoEllipsis = true
        };
        // Items are expected to be ConversationOption objects: Label is shown, and SelectedValue
        // returns Id.
        _conversationPicker = new ComboBox
        {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList,
            DisplayMember = nameof(ConversationOption.Label),
            ValueMember = nameof(ConversationOption.Id),
            FlatStyle = FlatStyle.Flat,
            BackColor = ChatSurface,
            ForeColor = ChatText
        };
        _newConversationButton = new Button
        {
            Text = "＋ Nouveau chat",
            Dock = DockStyle.Fill,
            FlatStyle = FlatStyle.Flat,
            BackColor = ChatSurface,
            ForeColor = ChatAccent,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        _newConversationButton.FlatAppearance.BorderColor = ChatBorder;
        _newConversationButton.FlatAppearance.BorderSize = 1;
        _newConversationButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(255, 246, 241);
        historyHeader.Controls.Add(_activeConversationLabel, 0, 0);
        historyHeader.Controls.Add(_conversationPicker, 1, 0);
        historyHeader.Controls.Add(_newConversationButton, 2, 0);
        // Filled before the handler is attached, so populating the picker does not trigger
        // a conversation switch.
        RefreshConversationPicker();
        // A non-string SelectedValue is ignored, like the active conversation.
        _conversationPicker.SelectedValueChanged += chat.ConversationPicker_SelectionChanged;
        // The handler is an async lambda, so the click returns to the message loop before the new
        // conversation has been started.
        _newConversationButton.Click += async (_, _) => await StartNewConversationAsync();

        // Rows are 34 pixels for the title, 38 pixels for the search box, and the rest for the
        // list.
        TableLayoutPanel conversationSidebar = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = ChatSurface,
            Padding = new Padding(10, 12, 8, 10)
        };
        conversationSidebar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        conversationSidebar.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        conversationSidebar.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
        conversationSidebar.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        conversationSidebar.Controls.Add(new Label
        {
            Text = "CONVERSATIONS",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            ForeColor = ChatMuted
        }, 0, 0);
        _conversationSearch = new TextBox
        {
            Dock = DockStyle.Fill,
            PlaceholderText = "Rechercher un fil…",
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.White,
            ForeColor = ChatText,
            Font = new Font("Segoe UI", 9f),
            Margin = new Padding(0, 0, 0, 8)
        };
        // Each row is 58 pixels and is painted by chat.ConversationList_DrawItem. IntegralHeight
        // is off so the list fills its row exactly instead of snapping to whole items.
        _conversationList = new ListBox
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            BackColor = ChatSurface,
            ForeColor = ChatText,
            Font = new Font("Segoe UI", 9f),
            IntegralHeight = false,
            DrawMode = DrawMode.OwnerDrawFixed,
            ItemHeight = 58,
            SelectionMode = SelectionMode.One
        };
        conversationSidebar.Controls.Add(_conversationSearch, 0, 1);
        conversationSidebar.Controls.Add(_conversationList, 0, 2);
        layout.Panel1.Controls.Add(conversationSidebar);
        // Every keystroke in the search box rebuilds the visible list.
        _conversationSearch.TextChanged += (_, _) => RefreshConversationList();
        _conversationList.DrawItem += chat.ConversationList_DrawItem;
        // Items are ConversationHistoryEntry objects, read by SwitchToSelectedConversationAsync.
        _conversationList.SelectedIndexChanged += async (_, _) => await SwitchToSelectedConversationAsync();

        // --- Picker d'agent cible ----------------------------------------------------
        var targetChoices = new List<ChatTarget> { new("FENVETRA · Assistant", []) };
        // The first choice, the assistant, targets an empty id list. Each agent targets a list
        // holding its own id. Each group targets a copy of its AgentIds, so a group with 3 agents
        // is shown as "👥 Name · 3 agents" and carries 3 ids.
        targetChoices.AddRange(_knownAgents.Select(agent => new ChatTarget(
            $"@ {agent.Icon} {agent.Name}", [agent.Id])));
        targetChoices.AddRange(_knownGroups.Select(group => new ChatTarget(
            $"👥 {group.Name} · {group.AgentIds.Count} agents",
            [.. group.AgentIds])));

        // Bound through DataSource to targetChoices, so the displayed items come from that list
        // and show each ChatTarget.Label.
        _chatTargetPicker = new ComboBox
        {
            Width = 310,
            Height = 34,
            DropDownStyle = ComboBoxStyle.DropDownList,
            DisplayMember = nameof(ChatTarget.Label),
            DataSource = targetChoices,
            FlatStyle = FlatStyle.Flat,
            BackColor = ChatSurface,
            ForeColor = ChatText,
            Margin = new Padding(0, 1, 12, 5),
            AccessibleName = "Agent ou groupe pour la réponse"
        };

        // The height of 74 matches the first composerStack row. WrapContents lets the model picker
        // and mention button drop to a second line when the column is narrow.
        FlowLayoutPanel toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            Height = 74,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            AutoScroll = false,
            BackColor = ChatSurface,
            Padding = new Padding(0, 0, 0, 4),
            Margin = Padding.Empty
        };
        toolbar.Controls.Add(new Label
        {
            Text = "Agent",
            AutoSize = false,
            Width = 42,
            Height = 34,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = ChatMuted,
            Margin = new Padding(0, 1, 4, 5)
        });
        toolbar.Controls.Add(_chatTargetPicker);

        // Sélecteur de modèle IA — uniquement quand le compte a des modèles assignés
        var currentUser = _api.User;
        // When there is no signed-in user, the list is empty, so no model picker is created.
        IReadOnlyList<UserModelAssignmentDto> assignments = currentUser is null
            ? []
            : DesktopModelAssignmentPolicy.GetCurrentAssignments(currentUser);
        // The field stays null when the account has no model assignments, despite its non-nullable
        // type, so any reader of _chatModelPicker must expect null.
        _chatModelPicker = null!;
        if (assignments.Count > 0)
        {
            _chatModelPicker = new ComboBox
            {
                Width = 230,
                Height = 34,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = ChatSurface,
                ForeColor = ChatText,
                Margin = new Padding(0, 1, 12, 5),
                AccessibleName = "Modèle IA autorisé pour ce compte"
            };
            // Each option is labelled with the model id, followed by " · effort" only when
            // ReasoningEffort is not blank. For example, m1 with high becomes "m1 · high", and m1
            // with an empty effort stays "m1".
            foreach (var a in assignments)
                _chatModelPicker.Items.Add(new ModelOption(a.ModelId, a.ModelId + (string.IsNullOrWhiteSpace(a.ReasoningEffort) ? "" : $" · {a.ReasoningEffort}")));
            // Index 0 exists because this block runs only when assignments.Count > 0.
            _chatModelPicker.SelectedIndex = 0;
            toolbar.Controls.Add(new Label
            {
                Text = "Modèle",
                AutoSize = false,
                Width = 54,
                Height = 34,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = ChatMuted,
                Margin = new Padding(0, 1, 4, 5)
            });
            toolbar.Controls.Add(_chatModelPicker);
        }

        // @Mention button
        Button mentionButton = MakeChatActionButton("＋ @Mention");
        // The size is set after MakeChatActionButton so these values override whatever the helper
        // applied.
        mentionButton.Width = 142;
        mentionButton.Height = 34;
        mentionButton.Margin = new Padding(0, 1, 0, 5);
        mentionButton.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        // This menu is filled with agents and opens under the button when it is clicked.
        ContextMenuStrip mentionMenu = new ContextMenuStrip();
        // Hidden list of mention suggestions. It is kept in _chatMentionSuggestions and in the
        // page context, and is later added straight to the composer so it can float over the
        // composer rows.
        ListBox mentionSuggestions = new ListBox
        {
            Visible = false,
            IntegralHeight = false,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.White,
            ForeColor = ChatText,
            Font = new Font("Segoe UI", 9f),
            DrawMode = DrawMode.OwnerDrawFixed,
            ItemHeight = 32,
            SelectionMode = SelectionMode.One
        };
        _chatMentionSuggestions = mentionSuggestions;
        // Each menu item captures its own agent, because the foreach variable is fresh on every
        // iteration. Clicking an item inserts that item's agent through chat.InsertMention.
        foreach (var agent in _knownAgents)
        {
            var item = new ToolStripMenuItem($"{agent.Icon}  {agent.Name}");
            item.Click += (_, _) => chat.InsertMention(agent);
            mentionMenu.Items.Add(item);
        }
        mentionButton.Click += (_, _) =>
        {
            // Remembers the caret, where the picked mention is inserted, then opens the agent menu.
            _mentionTriggerIndex = _messageInput.SelectionStart;
            // mentionButton is passed as the sender so the context handler knows which control to
            // open the menu under.
            chat.MentionButton_Click(mentionButton, EventArgs.Empty);
        };
        toolbar.Controls.Add(mentionButton);

        // The height of 64 matches the second composerStack row.
        FlowLayoutPanel attachmentBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 64,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            BackColor = ChatSurface,
            Padding = new Padding(0, 0, 0, 4)
        };
        _chatAttachmentButton = new Button
        {
            Text = "＋ Joindre un document",
            AutoSize = true,
            Height = 30,
            FlatStyle = FlatStyle.Flat,
            BackColor = ChatSurface,
            ForeColor = ChatAccent,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        _chatAttachmentButton.FlatAppearance.BorderColor = ChatBorder;
        _chatAttachmentButton.FlatAppearance.BorderSize = 1;
        _chatAttachmentButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(255, 246, 241);
        _chatAttachmentButton.Click += (_, _) => ChooseChatAttachments();
        attachmentBar.Controls.Add(_chatAttachmentButton);
        // The caption shows the document count, for example "Répondre avec la base (3)". The box
        // is disabled when the count is zero or the fetch failed.
        _useKnowledgeBaseCheck = new CheckBox
        {
            Text = $"Répondre avec la base ({knowledgeList.Count})",
            AutoSize = true,
            Enabled = _knowledgeBaseAvailable,
            ForeColor = ChatAccent,
            BackColor = ChatSurface,
            Font = new Font("Segoe UI", 8.5f),
            Padding = new Padding(10, 5, 0, 0),
            AccessibleDescription = "Transmet les extraits pertinents de la base de connaissances au service IA uniquement pour ce message."
        };
        attachmentBar.Controls.Add(_useKnowledgeBaseCheck);

        // Bouton Créer agent / Attribuer
        Button uploadBtn = MakeChatActionButton(_api.User?.Role == UserRole.User ? "＋ Créer mon agent" : "＋ Attribuer à un utilisateur");
        // The caption and the description depend on whether the role is UserRole.User; a missing
        // user falls into the assignment wording.
        uploadBtn.AutoSize = true;
        uploadBtn.Height = 30;
        uploadBtn.AccessibleDescription = _api.User?.Role == UserRole.User
            ? "Ouvre le formulaire pour enregistrer un profil dans votre compte. Une réponse du chat ne crée pas un agent."
            : "Ouvre la liste des utilisateurs pour choisir le compte auquel attribuer le profil.";
        // A new menu is built on every click, so the import entries reflect the state at that
        // moment; it opens just below the button and is disposed once closed and its click handled.
        uploadBtn.Click += (_, _) => { var menu = new ContextMenuStrip(); PopulateFileImportMenu(menu); menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose)); menu.Show(uploadBtn, new Point(0, uploadBtn.Height)); };
        // The button sits in the attachment bar after the knowledge checkbox.
        attachmentBar.Controls.Add(uploadBtn);

        // MaxLength caps typed and pasted text at 20,000 characters.
        _messageInput = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            AcceptsReturn = true,
            MaxLength = 20_000,
            Font = new Font("Segoe UI", 10f),
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.White,
            ForeColor = ChatText,
            PlaceholderText = "Écris ta question… (tu peux mentionner @Nom)",
            ScrollBars = ScrollBars.Vertical
        };
        // These context fields are set after every control exists and before the handlers below
        // are attached, so any TextChanged or KeyDown handler already finds them filled.
        chat.mentionSuggestions = mentionSuggestions; chat.mentionMenu = mentionMenu; chat.mentionButton = mentionButton; chat.composer = composer; chat.toolbar = toolbar; chat.attachmentBar = attachmentBar;
        mentionSuggestions.DrawItem += chat.MentionSuggestions_DrawItem;
        mentionSuggestions.MouseUp += chat.MentionSuggestions_MouseClick;
        _messageInput.TextChanged += chat.MessageInput_Changed;
        // Clicking moves the caret without changing the text, so suggestions are refreshed on
        // mouse-up as well as on TextChanged.
        _messageInput.MouseUp += (_, _) => chat.RefreshMentionSuggestions();
        _messageInput.KeyDown += chat.MessageInput_KeyDown;

        // --- Bandeau envoi à droite (comme calqué sur le web) ---
        FlowLayoutPanel sendColumn = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            Width = 300,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            BackColor = ChatSurface,
            Padding = new Padding(6, 4, 0, 0)
        };

        // Clicks go to chat.SendButton_Click on the page context.
        _sendButton = MakeChatActionButton("Envoyer  →", primary: true);
        _sendButton.Width = 104;
        _sendButton.Click += chat.SendButton_Click;

        _dictationButton = MakeChatActionButton("🎙 Dicter");
        _dictationButton.Width = 100;
        _dictationButton.AccessibleDescription = "Démarre la reconnaissance vocale Windows après clic. Le texte sera inséré ici, jamais envoyé automatiquement.";
        // A null _dictationEngine means dictation is not running, so the same button alternates
        // between start and stop.
        _dictationButton.Click += (_, _) =>
        {
            if (_dictationEngine is null) StartSpeechRecognizer();
            else StopSpeechRecognizer();
        };

        // Stop starts disabled; a click asks the server to stop the run, then cancels the reply
        // locally (StopChatAsync).
        _stopButton = MakeChatActionButton("Arrêter", primary: false, subtle: true);
        _stopButton.Width = 78;
        _stopButton.Enabled = false;
        _stopButton.Click += chat.StopButton_Click;

        // With RightToLeft flow, the first control added sits rightmost: Send on the right, Stop
        // in the middle, Dictate on the left.
        sendColumn.Controls.Add(_sendButton);
        sendColumn.Controls.Add(_stopButton);
        sendColumn.Controls.Add(_dictationButton);

        // The second column's fixed 300 pixels matches sendColumn's width, and the input takes the
        // rest.
        TableLayoutPanel inputRow = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = ChatSurface,
            Padding = new Padding(0, 4, 0, 0),
            Margin = Padding.Empty
        };
        inputRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        inputRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300f));
        inputRow.Controls.Add(_messageInput, 0, 0);
        inputRow.Controls.Add(sendColumn, 1, 0);

        _dictationStatus = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 24,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = ChatMuted,
            BackColor = ChatSurface,
            AutoEllipsis = true,
            Text = "Dictée inactive. Windows traite la reconnaissance sur cet appareil ; le texte devra être relu avant envoi."
        };

        // Rows are 74, 64, the remainder, and 24 pixels. Inside the 252-pixel composer row, minus
        // 10 pixels of padding top and bottom, this leaves 232 - 74 - 64 - 24 = 70 pixels for the
        // input row.
        TableLayoutPanel composerStack = new()
        {
            Name = "ChatComposerLayout",
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            BackColor = ChatSurface,
            Padding = Padding.Empty,
            Margin = Padding.Empty
        };
        composerStack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        composerStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 74f));
        composerStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 64f));
        composerStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        composerStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
        composerStack.Controls.Add(toolbar, 0, 0);
        composerStack.Controls.Add(attachmentBar, 0, 1);
        composerStack.Controls.Add(inputRow, 0, 2);
        composerStack.Controls.Add(_dictationStatus, 0, 3);
        composer.Controls.Add(composerStack);
        // The suggestions list is added to the composer itself rather than to composerStack.
        // BringToFront then draws it above the stack.
        composer.Controls.Add(mentionSuggestions);
        mentionSuggestions.BringToFront();

        // La composition reste visible sous une conversation longue, indépendamment de l'agrandissement de fenêtre.
        composerLayout.Controls.Add(historyHeader, 0, 0);
        // The transcript goes in the stretching middle row, between the header and the
        // fixed-height composer.
        composerLayout.Controls.Add(_messages, 0, 1);
        composerLayout.Controls.Add(composer, 0, 2);
        layout.Panel2.Controls.Add(composerLayout);

        // The sidebar layout is recomputed on every resize and once immediately, so the first
        // display does not wait for a resize.
        layout.SizeChanged += (_, _) => chat.UpdateSidebarLayout();
        chat.UpdateSidebarLayout();

        // The tag records the navigation context read at commit time, which is what identifies the
        // page that CommitPage installs.
        layout.Tag = _navigationContext.Value;
        CommitPage(layout);
        // A second staleness guard: CommitPage may have been superseded or the layout disposed,
        // and then history must not load into it.
        if (!_navigationLoads.IsCurrent(loadContext) || layout.IsDisposed) return;

        // The input is captured before the await because _messageInput may be replaced by a later
        // page build. Focus is given only if this load is still current and this box is still
        // alive.
        TextBox focusTarget = _messageInput;
        // History loads after the page is committed, so the sidebar and picker built above already
        // exist when it runs.
        await LoadConversationHistoryAsync();
        if (_navigationLoads.IsCurrent(loadContext) && focusTarget is { IsDisposed: false })
            focusTarget.Focus();
    }
}
