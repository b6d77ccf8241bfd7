using System.Net;
using FenveTra.Contracts;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    private sealed partial class dv
    {
        public async void RevokeDevice_Click(object? sender, EventArgs e)
        {
            if (MessageBox.Show(aok.aoe, "Révoquer « " + device.Name + " » ? Ses sessions seront refusées dès la prochaine requête.", "Révoquer l’appareil", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            try
            {
                await aok.aoe._api.DeleteAsync($"api/devices/{device.Id:D}", default);
                // Revoking the current device also invalidates this session, so the app closes
                // instead of reloading settings with a refused session.
                if (device.IsCurrent)
                {
                    MessageBox.Show(aok.aoe, "Cet appareil est révoqué. L’application va se fermer.", "Session révoquée", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    aok.aoe.Close();
                    return;
                }
                // Reloading the settings page refreshes the device list without the revoked entry.
                await aok.aoe.NavigateAsync("Paramètres");
            }
            catch (Exception exception)
            {
                aok.aoe._logger.Error(exception, "Révocation d’appareil impossible");
                MessageBox.Show(aok.aoe, "L’appareil n’a pas pu être révoqué.", "Sécurité", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
    private sealed class dx
    {
        public du parent;
        public string themeName;
        public void ThemeButton_Click(object? state, EventArgs e)
        {
            // The theme is set before saving; if saving throws, the in-memory preference keeps the
            // new value but the theme is not applied.
            parent.aoe._preferences.Theme = themeName;
            try
            {
                parent.aoe._preferences.Save();
                parent.aoe.ApplyTheme();
                foreach (Button control in parent.themeGrid.Controls)
                {
                    ThemePalette palette = DashboardForm.ResolveThemePalette((string?)control.Tag);
                    control.BackColor = palette.Surface;
                    control.ForeColor = palette.Text;
                    // Every theme button is repainted in its own palette, and only the chosen
                    // theme gets the accent border.
                    control.FlatAppearance.BorderColor = (control.Tag as string) == parent.aoe._preferences.Theme ? palette.Accent : palette.Border;
                }
            }
            catch (Exception exception)
            {
                parent.aoe._logger.Error(exception, "Enregistrement des préférences impossible");
            }
        }
    }
    private sealed class dy
    {
        public DashboardForm owner;
        public Form dialog;
        public TableLayoutPanel layout;
        public TextBox next;
        public Label feedback;
        public TextBox confirmation;
        public TextBox current;
        public Button save;
        public Button cancel;
        public async void Save_Clicked(object? x, EventArgs e)
        {
            // Checks run in order: length of 12 to 128, then the confirmation matches exactly,
            // then the new password differs from the current one.
            if (next.Text.Length < 12 || next.Text.Length > 128)
            {
                feedback.Text = "Le nouveau mot de passe doit contenir de 12 à 128 caractères.";
            }
            else if (!string.Equals(next.Text, confirmation.Text, StringComparison.Ordinal))
            {
                feedback.Text = "Les deux nouveaux mots de passe ne correspondent pas.";
            }
            else if (string.Equals(current.Text, next.Text, StringComparison.Ordinal))
            {
                feedback.Text = "Choisissez un mot de passe différent de l’actuel.";
            }
            else
            {
                // Both buttons are disabled during the request so the dialog can't be resubmitted
                // or closed halfway; they are re-enabled only on failure.
                save.Enabled = false;
                cancel.Enabled = false;
                feedback.Text = "Enregistrement et révocation des anciennes sessions…";
                try
                {
                    await owner._api.ChangePasswordAsync(new ChangePasswordRequest(current.Text, next.Text, confirmation.Text), default);
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                }
                catch (Exception exception)
                {
                    owner._logger.Error(exception, "Changement du mot de passe impossible");
                    // A 400 response means the server refused the current password or the new
                    // fields; any other failure is reported as a connection problem.
                    feedback.Text = ((exception is HttpRequestException ex && ex.StatusCode == HttpStatusCode.BadRequest) ? "Le mot de passe actuel est incorrect ou les nouveaux champs ont été refusés." : "Le changement a échoué. Vérifiez la connexion et réessayez.");
                    save.Enabled = true;
                    cancel.Enabled = true;
                }
            }
        }
        public void AddField(string caption, TextBox input, int row)
        {
            input.BackColor = Color.FromArgb(250, 252, 251);
            input.ForeColor = DashboardForm.LightInk;
            input.BorderStyle = BorderStyle.FixedSingle;
            layout.Controls.Add(new Label
            {
                Text = caption,
                Dock = DockStyle.Fill,
                ForeColor = DashboardForm.LightMuted,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
            }, 0, row);
            // Each field takes two rows: the caption at row, the input at row + 1.
            layout.Controls.Add(input, 0, row + 1);
        }
    }
    private sealed partial class ef
    {
        public DashboardForm owner;
        public ListBox mentionSuggestions;
        public ContextMenuStrip mentionMenu;
        public Button mentionButton;
        public bool suppressMentionRefresh;
        public Panel composer;
        public FlowLayoutPanel toolbar;
        public FlowLayoutPanel attachmentBar;
        public SplitContainer layout;
        public async void ConversationPicker_SelectionChanged(object? x, EventArgs e)
        {
            // Ignored while the list is being rebuilt, when the current conversation is
            // reselected, or while a reply is still streaming, so a switch never interrupts an
            // active chat.
            if (owner._refreshingConversationList || owner._conversationPicker.SelectedValue is not string conversationId || conversationId == owner._conversationId || owner._chatCancellation != null)
            {
                return;
            }
            await owner.SwitchConversationAsync(conversationId);
        }
        public void RefreshConversations(object? x, EventArgs e)
        {
            owner.RefreshConversationList();
        }
        public void ConversationList_DrawItem(object? sender, DrawItemEventArgs e)
        {
            owner.DrawConversationItem(e);
        }
        public void MentionButton_Click(object? x, EventArgs e)
        {
            mentionSuggestions.Hide();
            mentionMenu.Show(mentionButton, new Point(0, mentionButton.Height));
        }
        public void AttachButton_Click(object? sender, EventArgs e)
        {
            owner.ChooseChatAttachments();
        }
        public void InsertMention(AgentDto agent)
        {
            if (owner._messageInput == null)
            {
                return;
            }
            int selectionStart = owner._messageInput.SelectionStart;
            (string, int) tuple;
            int index;
            string text;
            // If the caret sits inside an unfinished mention query, that query is replaced by the
            // full name; otherwise the name is inserted at the caret, replacing any selected text.
            tuple = (ChatMentionTextComposer.TryGetActiveQuery(owner._messageInput.Text, selectionStart, out index, out text) ? ChatMentionTextComposer.CompleteQuery(owner._messageInput.Text, index, selectionStart, agent.Name) : ChatMentionTextComposer.Insert(owner._messageInput.Text, selectionStart, owner._messageInput.SelectionLength, agent.Name));
            mentionSuggestions.Hide();
            mentionMenu.Close();
            // Setting Text and SelectionStart raises change events that would call
            // RefreshMentionSuggestions; the flag stops it from reopening the list just closed.
            suppressMentionRefresh = true;
            owner._messageInput.Text = tuple.Item1;
            owner._messageInput.SelectionStart = tuple.Item2;
            owner._messageInput.SelectionLength = 0;
            suppressMentionRefresh = false;
            owner._messageInput.Focus();
        }
        public void RefreshMentionSuggestions()
        {
            // Suggestions are shown only while the input has focus and no mention is being
            // inserted programmatically.
            if (suppressMentionRefresh || owner._messageInput == null || !owner._messageInput.Focused)
            {
                return;
            }
            int start;
            string query;
            if (!ChatMentionTextComposer.TryGetActiveQuery(owner._messageInput.Text, owner._messageInput.SelectionStart, out start, out query))
            {
                mentionSuggestions.Hide();
                return;
            }
            // FilterSuggestions returns at most 8 names; each is mapped back to the first agent
            // with a case-insensitive name match, so duplicate names resolve to the same agent.
            AgentDto[] array = (from name in ChatMentionTextComposer.FilterSuggestions(query, owner._knownAgents.Select((AgentDto agent) => agent.Name), 8)
                                select owner._knownAgents.First((AgentDto agent) => agent.Name.Equals(name, StringComparison.OrdinalIgnoreCase))).ToArray();
            if (array.Length == 0)
            {
                mentionSuggestions.Hide();
                return;
            }
            mentionSuggestions.BeginUpdate();
            mentionSuggestions.Items.Clear();
            AgentDto[] array2 = array;
            foreach (AgentDto item in array2)
            {
                mentionSuggestions.Items.Add(new ChatMentionSuggestion(item, item.Icon + "  " + item.Name));
            }
            mentionSuggestions.SelectedIndex = 0;
            // The list grows to at most 6 visible rows; with more matches it scrolls. The extra 2
            // pixels leave room for the border.
            mentionSuggestions.Height = Math.Min(6, array.Length) * mentionSuggestions.ItemHeight + 2;
            Point positionFromCharIndex = owner._messageInput.GetPositionFromCharIndex(owner._messageInput.SelectionStart);
            Point point = owner._messageInput.PointToScreen(new Point(positionFromCharIndex.X, positionFromCharIndex.Y + owner._messageInput.Font.Height));
            Point point2 = composer.PointToClient(point);
            // Width follows the composer minus 16 pixels of margin, held between 220 and 460: an
            // 800-pixel composer gives 460, a 200-pixel one gives 220.
            int num = Math.Min(460, Math.Max(220, composer.ClientSize.Width - 16));
            mentionSuggestions.Width = num;
            // Lowest allowed top edge: below the composer padding, toolbar and attachment bar, so
            // the list never covers them.
            int num2 = composer.Padding.Top + toolbar.Height + attachmentBar.Height + 4;
            int val = Math.Max(num2, composer.ClientSize.Height - mentionSuggestions.Height - 4);
            // The list opens above the caret line, 4 pixels clear of it, and is clamped so it
            // stays 8 pixels inside the composer horizontally and between the toolbar area and the
            // bottom edge vertically.
            mentionSuggestions.Location = new Point(Math.Clamp(point2.X, 8, Math.Max(8, composer.ClientSize.Width - num - 8)), Math.Clamp(point2.Y - mentionSuggestions.Height - 4, num2, val));
            mentionSuggestions.EndUpdate();
            mentionSuggestions.Visible = true;
            mentionSuggestions.BringToFront();
        }
        public void MentionSuggestions_DrawItem(object? x, DrawItemEventArgs e)
        {
            // Draw requests can arrive with index -1 or after the items changed, so out-of-range
            // indices are skipped.
            if (e.Index < 0 || e.Index >= mentionSuggestions.Items.Count)
            {
                return;
            }
            using SolidBrush brush = new((e.State & DrawItemState.Selected) != 0 ? Color.FromArgb(229, 245, 236) : Color.White);
            e.Graphics.FillRectangle(brush, e.Bounds);
            if (mentionSuggestions.Items[e.Index] is ChatMentionSuggestion chatMentionSuggestion)
            {
                TextRenderer.DrawText(e.Graphics, chatMentionSuggestion.Label, mentionSuggestions.Font, Rectangle.Inflate(e.Bounds, -10, 0), DashboardForm.ChatText, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            }
            e.DrawFocusRectangle();
        }
        public void MentionSuggestions_MouseClick(object? x, MouseEventArgs e)
        {
            int num = mentionSuggestions.IndexFromPoint(e.Location);
            if (e.Button == MouseButtons.Left && num >= 0 && mentionSuggestions.Items[num] is ChatMentionSuggestion chatMentionSuggestion)
            {
                InsertMention(chatMentionSuggestion.Agent);
            }
        }
        public void MessageInput_Changed(object? x, EventArgs e)
        {
            RefreshMentionSuggestions();
        }
        public void MessageInput_MouseChanged(object? x, MouseEventArgs e)
        {
            RefreshMentionSuggestions();
        }
        public async void MessageInput_KeyDown(object? x, KeyEventArgs e)
        {
            if (mentionSuggestions.Visible && mentionSuggestions.Items.Count > 0)
            {
                if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
                {
                    int num2 = ((e.KeyCode == Keys.Down) ? 1 : (-1));
                    // No selection counts as index 0, so the first Up or Down moves relative to
                    // the top item.
                    int num3 = ((mentionSuggestions.SelectedIndex < 0) ? 0 : mentionSuggestions.SelectedIndex);
                    // Wraps around in both directions: adding Items.Count before the modulo keeps
                    // Up on the first item from going negative, so 0 + -1 + 5 = 4 selects the last
                    // of five.
                    mentionSuggestions.SelectedIndex = (num3 + num2 + mentionSuggestions.Items.Count) % mentionSuggestions.Items.Count;
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }
                // While suggestions are open, Enter picks the highlighted agent instead of
                // sending, and the key press is swallowed so no newline reaches the text box.
                if (e.KeyCode == Keys.Return && !e.Shift)
                {
                    int num4 = ((mentionSuggestions.SelectedIndex < 0) ? 0 : mentionSuggestions.SelectedIndex);
                    if (mentionSuggestions.Items[num4] is ChatMentionSuggestion chatMentionSuggestion)
                    {
                        InsertMention(chatMentionSuggestion.Agent);
                    }
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }
                if (e.KeyCode == Keys.Escape)
                {
                    mentionSuggestions.Hide();
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }
            }
            if (e.KeyCode != Keys.Return || e.Shift)
            {
                return;
            }
            // Plain Enter sends the message instead of inserting a newline; Shift+Enter falls
            // through to the text box and keeps its default behaviour.
            e.SuppressKeyPress = true;
            e.Handled = true;
            await owner.SendChatAsync();
        }
        public async void SendButton_Click(object? x, EventArgs e)
        {
            await owner.SendChatAsync();
        }
        public void DictationButton_Click(object? x, EventArgs e)
        {
            owner.ToggleDictation();
        }
        public async void StopButton_Click(object? x, EventArgs e)
        {
            await owner.StopChatAsync();
        }
        public void UpdateSidebarLayout()
        {
            if (layout.IsDisposed || layout.ClientSize.Width <= 0)
            {
                return;
            }
            // Below the width threshold the sidebar collapses and the compact picker takes its
            // place; above it the sidebar shows with a label for the active conversation.
            bool num = DesktopLayoutMetrics.ShowConversationSidebar(layout.ClientSize.Width);
            owner._conversationPicker.Visible = !num;
            owner._activeConversationLabel.Visible = num;
            if (!num)
            {
                // Minimum sizes are reset before collapsing so a narrow window cannot break the
                // split container's size rules.
                layout.Panel1MinSize = 0;
                layout.Panel2MinSize = 0;
                layout.Panel1Collapsed = true;
                return;
            }
            layout.Panel1MinSize = 220;
            layout.Panel2MinSize = 520;
            if (layout.Panel1Collapsed)
            {
                layout.Panel1Collapsed = false;
            }
            // Largest splitter position that still leaves Panel2 its 520 pixels, never less than
            // Panel1's 220 minimum.
            int num2 = Math.Max(layout.Panel1MinSize, layout.ClientSize.Width - layout.Panel2MinSize - layout.SplitterWidth);
            // The sidebar aims for 252 pixels but shrinks toward 220 when the window is too narrow
            // for that and the 520-pixel chat area.
            layout.SplitterDistance = Math.Clamp(252, layout.Panel1MinSize, num2);
            owner.RefreshConversationList();
        }
        public void Layout_Resize(object? x, EventArgs e)
        {
            UpdateSidebarLayout();
        }
    }
    private sealed partial class dv
    {
        public du aok;
        public DeviceDto device;
    }

    /// <summary>
    /// The password change dialog built on dy: true only once the server has accepted the new
    /// password (the session is then replaced by the one it returns).
    /// </summary>
    private bool ShowPasswordChangeDialog()
    {
        var form = new dy { owner = this };
        using var dialog = form.dialog = new Form { Text = "Changer le mot de passe", StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, ClientSize = new Size(470, 370), BackColor = Color.White, Font = new Font("Segoe UI", 9.5f) };
        form.layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 1, RowCount = 9, BackColor = Color.White };
        foreach (var height in new[] { 32f, 24f, 42f, 24f, 42f, 24f, 42f }) form.layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        form.layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        form.layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        form.layout.Controls.Add(new Label { Text = "Changer le mot de passe", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 13, FontStyle.Bold), ForeColor = LightInk, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        form.current = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, PlaceholderText = "Mot de passe actuel" };
        form.next = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, PlaceholderText = "12 à 128 caractères" };
        form.confirmation = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, PlaceholderText = "Répéter le nouveau mot de passe" };
        form.AddField("Mot de passe actuel", form.current, 1);
        form.AddField("Nouveau mot de passe", form.next, 3);
        form.AddField("Confirmation", form.confirmation, 5);
        form.feedback = new Label { Dock = DockStyle.Fill, ForeColor = Color.FromArgb(166, 57, 48), TextAlign = ContentAlignment.MiddleLeft };
        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, BackColor = Color.White };
        form.save = MakeActionButton("Enregistrer", form.Save_Clicked);
        form.save.BackColor = LightGreen;
        form.cancel = new Button { Text = "Annuler", Width = 100, Height = 40, DialogResult = DialogResult.Cancel };
        row.Controls.Add(form.save);
        row.Controls.Add(form.cancel);
        form.layout.Controls.Add(form.feedback, 0, 7);
        form.layout.Controls.Add(row, 0, 8);
        dialog.Controls.Add(form.layout);
        dialog.AcceptButton = form.save;
        dialog.CancelButton = form.cancel;
        return dialog.ShowDialog(this) == DialogResult.OK;
    }
}
