/*
 * Handles conversation start and switching, filtering and rendering of agent cards, confirmed
 * deletion of agents and teams, streaming reply text into chat bubbles, and fitting page controls
 * to the host width. While `_chatCancellation` is set, the conversation cannot be changed.
 * `_knownAgents` feeds both the card filter and `FindKnownAgent`. Streamed bubbles and new agent
 * bubbles are added to `_messages`.
 */
using FenveTra.Contracts;
using System.Text;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    private async Task StartNewConversationAsync()
    {
        // Nothing changes while `_chatCancellation` is set, so the conversation id is never
        // replaced under it.
        if (_chatCancellation is not null) return;
        // The "N" format gives 32 hex digits with no hyphens.
        _conversationId = Guid.NewGuid().ToString("N");
        _selectedChatAttachmentIds.Clear();
        UpdateChatAttachmentButton();
        // With no signed-in user, the entry is remembered under `Guid.Empty`.
        _conversationHistory.Remember(_api.User?.Id ?? Guid.Empty, _conversationId, null);
        RefreshConversationPicker();
        await LoadConversationHistoryAsync();
    }

    private async Task SwitchToSelectedConversationAsync()
    {
        // Selection changes raised while `_refreshingConversationList` is set are ignored.
        if (_refreshingConversationList) return;
        // Reselecting the current conversation, or selecting during a chat, does nothing.
        if (_conversationList.SelectedItem is not ConversationHistoryEntry entry
            || entry.Id == _conversationId
            || _chatCancellation is not null) return;
        await SwitchConversationAsync(entry.Id);
    }

    private async Task CreateAgentOrOpenUsersAsync()
    {
        // Only the `User` role creates an agent here; every other role, and a null user, is sent
        // to the users page.
        if (_api.User?.Role == UserRole.User) await CreateAgentAsync();
        else await NavigateAsync("Utilisateurs");
    }

    /// <summary>
    /// A blank query matches every agent. A null description or status counts as empty. Matching
    /// ignores case under the current culture, so "act" matches the status "Active".
    /// </summary>
    private static bool AgentMatchesQuery(AgentDto agent, string query) =>
        string.IsNullOrWhiteSpace(query)
        || agent.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
        || (agent.Description ?? "").Contains(query, StringComparison.CurrentCultureIgnoreCase)
        || (agent.Status ?? "").Contains(query, StringComparison.CurrentCultureIgnoreCase);

    private void RenderAgentCards(ResponsiveCardGrid grid, TextBox search)
    {
        // Layout is suspended so that rebuilding all the cards triggers a single layout pass. The
        // previous cards are disposed, so their handles are released.
        grid.SuspendLayout();
        // The controls are copied first because disposing a control removes it from its parent's
        // collection while it is being enumerated.
        foreach (var card in grid.Controls.Cast<Control>().ToArray()) card.Dispose();
        grid.Controls.Clear();
        var query = search.Text.Trim();
        var agents = _knownAgents.Where(agent => AgentMatchesQuery(agent, query)).ToArray();
        foreach (var agent in agents) grid.Controls.Add(AgentProfileCard(agent));
        // The empty message tells "no agents at all" apart from "no agent matches the search".
        if (agents.Length == 0)
            grid.Controls.Add(EmptyLabel(string.IsNullOrWhiteSpace(query) ? "Aucun profil accessible." : "Aucun agent ne correspond à cette recherche."));
        grid.ResumeLayout(true);
    }

    private void ShowAgentDetails(AgentDto agent, string stateText)
    {
        // "g" is the culture's short date plus short time.
        var lastActivity = agent.LastActivity?.ToLocalTime().ToString("g") ?? "Aucune activité enregistrée";
        MessageBox.Show(
            this,
            $"{agent.Name}\r\n\r\n{agent.Description}\r\n\r\nÉtat : {stateText}\r\nModèle : {agent.Model}\r\nCompétences : {agent.SkillCount}\r\nTâches actives : {agent.ActiveTasks}\r\nDernière activité : {lastActivity}",
            "Détails de l’agent",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    private async Task DeleteAgentAsync(AgentDto agent)
    {
        if (MessageBox.Show(this, $"Supprimer le profil « {agent.Name} » ?", "Confirmer", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try
        {
            // The id is escaped so it stays one path segment, and `CancellationToken.None` makes
            // the delete uncancellable.
            await _api.DeleteAsync($"api/agents/{Uri.EscapeDataString(agent.Id)}", CancellationToken.None);
            await NavigateAsync("Mes Agents");
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Suppression du profil impossible");
            // The same hint about group use is shown whatever exception occurred.
            MessageBox.Show(this, "Le profil est peut-être utilisé par un groupe. Supprime d’abord le groupe qui l’utilise.", "Agents", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private AgentDto? FindKnownAgent(string id) => _knownAgents.FirstOrDefault(agent => agent.Id == id);

    private async Task DeleteGroupAsync(AgentGroupDto group, Button delete)
    {
        if (MessageBox.Show(this, $"Supprimer l’équipe « {group.Name} » ?", "Confirmer la suppression", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // The button stays disabled on success because navigation rebuilds the page; it is
        // re-enabled only on failure.
        delete.Enabled = false;
        try
        {
            await _api.DeleteAsync($"api/groups/{Uri.EscapeDataString(group.Id)}", CancellationToken.None);
            await NavigateAsync("Équipes d’agents");
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Suppression du groupe impossible");
            MessageBox.Show(this, "L’équipe n’a pas pu être supprimée. Actualise la liste et réessaie.", "Équipes", MessageBoxButtons.OK, MessageBoxIcon.Error);
            delete.Enabled = true;
        }
    }

    private void AppendStreamedDelta(
        Dictionary<string, (Panel Bubble, Label Text, StringBuilder Content, string Speaker)> streamedBubbles,
        Panel pendingBubble,
        string delta,
        string? agentId,
        string? agentName)
    {
        // Deltas without an agent id share the "assistant" key and fill `pendingBubble`. Each
        // agent id gets its own new bubble, added to `_messages`.
        var key = agentId ?? "assistant";
        if (!streamedBubbles.TryGetValue(key, out var bubble))
        {
            var speaker = string.IsNullOrWhiteSpace(agentName) ? "SMART AI" : agentName;
            var panel = agentId is null ? pendingBubble : MessageBubble("", false, false, speaker);
            if (agentId is not null) _messages.Controls.Add(panel);
            // `Single` throws unless the bubble panel holds exactly one `Label`.
            bubble = (panel, panel.Controls.OfType<Label>().Single(), new StringBuilder(), speaker);
            streamedBubbles.Add(key, bubble);
        }

        // Text accumulates and the whole text is redrawn on each delta: "Bon" then "jour" shows
        // "Bonjour".
        bubble.Content.Append(delta);
        SetSpeechBubbleText(bubble.Bubble, bubble.Text, bubble.Speaker, bubble.Content.ToString());
        _messages.ScrollControlIntoView(bubble.Bubble);
    }

    private void SyncPageContentWidths(FlowLayoutPanel page)
    {
        var width = DesktopNavigation.ComputePageContentWidth(_pageHost.ClientSize.Width, _pageHost.Padding.Horizontal, SystemInformation.VerticalScrollBarWidth, 12);
        foreach (Control control in page.Controls)
        {
            if (control is Button button)
            {
                // Only buttons exactly 150 wide grow to fit their text plus 36, capped at the page
                // width. For example, text 200 wide on a 600-wide page gives a width of 236. A
                // widened button is no longer 150 wide, so later passes skip it.
                if (button.Width == 150)
                {
                    var textWidth = TextRenderer.MeasureText(button.Text, button.Font).Width + 36;
                    button.Width = Math.Min(width, Math.Max(button.Width, textWidth));
                }
            }
            else if (control is not Label)
            {
                if (control is Panel panel && panel.AutoSize)
                {
                    var minimumHeight = panel.MinimumSize.Height;
                    var maximumHeight = panel.MaximumSize.Height;
                    // The minimum width is cleared first when the page is narrower, so the new
                    // maximum never sits below it. Setting the maximum and then the minimum to
                    // `width` pins the AutoSize panel's width while keeping its height limits.
                    if (width < panel.MinimumSize.Width) panel.MinimumSize = new Size(0, minimumHeight);
                    panel.MaximumSize = new Size(width, maximumHeight);
                    panel.MinimumSize = new Size(width, minimumHeight);
                }

                // Labels are left alone; every other control is stretched, and the width is
                // assigned only when it differs.
                if (control.Width != width) control.Width = width;
            }
        }
    }
}
