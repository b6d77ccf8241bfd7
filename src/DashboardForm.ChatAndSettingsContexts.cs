/*
 * Event handlers for the dashboard's settings and chat pages, plus the builder for the password
 * change dialog. Each small context class holds the owning form and the controls one page needs,
 * and its methods are attached as event handlers. Revoking a device deletes it through the API,
 * then either closes the form or reloads Settings. Theme buttons save the chosen theme and repaint
 * the grid, and the password dialog checks its fields locally before calling the API. The chat
 * context switches conversations, places @-mention suggestions near the caret, sends on Enter and
 * shows or hides the sidebar as the width changes.
 */
using System.Net;
using FenveTra.Contracts;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    private sealed partial class DeviceRowContext
    {
        /// <summary>
        /// An async void event handler, so failures in the API call or navigation are caught here,
        /// logged and shown, rather than passed to the caller.
        /// </summary>
        public async void RevokeDevice_Click(object? sender, EventArgs e)
        {
            // Any answer other than Yes cancels with no request, including closing the message
            // box.
            if (MessageBox.Show(page.owner, "Révoquer « " + device.Name + " » ? Ses sessions seront refusées dès la prochaine requête.", "Révoquer l’appareil", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            try
            {
                // The device id is put into the route with the D format specifier.
                await page.owner._api.DeleteAsync($"api/devices/{device.Id:D}", default);
                // Revoking the current device ends this client's own sessions, so the form closes
                // instead of returning to Settings.
                if (device.IsCurrent)
                {
                    MessageBox.Show(page.owner, "Cet appareil est révoqué. L’application va se fermer.", "Session révoquée", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    page.owner.Close();
                    return;
                }
                // Navigating to Settings again shows the page as it stands after the deletion.
                await page.owner.NavigateAsync("Paramètres");
            }
            catch (Exception exception)
            {
                page.owner._logger.Error(exception, "Révocation d’appareil impossible");
                MessageBox.Show(page.owner, "L’appareil n’a pas pu être révoqué.", "Sécurité", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
    /// <summary>
    /// One instance per theme button, tying the button to the settings page and to the theme name
    /// it selects.
    /// </summary>
    private sealed class ThemeButtonContext
    {
        public SettingsPageContext page;
        public string themeName;
        public void ThemeButton_Click(object? sender, EventArgs e)
        {
            // The theme is set in memory before the try, so if Save throws the value stays changed
            // but ApplyTheme and the repaint are skipped.
            page.owner._preferences.Theme = themeName;
            try
            {
                page.owner._preferences.Save();
                page.owner.ApplyTheme();
                // The loop casts every child of the grid to Button; a control of another type
                // would throw, and the catch below would log it. Each button is drawn in the
                // palette named by its own Tag.
                foreach (Button control in page.themeGrid.Controls)
                {
                    ThemePalette palette = ResolveThemePalette((string?)control.Tag);
                    control.BackColor = palette.Surface;
                    control.ForeColor = palette.Text;
                    // Only the button whose Tag equals the saved theme gets the accent border. For
                    // example, after clicking a theme, that button is outlined in its accent
                    // colour and the others in their border colours.
                    control.FlatAppearance.BorderColor = (control.Tag as string) == page.owner._preferences.Theme ? palette.Accent : palette.Border;
                }
            }
            catch (Exception exception)
            {
                page.owner._logger.Error(exception, "Enregistrement des préférences impossible");
            }
        }
    }
    /// <summary>
    /// Fields are filled by ShowPasswordChangeDialog before the dialog is shown, so the handlers
    /// can assume they are set.
    /// </summary>
    private sealed class PasswordDialogContext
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
        public async void Save_Clicked(object? sender, EventArgs e)
        {
            // The rules are checked in order and only the first failure is shown. An 11-character
            // password gets the length message even when the confirmation also differs.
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
                // Both buttons are disabled while the request is pending, so the form cannot be
                // submitted twice or cancelled midway.
                save.Enabled = false;
                cancel.Enabled = false;
                feedback.Text = "Enregistrement et révocation des anciennes sessions…";
                try
                {
                    // The confirmation is sent too, alongside the current and new passwords.
                    await owner._api.ChangePasswordAsync(new ChangePasswordRequest(current.Text, next.Text, confirmation.Text), default);
                    // Setting DialogResult to OK makes ShowDialog return OK, which is the only
                    // path where ShowPasswordChangeDialog returns true.
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                }
                catch (Exception exception)
                {
                    owner._logger.Error(exception, "Changement du mot de passe impossible");
                    // Only an HTTP 400 gets the wrong-password message; any other exception,
                    // including network failures, gets the generic retry message.
                    feedback.Text = exception is HttpRequestException ex && ex.StatusCode == HttpStatusCode.BadRequest ? "Le mot de passe actuel est incorrect ou les nouveaux champs ont été refusés." : "Le changement a échoué. Vérifiez la connexion et réessayez.";
                    // Re-enabling the buttons after a failure lets the user correct the fields and
                    // try again.
                    save.Enabled = true;
                    cancel.Enabled = true;
                }
            }
        }
        /// <summary>
        /// The caption goes on the given row and the input on the row below, so the callers use
        /// rows 1, 3 and 5 to fill rows 1 to 6 in pairs.
        /// </summary>
        public void AddField(string caption, TextBox input, int row)
        {
            input.BackColor = Color.FromArgb(250, 252, 251);
            input.ForeColor = LightInk;
            input.BorderStyle = BorderStyle.FixedSingle;
            layout.Controls.Add(new Label
            {
                Text = caption,
                Dock = DockStyle.Fill,
                ForeColor = LightMuted,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
            }, 0, row);
            layout.Controls.Add(input, 0, row + 1);
        }
    }
    /// <summary>
    /// Shared state for the chat page's handlers: the owning form, the mention list and menu, the
    /// composer parts used for placement, and the split layout.
    /// </summary>
    private sealed class ChatPageContext
    {
        public DashboardForm owner;
        public ListBox mentionSuggestions;
        public ContextMenuStrip mentionMenu;
        public Button mentionButton;
        /// <summary>
        /// Set by InsertMention while it rewrites the text, so that the change events do not reopen
        /// the suggestion list.
        /// </summary>
        public bool suppressMentionRefresh;
        public Panel composer;
        public FlowLayoutPanel toolbar;
        public FlowLayoutPanel attachmentBar;
        public SplitContainer layout;
        public async void ConversationPicker_SelectionChanged(object? sender, EventArgs e)
        {
            // Selection changes are ignored while the list is being refilled, when the same
            // conversation is picked again, or while a reply is in progress (_chatCancellation is
            // set).
            if (owner._refreshingConversationList || owner._conversationPicker.SelectedValue is not string conversationId || conversationId == owner._conversationId || owner._chatCancellation != null)
            {
                return;
            }
            await owner.SwitchConversationAsync(conversationId);
        }
        public void RefreshConversations(object? sender, EventArgs e)
        {
            owner.RefreshConversationList();
        }
        public void ConversationList_DrawItem(object? sender, DrawItemEventArgs e)
        {
            owner.DrawConversationItem(e);
        }
        public void MentionButton_Click(object? sender, EventArgs e)
        {
            mentionSuggestions.Hide();
            // The full mention menu opens just below the button, and the inline suggestion list is
            // hidden so the two are never shown together.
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
            (string Text, int CaretPosition) edit;
            int mentionStart;
            string query;
            // If the caret is inside an active @query, that query is replaced with the agent's
            // name; otherwise the name is inserted at the caret, replacing any selected text.
            edit = ChatMentionTextComposer.TryGetActiveQuery(owner._messageInput.Text, selectionStart, out mentionStart, out query) ? ChatMentionTextComposer.CompleteQuery(owner._messageInput.Text, mentionStart, selectionStart, agent.Name) : ChatMentionTextComposer.Insert(owner._messageInput.Text, selectionStart, owner._messageInput.SelectionLength, agent.Name);
            mentionSuggestions.Hide();
            mentionMenu.Close();
            // Assigning Text raises the change event, which would call RefreshMentionSuggestions
            // and could show the list again.
            suppressMentionRefresh = true;
            owner._messageInput.Text = edit.Text;
            owner._messageInput.SelectionStart = edit.CaretPosition;
            owner._messageInput.SelectionLength = 0;
            suppressMentionRefresh = false;
            owner._messageInput.Focus();
        }
        public void RefreshMentionSuggestions()
        {
            // Suggestions appear only while the input has focus, so programmatic text changes
            // elsewhere do not show them.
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
            // At most 8 names are kept, and each is mapped back to the first agent whose name
            // matches ignoring case.
            AgentDto[] matches = (from name in ChatMentionTextComposer.FilterSuggestions(query, owner._knownAgents.Select(agent => agent.Name), 8)
                                  select owner._knownAgents.First(agent => agent.Name.Equals(name, StringComparison.OrdinalIgnoreCase))).ToArray();
            if (matches.Length == 0)
            {
                mentionSuggestions.Hide();
                return;
            }
            mentionSuggestions.BeginUpdate();
            mentionSuggestions.Items.Clear();
            foreach (AgentDto item in matches)
            {
                mentionSuggestions.Items.Add(new ChatMentionSuggestion(item, item.Icon + "  " + item.Name));
            }
            mentionSuggestions.SelectedIndex = 0;
            // The visible height is capped at 6 rows, plus 2 pixels for the border. With 8 matches
            // and ItemHeight 20, Height is 6*20+2 = 122 and the list scrolls.
            mentionSuggestions.Height = Math.Min(6, matches.Length) * mentionSuggestions.ItemHeight + 2;
            Point caret = owner._messageInput.GetPositionFromCharIndex(owner._messageInput.SelectionStart);
            // Takes the point one font height below the caret's line, converts it to screen
            // coordinates, then to composer coordinates.
            Point caretOnScreen = owner._messageInput.PointToScreen(new Point(caret.X, caret.Y + owner._messageInput.Font.Height));
            Point caretInComposer = composer.PointToClient(caretOnScreen);
            // Width is the composer width minus 16, kept between 220 and 460. A 600-pixel composer
            // gives 460, and a 300-pixel one gives 284.
            int width = Math.Min(460, Math.Max(220, composer.ClientSize.Width - 16));
            mentionSuggestions.Width = width;
            // The list may not rise above the toolbar and attachment bar, nor end past the
            // composer's bottom. Max keeps the range valid when the composer is too short.
            int minimumTop = composer.Padding.Top + toolbar.Height + attachmentBar.Height + 4;
            int maximumTop = Math.Max(minimumTop, composer.ClientSize.Height - mentionSuggestions.Height - 4);
            // The list sits above the caret line, its bottom 4 pixels over it, with X clamped to
            // keep 8 pixels from both composer edges.
            mentionSuggestions.Location = new Point(Math.Clamp(caretInComposer.X, 8, Math.Max(8, composer.ClientSize.Width - width - 8)), Math.Clamp(caretInComposer.Y - mentionSuggestions.Height - 4, minimumTop, maximumTop));
            mentionSuggestions.EndUpdate();
            mentionSuggestions.Visible = true;
            mentionSuggestions.BringToFront();
        }
        public void MentionSuggestions_DrawItem(object? sender, DrawItemEventArgs e)
        {
            // DrawItem can be raised with an index of -1, for example when the list is empty, so
            // out-of-range indexes draw nothing.
            if (e.Index < 0 || e.Index >= mentionSuggestions.Items.Count)
            {
                return;
            }
            using SolidBrush brush = new((e.State & DrawItemState.Selected) != 0 ? Color.FromArgb(229, 245, 236) : Color.White);
            e.Graphics.FillRectangle(brush, e.Bounds);
            if (mentionSuggestions.Items[e.Index] is ChatMentionSuggestion chatMentionSuggestion)
            {
                // Shrinking the bounds by 10 pixels on each side gives the label horizontal
                // padding; long labels end with an ellipsis.
                TextRenderer.DrawText(e.Graphics, chatMentionSuggestion.Label, mentionSuggestions.Font, Rectangle.Inflate(e.Bounds, -10, 0), ChatText, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            }
            e.DrawFocusRectangle();
        }
        public void MentionSuggestions_MouseClick(object? sender, MouseEventArgs e)
        {
            // IndexFromPoint returns a negative value when the click is not on an item, so those
            // clicks are ignored.
            int index = mentionSuggestions.IndexFromPoint(e.Location);
            if (e.Button == MouseButtons.Left && index >= 0 && mentionSuggestions.Items[index] is ChatMentionSuggestion chatMentionSuggestion)
            {
                InsertMention(chatMentionSuggestion.Agent);
            }
        }
        public void MessageInput_Changed(object? sender, EventArgs e)
        {
            RefreshMentionSuggestions();
        }
        public void MessageInput_MouseChanged(object? sender, MouseEventArgs e)
        {
            RefreshMentionSuggestions();
        }
        public async void MessageInput_KeyDown(object? sender, KeyEventArgs e)
        {
            // While suggestions are shown, Up, Down, Enter and Escape act on the list instead of
            // the text box.
            if (mentionSuggestions.Visible && mentionSuggestions.Items.Count > 0)
            {
                if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
                {
                    int step = e.KeyCode == Keys.Down ? 1 : -1;
                    int current = mentionSuggestions.SelectedIndex < 0 ? 0 : mentionSuggestions.SelectedIndex;
                    // Selection wraps around: with 5 items, Up from index 0 gives (0 - 1 + 5) % 5
                    // = 4.
                    mentionSuggestions.SelectedIndex = (current + step + mentionSuggestions.Items.Count) % mentionSuggestions.Items.Count;
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    return;
                }
                // Enter picks the highlighted suggestion, or the first one if none is selected;
                // Shift+Enter falls through.
                if (e.KeyCode == Keys.Return && !e.Shift)
                {
                    int selected = mentionSuggestions.SelectedIndex < 0 ? 0 : mentionSuggestions.SelectedIndex;
                    if (mentionSuggestions.Items[selected] is ChatMentionSuggestion chatMentionSuggestion)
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
            // Only plain Enter sends; every other key, including Shift+Enter, is left to the text
            // box.
            if (e.KeyCode != Keys.Return || e.Shift)
            {
                return;
            }
            // SuppressKeyPress stops the Enter from also being typed into the message.
            e.SuppressKeyPress = true;
            e.Handled = true;
            await owner.SendChatAsync();
        }
        public async void SendButton_Click(object? sender, EventArgs e)
        {
            await owner.SendChatAsync();
        }
        public void DictationButton_Click(object? sender, EventArgs e)
        {
            owner.ToggleDictation();
        }
        public async void StopButton_Click(object? sender, EventArgs e)
        {
            await owner.StopChatAsync();
        }
        public void UpdateSidebarLayout()
        {
            if (layout.IsDisposed || layout.ClientSize.Width <= 0)
            {
                return;
            }
            // Below the width threshold the sidebar is collapsed and the compact conversation
            // picker is shown instead.
            bool showSidebar = DesktopLayoutMetrics.ShowConversationSidebar(layout.ClientSize.Width);
            owner._conversationPicker.Visible = !showSidebar;
            owner._activeConversationLabel.Visible = showSidebar;
            if (!showSidebar)
            {
                // Minimum sizes are reset to 0 before collapsing, so a narrow width cannot
                // conflict with the 220 and 520 minimums.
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
            // At a width of 1000 with a 4-pixel splitter, the maximum is 1000 - 520 - 4 = 476, so
            // the distance is 252. At a width of 700 the raw maximum of 176 is raised to 220, and
            // the distance becomes 220.
            int maximumDistance = Math.Max(layout.Panel1MinSize, layout.ClientSize.Width - layout.Panel2MinSize - layout.SplitterWidth);
            // The splitter is reset to 252 (or the clamped value) on every layout update,
            // including each resize.
            layout.SplitterDistance = Math.Clamp(252, layout.Panel1MinSize, maximumDistance);
            // The conversation list is refreshed each time the sidebar is shown, after the
            // splitter is set.
            owner.RefreshConversationList();
        }
        public void Layout_Resize(object? sender, EventArgs e)
        {
            UpdateSidebarLayout();
        }
    }
    private sealed partial class DeviceRowContext
    {
        /// <summary>
        /// The settings page and device for one device row, used by RevokeDevice_Click.
        /// </summary>
        public SettingsPageContext page;
        public DeviceDto device;
    }

    /// <summary>
    /// The password change dialog built on PasswordDialogContext: true only once the server has
    /// accepted the new password (the session is then replaced by the one it returns).
    /// </summary>
    private bool ShowPasswordChangeDialog()
    {
        // The context is created first and its control fields are filled before ShowDialog, since
        // the handlers read them.
        var context = new PasswordDialogContext { owner = this };
        // The using declaration disposes the dialog once ShowDialog has returned and the result
        // has been read.
        using var dialog = context.dialog = new Form { Text = "Changer le mot de passe", StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, ClientSize = new Size(470, 370), BackColor = Color.White, Font = new Font("Segoe UI", 9.5f) };
        // Nine rows: the title, three caption and input pairs, a stretching feedback row and the
        // button row.
        context.layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 1, RowCount = 9, BackColor = Color.White };
        foreach (var height in new[] { 32f, 24f, 42f, 24f, 42f, 24f, 42f }) context.layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        context.layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        context.layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        context.layout.Controls.Add(new Label { Text = "Changer le mot de passe", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 13, FontStyle.Bold), ForeColor = LightInk, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        context.current = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, PlaceholderText = "Mot de passe actuel" };
        context.next = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, PlaceholderText = "12 à 128 caractères" };
        context.confirmation = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, PlaceholderText = "Répéter le nouveau mot de passe" };
        context.AddField("Mot de passe actuel", context.current, 1);
        context.AddField("Nouveau mot de passe", context.next, 3);
        context.AddField("Confirmation", context.confirmation, 5);
        context.feedback = new Label { Dock = DockStyle.Fill, ForeColor = Color.FromArgb(166, 57, 48), TextAlign = ContentAlignment.MiddleLeft };
        // Right-to-left flow puts Save, the first control added, at the far right with Cancel to
        // its left.
        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, BackColor = Color.White };
        context.save = MakeActionButton("Enregistrer", context.Save_Clicked);
        context.save.BackColor = LightGreen;
        // Cancel's DialogResult closes the modal dialog with Cancel without any handler.
        context.cancel = new Button { Text = "Annuler", Width = 100, Height = 40, DialogResult = DialogResult.Cancel };
        row.Controls.Add(context.save);
        row.Controls.Add(context.cancel);
        context.layout.Controls.Add(context.feedback, 0, 7);
        context.layout.Controls.Add(row, 0, 8);
        dialog.Controls.Add(context.layout);
        // Enter triggers Save_Clicked through AcceptButton, and Escape triggers Cancel through
        // CancelButton.
        dialog.AcceptButton = context.save;
        dialog.CancelButton = context.cancel;
        return dialog.ShowDialog(this) == DialogResult.OK;
    }
}
