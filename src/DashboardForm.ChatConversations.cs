/*
 * Runs the chat side of the dashboard: it filters and owner-draws the recent conversation list,
 * switches the active conversation, loads that conversation's messages from the API, and sends a
 * prompt whose reply streams into message bubbles. The fields _conversationId,
 * _refreshingConversationList, _historyLoading and _chatCancellation are shared across these
 * methods. A pending send blocks switching and a second send, and a history load blocks sending.
 * History loads capture a navigation generation, the panel and the conversation id before
 * awaiting, and they drop any result that is stale by the time it returns.
 */
using System.Text;
using System.Text.Json;
using FenveTra.Contracts;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    private void RefreshConversationList()
    {
        // Returns when the list control does not exist, so nothing is filtered or selected.
        if (_conversationList is null) return;
        // With no signed-in user, history is read under Guid.Empty.
        var userId = _api.User?.Id ?? Guid.Empty;
        var filter = _conversationSearch?.Text.Trim();
        // A blank filter keeps every entry. Otherwise an entry is kept when the filter matches its
        // label or its id, or, for the active entry only, the "Discussion en cours" title that
        // DrawConversationItem shows. For example, typing "cours" keeps the current conversation
        // even if its label lacks that word.
        var entries = _conversationHistory.GetRecent(userId)
            .Where(e => string.IsNullOrWhiteSpace(filter)
                || (e.Label.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                    || (e.Id.Equals(_conversationId, StringComparison.OrdinalIgnoreCase)
                        && "Discussion en cours".Contains(filter, StringComparison.CurrentCultureIgnoreCase))
                    || e.Id.Contains(filter, StringComparison.OrdinalIgnoreCase)))
            .ToArray();

        // The flag stays raised while the items are rebuilt and reselected, and the finally block
        // lowers it even if an add throws.
        _refreshingConversationList = true;
        try
        {
            // BeginUpdate suppresses repainting while the items are replaced, and the matching
            // EndUpdate runs in finally.
            _conversationList.BeginUpdate();
            _conversationList.Items.Clear();
            foreach (var entry in entries) _conversationList.Items.Add(entry);
            // The active conversation is reselected only if it survived the filter; otherwise the
            // cleared list keeps no selection.
            var selectedIndex = Array.FindIndex(entries, e => e.Id.Equals(_conversationId, StringComparison.OrdinalIgnoreCase));
            if (selectedIndex >= 0) _conversationList.SelectedIndex = selectedIndex;
        }
        finally
        {
            _conversationList.EndUpdate();
            _refreshingConversationList = false;
        }
    }

    private async Task SwitchConversationAsync(string selectedId)
    {
        // Only 32-character GUIDs in "N" form are accepted. Reselecting the current conversation
        // does nothing, and so does any switch while a chat request is still running.
        if (selectedId.Length != 32 || !Guid.TryParseExact(selectedId, "N", out _) ||
            selectedId.Equals(_conversationId, StringComparison.OrdinalIgnoreCase) || _chatCancellation is not null) return;
        // Attachments picked for the previous conversation are cleared so they are not sent with a
        // prompt in the new one.
        _conversationId = selectedId;
        _selectedChatAttachmentIds.Clear();
        UpdateChatAttachmentButton();
        // This lookup compares ids exactly and case-sensitively, unlike the other comparisons
        // here, which ignore case.
        var selected = _conversationHistory.GetRecent(_api.User?.Id ?? Guid.Empty)
            .FirstOrDefault(e => e.Id == selectedId);
        // The label shows the entry's last update in the local short "g" format, or just
        // "Discussion" when the id is not among the recent entries.
        if (_activeConversationLabel is not null)
            _activeConversationLabel.Text = selected is null
                ? "Discussion"
                : $"Discussion · {selected.UpdatedAt.ToLocalTime():g}";
        _refreshingConversationList = true;
        try
        {
            // SelectedValue is set only when the picker is data-bound.
            if (_conversationPicker?.DataSource is not null) _conversationPicker.SelectedValue = selectedId;
            // A linear scan finds the row whose entry has the selected id; rows that are not
            // ConversationHistoryEntry are skipped.
            if (_conversationList is not null)
                for (var i = 0; i < _conversationList.Items.Count; i++)
                    if (_conversationList.Items[i] is ConversationHistoryEntry entry && entry.Id == selectedId)
                    {
                        _conversationList.SelectedIndex = i;
                        break;
                    }
        }
        finally { _refreshingConversationList = false; }
        // Runs after _conversationId is updated, because the load reads that field.
        await LoadConversationHistoryAsync();
    }

    private void DrawConversationItem(DrawItemEventArgs e)
    {
        // Index can be -1, for example when the list is empty, so out-of-range indexes are
        // ignored.
        if (_conversationList is null || e.Index < 0 || e.Index >= _conversationList.Items.Count) return;
        if (_conversationList.Items[e.Index] is not ConversationHistoryEntry entry) return;
        var selected = (e.State & DrawItemState.Selected) != 0;
        // Selected rows get the user-bubble colour, and all other rows get the surface colour.
        using (var background = new SolidBrush(selected ? ChatUserBubble : ChatSurface))
            e.Graphics.FillRectangle(background, e.Bounds);
        if (selected)
        {
            using var accent = new SolidBrush(ChatAccent);
            // The accent bar is 3 px wide and inset 5 px at the top and bottom. Math.Max keeps its
            // height from going negative on rows shorter than 10 px.
            e.Graphics.FillRectangle(accent, e.Bounds.X, e.Bounds.Y + 5, 3, Math.Max(0, e.Bounds.Height - 10));
        }

        // Only the active conversation is titled "Discussion en cours"; every other row reads
        // "Conversation". Neither the label nor the id is drawn.
        var title = entry.Id.Equals(_conversationId, StringComparison.OrdinalIgnoreCase)
            ? "Discussion en cours"
            : "Conversation";
        // Month abbreviations follow the current culture, so a time of 14:05 on the 3rd renders as
        // "03 <month> · 14:05".
        var meta = entry.UpdatedAt.ToLocalTime().ToString("dd MMM · HH:mm");
        var textBounds = Rectangle.Inflate(e.Bounds, -10, 0);
        // The fonts are created on each draw and disposed when the method exits.
        using var titleFont = new Font("Segoe UI", 9.0f, FontStyle.Bold);
        using var metaFont = new Font("Segoe UI", 8.0f);
        // The title band spans y+8 to y+28 and the meta band spans y+29 to y+47, so both lines
        // need rows at least 47 px tall to avoid clipping.
        TextRenderer.DrawText(e.Graphics, title, titleFont,
            new Rectangle(textBounds.X, textBounds.Y + 8, textBounds.Width, 20), ChatText,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(e.Graphics, meta, metaFont,
            new Rectangle(textBounds.X, textBounds.Y + 29, textBounds.Width, 18), ChatMuted,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        e.DrawFocusRectangle();
    }
    private async Task LoadConversationHistoryAsync()
    {
        if (_messages is null) return;
        // The panel, generation, id and token are captured before any await so the checks
        // afterwards compare against the state when the load started.
        var messages = _messages;
        var generation = _navigationLoads.Current;
        var conversationId = _conversationId;
        // Without a navigation source, only the 12-second timeout can cancel the request.
        var cancellation = _navigationCancellation?.Token ?? CancellationToken.None;
        // Setting _historyLoading makes SendChatAsync refuse, and the controls below are disabled
        // until this load ends.
        _historyLoading = true;
        if (_sendButton is not null) _sendButton.Enabled = false;
        if (_conversationPicker is not null) _conversationPicker.Enabled = false;
        if (_conversationList is not null) _conversationList.Enabled = false;
        if (_newConversationButton is not null) _newConversationButton.Enabled = false;
        if (_chatAttachmentButton is not null) _chatAttachmentButton.Enabled = false;
        if (_useKnowledgeBaseCheck is not null) _useKnowledgeBaseCheck.Enabled = false;
        // SuspendLayout is paired with the ResumeLayout in finally, which runs only if the panel
        // was not disposed meanwhile.
        messages.SuspendLayout();
        messages.Controls.Clear();
        messages.Controls.Add(MessageBubble("Chargement de la conversation…", false, true));
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // The linked source cancels on the navigation token or after 12 seconds, whichever
            // comes first.
            timeout.CancelAfter(TimeSpan.FromSeconds(12));
            var conversation = await _api.GetAsync<JsonElement>(
                "api/chat/" + Uri.EscapeDataString(conversationId) + "/messages", timeout.Token);
            // The result is dropped if a newer navigation started, the panel was replaced or
            // disposed, or the user switched conversation. In that case the newer load owns the
            // panel.
            if (!_navigationLoads.IsCurrent(generation) || messages.IsDisposed ||
                !ReferenceEquals(messages, _messages) || conversationId != _conversationId) return;
            messages.Controls.Clear();
            foreach (var message in ConversationHistoryFormatter.Parse(conversation))
                messages.Controls.Add(MessageBubble(message.Text, message.Role.Equals("user", StringComparison.OrdinalIgnoreCase)));
            // An empty history shows an introductory bubble instead of a blank panel.
            if (messages.Controls.Count == 0)
                messages.Controls.Add(MessageBubble("Les réponses sont générées par FenveTra. Sélectionne un profil ou un groupe ; tu peux aussi mentionner @Nom. Un groupe lance les profils successivement."));
        }
        catch (Exception ex)
        {
            // The same staleness check applies to failures, timeouts included, so errors from an
            // abandoned load are neither logged nor shown.
            if (!_navigationLoads.IsCurrent(generation) || messages.IsDisposed ||
                !ReferenceEquals(messages, _messages) || conversationId != _conversationId) return;
            _logger.Error(ex, "Chargement de l’historique de conversation impossible");
            messages.Controls.Clear();
            messages.Controls.Add(MessageBubble("Historique indisponible pour le moment. Tu peux quand même envoyer un nouveau message dans ce fil.", false, true));
        }
        finally
        {
            if (!messages.IsDisposed) messages.ResumeLayout(performLayout: true);
            // Controls are re-enabled only by the load that is still current; a superseded load
            // leaves them to the newer one. The knowledge-base checkbox returns only if
            // _knowledgeBaseAvailable is true.
            if (_navigationLoads.IsCurrent(generation) && ReferenceEquals(messages, _messages) && conversationId == _conversationId)
            {
            _historyLoading = false;
            if (_sendButton is not null) _sendButton.Enabled = true;
            if (_conversationPicker is not null) _conversationPicker.Enabled = true;
            if (_conversationList is not null) _conversationList.Enabled = true;
            if (_newConversationButton is not null) _newConversationButton.Enabled = true;
            if (_chatAttachmentButton is not null) _chatAttachmentButton.Enabled = true;
            if (_useKnowledgeBaseCheck is not null) _useKnowledgeBaseCheck.Enabled = _knowledgeBaseAvailable;
            }
        }
    }

    private async Task SendChatAsync()
    {
        // Refuses while history is loading, while another send holds _chatCancellation, or when a
        // required control is missing.
        if (_historyLoading || _chatCancellation is not null || _messageInput is null || _messages is null ||
            _sendButton is null || _stopButton is null) return;
        // While a dictation engine exists, the send is refused and the user is asked to stop
        // dictation and reread the text first.
        if (_dictationEngine is not null)
        {
            if (_dictationStatus is not null)
                _dictationStatus.Text = "Arrête la dictée et attends sa confirmation, puis relis le texte avant l’envoi.";
            return;
        }

        var message = _messageInput.Text.Trim();
        // Whitespace-only input is ignored and left in the box, because Clear is not reached.
        if (message.Length == 0) return;
        // A user may create, select, or delete a discussion while the model is
        // running. Persist and display the reply in the discussion that owns
        // the prompt, never in whichever transient target is active later.
        string activeConversationId = _conversationId;

        // Display the user turn and an assistant pending turn before awaiting
        // the network reply.
        _messages.Controls.Add(MessageBubble(message, true));
        var pendingBubble = MessageBubble("FENVETRA prépare votre réponse…", false);
        _messages.Controls.Add(pendingBubble);
        // Streamed cards are keyed by agent id, or by "assistant" when no id comes with a chunk.
        // Each card keeps its accumulated text.
        var streamedBubbles = new Dictionary<string, (Panel Card, Label BodyLabel, StringBuilder Content, string Name)>();
        _messageInput.Clear();
        // [^1] is the pending bubble just added.
        _messages.ScrollControlIntoView(_messages.Controls[^1]);
        _sendButton.Enabled = false;
        _stopButton.Enabled = true;
        if (_conversationPicker is not null) _conversationPicker.Enabled = false;
        if (_newConversationButton is not null) _newConversationButton.Enabled = false;
        if (_chatAttachmentButton is not null) _chatAttachmentButton.Enabled = false;
        if (_useKnowledgeBaseCheck is not null) _useKnowledgeBaseCheck.Enabled = false;
        // The cancellation handler below picks its wording from this flag.
        _chatStopRequested = false;
        // The 31-minute cap is the longest a reply may take. A non-null source blocks switching
        // and sending until finally disposes it.
        _chatCancellation = new CancellationTokenSource(TimeSpan.FromMinutes(31));

        try
        {
            var selectedTarget = _chatTargetPicker?.SelectedItem as ChatTarget;
            var selectedModel = (_chatModelPicker?.SelectedItem as ModelOption)?.Id;
            // The model id is resolved by the assignment policy from the user and the picker
            // selection, which may be null.
            var chatModelId = DesktopModelAssignmentPolicy.ResolveChatModelId(_api.User, selectedModel);

            var response = await _api.ChatStreamAsync(
                new ChatRequest(message, activeConversationId, null, null,
                    selectedTarget?.AgentIds is { Length: > 0 } ? selectedTarget.AgentIds : null,
                    _selectedChatAttachmentIds.Count > 0 ? [.. _selectedChatAttachmentIds] : null,
                    _useKnowledgeBaseCheck?.Checked == true,
                    chatModelId),
                (chunk, agentId, name) =>
                {
                    // A group prompt may wake several profiles. Their partial
                    // answers must stay beside the matching profile name rather
                    // than being merged into the group card or into "assistant".
                    string streamKey = string.IsNullOrWhiteSpace(agentId) ? "assistant" : agentId;
                    // The first chunk for a key creates its card; later chunks reuse it.
                    if (!streamedBubbles.TryGetValue(streamKey, out var streamed))
                    {
                        streamed = AppendSpeechBubble(_messages!, name, string.Empty);
                        StyleSpeechToolbar(streamed.Card);
                        streamedBubbles[streamKey] = streamed;
                    }
                    // Once any chunk arrives, the placeholder is removed: the streamed cards replace it.
                    if (!pendingBubble.IsDisposed) { _messages!.Controls.Remove(pendingBubble); pendingBubble.Dispose(); }
                    // The whole accumulated text is set again on each chunk, not only the new
                    // part.
                    streamed.Content.Append(chunk);
                    SetSpeechBubbleText(streamed.Card, streamed.BodyLabel, name, streamed.Content.ToString());
                    _messages!.ScrollControlIntoView(_messages.Controls[^1]);
                }, _chatCancellation.Token);
            // The owning conversation is remembered, not whichever one is active after the await.
            _conversationHistory.Remember(_api.User?.Id ?? Guid.Empty, activeConversationId);
            RefreshConversationPicker();

            // Final per-agent replies overwrite the matching streamed cards, matched by AgentId,
            // and agents that never streamed get a new bubble.
            if (response?.AgentReplies is { Count: > 0 } agentReplies)
            {
                _messages.Controls.Remove(pendingBubble);
                pendingBubble.Dispose();
                foreach (var reply in agentReplies)
                {
                    if (streamedBubbles.TryGetValue(reply.AgentId, out var existingReply))
                        SetSpeechBubbleText(existingReply.Card, existingReply.BodyLabel, reply.AgentName, reply.Message);
                    else _messages.Controls.Add(MessageBubble(reply.Message, false, false, reply.AgentName));
                }
            }
            else if (streamedBubbles.TryGetValue("assistant", out var assistantReply))
            {
                // A single unnamed stream has its text replaced by the final message, or by a
                // fallback notice when the message is null.
                SetSpeechBubbleText(assistantReply.Card, assistantReply.BodyLabel, "FENVETRA",
                    response?.Message ?? "Le moteur IA a terminé sans renvoyer de texte.");
            }
            else
            {
                // When nothing streamed, the placeholder itself is reused. It must contain exactly
                // one Label, because Single throws otherwise.
                SetSpeechBubbleText(pendingBubble, pendingBubble.Controls.OfType<Label>().Single(), "FENVETRA",
                    response?.Message ?? "Le moteur IA a terminé sans renvoyer de texte.");
            }

            if (response?.KnowledgeSources is { Count: > 0 } knowledgeSources)
                _messages.Controls.Add(MessageBubble(
                    "Sources de la base : " + string.Join(" · ", knowledgeSources.Select(source => $"{source.Name} · passage {source.Passage}")),
                    false, true));
            else if (_useKnowledgeBaseCheck?.Checked == true)
                _messages.Controls.Add(MessageBubble(
                    "Aucun extrait pertinent n’a été trouvé dans la base pour cette question.",
                    false, true));

            // N0 formats with the culture's group separator and no decimals, so 12345 shows as
            // "12,345" under en-US.
            _messages.Controls.Add(MessageBubble(
                response?.Usage?.TotalTokens is { } tokenCount
                    ? $"Consommation mesurée pour cette réponse : {tokenCount:N0} tokens."
                    : "Consommation non mesurée pour cette réponse ; elle reste indiquée comme telle dans l’administration.",
                false, true));

            // Each tool name is listed once, however many times it ran.
            if ((response?.ToolEvents.Count ?? 0) > 0)
                _messages.Controls.Add(MessageBubble(
                    "Outils utilisés : " + string.Join(", ", response!.ToolEvents.Select(x => x.Name).Distinct()),
                    false, true));
        }
        catch (OperationCanceledException) when (_chatCancellation?.IsCancellationRequested == true)
        {
            // Only a cancellation of this send's own source is handled here, and any other
            // OperationCanceledException goes to the general catch. The stop flag tells a user
            // stop apart from the 31-minute cap expiring.
            if (_messages is not null)
            {
                string cancellationMessage = _chatStopRequested
                    ? "La réponse a été interrompue. Tu peux envoyer un nouveau message."
                    : "Le délai maximal de réponse est dépassé. Réessaie avec une demande plus courte ou moins d’agents.";
                _messages.Controls.Add(MessageBubble(cancellationMessage, false, true));
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Chat impossible");
            // Errors are logged, and ExtractApiError supplies wording for known statuses, with a
            // generic message for anything else.
            _messages.Controls.Add(MessageBubble(ExtractApiError(ex) ?? "La demande n’a pas abouti. Vérifie la connexion au service IA et réessaie.", false, true));
        }
        finally
        {
            _chatCancellation?.Dispose();
            // Clearing the field lets conversation switching and the next send proceed again.
            _chatCancellation = null;
            if (_sendButton is not null) _sendButton.Enabled = true;
            if (_stopButton is not null) _stopButton.Enabled = false;
            if (_conversationPicker is not null) _conversationPicker.Enabled = true;
            if (_newConversationButton is not null) _newConversationButton.Enabled = true;
            if (_chatAttachmentButton is not null) _chatAttachmentButton.Enabled = true;
            if (_useKnowledgeBaseCheck is not null) _useKnowledgeBaseCheck.Enabled = _knowledgeBaseAvailable;
            if (_messages.Controls.Count > 0) _messages.ScrollControlIntoView(_messages.Controls[^1]);
        }
    }

    /// <summary>
    /// Maps HttpRequestException with status 503 or 502 to a user message, and returns null for
    /// every other exception or status.
    /// </summary>
    private static string? ExtractApiError(Exception exception) =>
        exception is HttpRequestException { StatusCode: System.Net.HttpStatusCode.ServiceUnavailable } ? "Le service IA n’est pas prêt. L’administrateur doit vérifier sa configuration côté serveur." :
        exception is HttpRequestException { StatusCode: System.Net.HttpStatusCode.BadGateway } ? "FenveTra a refusé ou n’a pas terminé cette demande. Réessaie après vérification du moteur." :
        null;

    private void ClearPageHost()
    {
        RemoveLoadingPage();
        // The controls are copied to an array first because removing them changes the collection
        // being enumerated. Each one is disposed after removal.
        foreach (var control in _pageHost.Controls.Cast<Control>().ToArray())
        {
            _pageHost.Controls.Remove(control);
            control.Dispose();
        }
    }
}
