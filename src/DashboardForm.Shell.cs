using System.Drawing.Drawing2D;
using System.Text.Json;

namespace FenveTra.Desktop;

/// <summary>
/// The colours of one theme. "Clair" keeps the client's original green-and-white look; "Sombre" is
/// its dark variant. Dark tells painters to strengthen translucent accents.
/// </summary>
internal sealed record ThemePalette
{
    public string Name { get; init; } = "";
    public bool Dark { get; init; }
    public Color Paper { get; init; }
    public Color Surface { get; init; }
    public Color Text { get; init; }
    public Color Muted { get; init; }
    public Color Accent { get; init; }
    public Color AccentSoft { get; init; }
    public Color Border { get; init; }
    public Color Green { get; init; }
    public Color Sidebar { get; init; }
    public Color SidebarSurface { get; init; }
    public Color SidebarHover { get; init; }
    public Color SidebarText { get; init; }
    public Color SidebarMuted { get; init; }
    public Color ChatCanvas { get; init; }
    public Color ChatSurface { get; init; }
    public Color ChatText { get; init; }
    public Color ChatMuted { get; init; }
    public Color ChatAccent { get; init; }
    public Color ChatBorder { get; init; }
    public Color ChatUserBubble { get; init; }
    public Color LoadError { get; init; }
}

public sealed partial class DashboardForm : Form
{
    private static readonly ThemePalette LightPalette = new()
    {
        Name = "Clair",
        Dark = false,
        Paper = C(0xF5F8F6),
        Surface = Color.White,
        Text = C(0x182B24),
        Muted = C(0x5C6963),
        Accent = C(0x187E59),
        AccentSoft = C(0xE1F3E8),
        Border = C(0xDCE5DF),
        Green = C(0x187E59),
        Sidebar = C(0x12261F),
        SidebarSurface = C(0x1F4136),
        SidebarHover = C(0x295B46),
        SidebarText = C(0xF1F7F4),
        SidebarMuted = C(0x91CDB2),
        ChatCanvas = C(0xFAFCFB),
        ChatSurface = Color.White,
        ChatText = DesktopChatTheme.Text,
        ChatMuted = C(0x5C6963),
        ChatAccent = DesktopChatTheme.Accent,
        ChatBorder = C(0xDCE5DF),
        ChatUserBubble = DesktopChatTheme.UserBubble,
        LoadError = C(0xFFF6F3)
    };

    private static readonly ThemePalette DarkPalette = new()
    {
        Name = "Sombre",
        Dark = true,
        Paper = C(0x111820),
        Surface = C(0x1B242E),
        Text = C(0xE6EDF3),
        Muted = C(0x9AA7B5),
        Accent = C(0x4CBE8C),
        AccentSoft = C(0x1E3C32),
        Border = C(0x374659),
        Green = C(0x5FCB9A),
        Sidebar = C(0x0B1117),
        SidebarSurface = C(0x1A2C26),
        SidebarHover = C(0x24463A),
        SidebarText = C(0xE6EDF3),
        SidebarMuted = C(0x7FB79E),
        ChatCanvas = C(0x151D26),
        ChatSurface = C(0x1E2833),
        ChatText = C(0xE6EDF3),
        ChatMuted = C(0x9AA7B5),
        ChatAccent = C(0xF0915F),
        ChatBorder = C(0x374659),
        ChatUserBubble = C(0x3A2A22),
        LoadError = C(0x3A2326)
    };

    // Static because field initialisers and static painters read the colours before any instance
    // exists; ApplyTheme switches it to the palette of the saved preference.
    private static ThemePalette _activePalette = LightPalette;

    private static Color Paper => _activePalette.Paper;
    private static Color Ink => _activePalette.Text;
    private static Color Muted => _activePalette.Muted;
    private static Color Green => _activePalette.Green;
    private static Color Sidebar => _activePalette.Sidebar;
    private static Color SidebarSurface => _activePalette.SidebarSurface;
    private static Color SidebarHover => _activePalette.SidebarHover;
    private static Color SidebarText => _activePalette.SidebarText;
    private static Color SidebarMuted => _activePalette.SidebarMuted;
    private static Color ChatCanvas => _activePalette.ChatCanvas;
    private static Color ChatSurface => _activePalette.ChatSurface;
    private static Color ChatText => _activePalette.ChatText;
    private static Color ChatMuted => _activePalette.ChatMuted;
    private static Color ChatAccent => _activePalette.ChatAccent;
    private static Color ChatBorder => _activePalette.ChatBorder;
    private static Color ChatUserBubble => _activePalette.ChatUserBubble;
    private static Color LoadErrorColor => _activePalette.LoadError;
    // Text for dialogs that always keep a light background, whatever the theme.
    private static Color LightInk => LightPalette.Text;
    private static Color LightMuted => LightPalette.Muted;
    private static Color LightGreen => LightPalette.Green;

    private Panel? _toastPanel;
    private System.Windows.Forms.Timer? _toastTimer;

    /// <summary>An unknown or empty name gives the first theme, "Clair".</summary>
    private static ThemePalette ResolveThemePalette(string? themeName)
        => string.Equals(themeName, DarkPalette.Name, StringComparison.Ordinal) ? DarkPalette : LightPalette;

    /// <summary>
    /// Makes the saved theme active and repaints the window: every colour that belongs to a palette
    /// (or the plain white surface) takes its counterpart in the active palette. Controls tagged
    /// with a theme name (the theme previews) keep their own colours.
    /// </summary>
    private void ApplyTheme()
    {
        var palette = ResolveThemePalette(_preferences.Theme);
        _activePalette = palette;
        if (IsDisposed) return;
        SuspendLayout();
        try { RecolorControl(this, palette, palette); }
        finally { ResumeLayout(true); }
        Invalidate(true);
    }

    private static void RecolorControl(Control control, ThemePalette palette, ThemePalette textPalette)
    {
        if (control.Tag is string tag && DesktopPreferences.ThemeNames.Contains(tag)) return;
        if (control.BackColor.A == 255 && MapThemeColor(control.BackColor, palette, background: true) is { } back && back != control.BackColor)
            control.BackColor = back;
        // On a tinted background (a metric card, a warning) the text keeps the light theme's ink so
        // it stays readable.
        if (control.BackColor.A == 255 && MapThemeColor(control.BackColor, palette, background: true) is null && control.BackColor != Color.Empty)
            textPalette = LightPalette;
        else if (control.BackColor.A == 255)
            textPalette = palette;
        // On the sidebar, text that could be either role (the dark theme's SidebarText is its Text)
        // is sidebar text.
        var shade = control.BackColor.ToArgb();
        var onSidebar = shade == palette.Sidebar.ToArgb() || shade == palette.SidebarSurface.ToArgb() || shade == palette.SidebarHover.ToArgb();
        if (MapThemeColor(control.ForeColor, textPalette, background: false, onSidebar) is { } fore && fore != control.ForeColor)
            control.ForeColor = fore;
        if (control is ButtonBase { FlatStyle: FlatStyle.Flat } button
            && button.FlatAppearance.BorderColor != Color.Empty
            && MapThemeColor(button.FlatAppearance.BorderColor, palette, background: true) is { } border)
            button.FlatAppearance.BorderColor = border;
        foreach (Control child in control.Controls) RecolorControl(child, palette, textPalette);
    }

    /// <summary>
    /// Gives the colour of the same role in the target palette, or null when the colour plays no
    /// role in any palette. Backgrounds and text are looked up separately because a dark button
    /// background must not turn into light text. On the sidebar, text is first looked up as SidebarText.
    /// </summary>
    private static Color? MapThemeColor(Color color, ThemePalette target, bool background, bool onSidebar = false)
    {
        if (color.IsEmpty) return null;
        var argb = color.ToArgb();
        // Plain white surfaces and the default black text (inputs, lists) follow the theme too.
        if (background && argb == Color.White.ToArgb()) return target.Surface;
        if (!background && argb == Color.Black.ToArgb()) return target.Text;
        foreach (var source in new[] { LightPalette, DarkPalette })
        {
            if (background)
            {
                if (argb == source.Paper.ToArgb()) return target.Paper;
                if (argb == source.Surface.ToArgb()) return target.Surface;
                if (argb == source.ChatSurface.ToArgb()) return target.ChatSurface;
                if (argb == source.ChatCanvas.ToArgb()) return target.ChatCanvas;
                if (argb == source.Border.ToArgb()) return target.Border;
                if (argb == source.ChatBorder.ToArgb()) return target.ChatBorder;
                if (argb == source.AccentSoft.ToArgb()) return target.AccentSoft;
                if (argb == source.ChatUserBubble.ToArgb()) return target.ChatUserBubble;
                if (argb == source.Sidebar.ToArgb()) return target.Sidebar;
                if (argb == source.SidebarSurface.ToArgb()) return target.SidebarSurface;
                if (argb == source.SidebarHover.ToArgb()) return target.SidebarHover;
                if (argb == source.LoadError.ToArgb()) return target.LoadError;
            }
            else
            {
                if (onSidebar && argb == source.SidebarText.ToArgb()) return target.SidebarText;
                if (argb == source.Text.ToArgb()) return target.Text;
                if (argb == source.Muted.ToArgb()) return target.Muted;
                if (argb == source.ChatText.ToArgb()) return target.ChatText;
                if (argb == source.ChatMuted.ToArgb()) return target.ChatMuted;
                if (argb == source.Accent.ToArgb()) return target.Accent;
                if (argb == source.Green.ToArgb()) return target.Green;
                if (argb == source.ChatAccent.ToArgb()) return target.ChatAccent;
                if (argb == source.SidebarText.ToArgb()) return target.SidebarText;
                if (argb == source.SidebarMuted.ToArgb()) return target.SidebarMuted;
            }
        }
        return null;
    }

    /// <summary>The bubble outline of RoundedChatBubblePanel; the caller disposes the path.</summary>
    private static GraphicsPath RoundedRectanglePath(Rectangle bounds, int radius) => RoundedChatBubblePanel.RoundedPath(bounds, radius);

    /// <summary>
    /// A rounded card: bold title, wrapped body text, then whatever the caller adds, stacked top to
    /// bottom at the card's inner width. The page stack sets the card's width.
    /// </summary>
    private Panel WhiteCard(string title, string body, Color? background = null)
    {
        var card = new CardPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Width = 760,
            BackColor = background ?? _activePalette.Surface,
            Padding = new Padding(20, 16, 20, 16),
            Margin = new Padding(0, 0, 0, 14),
            AccessibleName = title
        };
        var titleLabel = new Label { Text = title, AutoSize = true, Font = new Font("Segoe UI", 11.5F, FontStyle.Bold), ForeColor = background is null ? Ink : LightInk, Margin = new Padding(0, 0, 0, 6), UseMnemonic = false };
        var bodyLabel = new Label { Text = body, AutoSize = true, Font = new Font("Segoe UI", 9.5F), ForeColor = background is null ? Muted : LightMuted, Margin = new Padding(0, 0, 0, 4), UseMnemonic = false };
        card.Controls.Add(titleLabel);
        if (!string.IsNullOrEmpty(body)) card.Controls.Add(bodyLabel);
        void FitText()
        {
            // Both labels take the full inner width, so the column is that wide and docked
            // children stretch across the card.
            var inner = Math.Max(120, card.Width - card.Padding.Horizontal);
            var size = new Size(inner, 0);
            titleLabel.MinimumSize = size; titleLabel.MaximumSize = size;
            bodyLabel.MinimumSize = size; bodyLabel.MaximumSize = size;
        }
        FitText();
        card.SizeChanged += (_, _) => FitText();
        AttachRoundedPanelChrome(card, null, false);
        return card;
    }

    /// <summary>A top-down stack whose height follows its content while its width is set from outside.</summary>
    private sealed class CardPanel : FlowLayoutPanel
    {
        protected override void OnLayout(LayoutEventArgs levent)
        {
            // Windows stretches a docked child across the column, the card's inner width; Mono
            // leaves it at its own width, so a card grid is given that width here.
            foreach (var grid in Controls.OfType<ResponsiveCardGrid>())
                grid.Width = ClientSize.Width - Padding.Horizontal - grid.Margin.Horizontal;
            base.OnLayout(levent);
            // The lowest laid-out child sets the height. Before the card is shown every child
            // reads as hidden, so then all of them count.
            var bottom = 0;
            foreach (Control child in Controls)
            {
                if (child.Visible || !Visible) bottom = Math.Max(bottom, child.Bottom + child.Margin.Bottom);
            }
            var height = Math.Max(40, bottom + Padding.Bottom);
            if (Height != height) Height = height;
        }
    }

    /// <summary>
    /// A card with a fact table (label → value), a status mark (and a second one when given) and an
    /// optional list of items.
    /// </summary>
    private Panel WhiteCard(string title, string body, Dictionary<string, string?> facts, bool ok, bool? secondaryOk = null, IEnumerable<string>? items = null)
    {
        var card = WhiteCard(title, body);
        var table = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Top, BackColor = Color.Transparent, Margin = new Padding(0, 6, 0, 4) };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var row = 0;
        foreach (var fact in facts)
        {
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(new Label { Text = fact.Key, AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = card.Controls[0].ForeColor, Margin = new Padding(0, 3, 8, 3), UseMnemonic = false }, 0, row);
            table.Controls.Add(new Label { Text = string.IsNullOrWhiteSpace(fact.Value) ? "—" : fact.Value, AutoSize = true, ForeColor = card.Controls[0].ForeColor, Margin = new Padding(0, 3, 0, 3), UseMnemonic = false }, 1, row);
            row++;
        }
        card.Controls.Add(table);
        card.Controls.Add(new Label
        {
            Text = (ok ? "✓  Validé" : "⚠  À vérifier") + (secondaryOk is { } second ? "   ·   " + (second ? "✓  À jour" : "⚠  Action requise") : ""),
            AutoSize = true,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = ok && secondaryOk != false ? Green : Color.FromArgb(183, 61, 61),
            Margin = new Padding(0, 6, 0, 4)
        });
        var list = items?.Where(item => !string.IsNullOrWhiteSpace(item)).ToArray() ?? [];
        if (list.Length > 0)
        {
            card.Controls.Add(new Label { Text = string.Join(Environment.NewLine, list.Select(item => "•  " + item)), AutoSize = true, ForeColor = card.Controls[0].ForeColor, Margin = new Padding(0, 4, 0, 0), UseMnemonic = false });
        }
        return card;
    }

    /// <summary>A small tinted figure card: caption, large value, hint.</summary>
    private Control MetricCard(string title, string value, string caption, Color background)
    {
        var card = new Panel { Width = 220, Height = 112, BackColor = background, Padding = new Padding(16, 12, 16, 10), Margin = new Padding(0, 0, 12, 12), AccessibleName = $"{title} : {value}" };
        var captionLabel = new Label { Text = caption, Dock = DockStyle.Top, Height = 22, Font = new Font("Segoe UI", 8.5F), ForeColor = LightMuted, AutoEllipsis = true, UseMnemonic = false };
        var valueLabel = new Label { Text = value, Dock = DockStyle.Top, Height = 42, Font = new Font("Segoe UI", 20F, FontStyle.Bold), ForeColor = LightInk, AutoEllipsis = true, UseMnemonic = false };
        var titleLabel = new Label { Text = title, Dock = DockStyle.Top, Height = 24, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = LightInk, AutoEllipsis = true, UseMnemonic = false };
        // Docked in reverse order: the title ends up on top, the caption at the bottom.
        card.Controls.Add(captionLabel);
        card.Controls.Add(valueLabel);
        card.Controls.Add(titleLabel);
        AttachRoundedPanelChrome(card, null, false);
        return card;
    }

    /// <summary>A white card whose body controls follow the title and description.</summary>
    private Panel SectionCard(string title, string description, params Control[] body)
    {
        var card = WhiteCard(title, description);
        foreach (var control in body)
        {
            control.Dock = DockStyle.Top;
            card.Controls.Add(control);
        }
        return card;
    }

    private Label EmptyLabel(string text)
        => new() { Text = text, AutoSize = true, MaximumSize = new Size(640, 0), Font = new Font("Segoe UI", 9.5F, FontStyle.Italic), ForeColor = Muted, Padding = new Padding(4, 10, 4, 10), UseMnemonic = false };

    private Label FieldLabel(string text)
        => new() { Text = text, Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.BottomLeft, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Ink, Margin = new Padding(3, 2, 3, 2), UseMnemonic = false };

    private TextBox InputBox()
        => new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9.5F) };

    /// <summary>
    /// A flat action button, 150 × 40 (page layouts widen buttons left at 150). Accent buttons are
    /// green, the others dark ink, with white text in every theme.
    /// </summary>
    private Button MakeActionButton(string text, EventHandler? onClick = null, bool accent = false)
    {
        var button = new Button
        {
            Text = text,
            Width = 150,
            Height = 40,
            FlatStyle = FlatStyle.Flat,
            BackColor = accent ? LightGreen : LightInk,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Margin = new Padding(0, 8, 10, 0),
            UseMnemonic = false,
            UseVisualStyleBackColor = false
        };
        button.FlatAppearance.BorderSize = 0;
        if (onClick is not null) button.Click += onClick;
        return button;
    }

    /// <summary>
    /// A fixed-size modal dialog centred on the dashboard; the caller fills it and shows it. Its
    /// content takes the active theme when it appears, as pages do after loading.
    /// </summary>
    private Form ModalForm(string title, int width, int height)
    {
        var form = new Form
        {
            Text = title,
            ClientSize = new Size(width, height),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            BackColor = Paper,
            ForeColor = Ink,
            Font = new Font("Segoe UI", 9.5F),
            AutoScaleMode = AutoScaleMode.Dpi
        };
        form.Shown += (_, _) => RecolorControl(form, _activePalette, _activePalette);
        return form;
    }

    /// <summary>
    /// A modal dialog with a content area and an "Annuler" bar; the content's own button closes it
    /// with OK.
    /// </summary>
    private sealed class FormShell : Form
    {
        public Panel Content { get; } = new() { Dock = DockStyle.Fill, BackColor = Color.White };

        public FormShell(string title, int width, int height)
        {
            Text = title;
            ClientSize = new Size(width, height);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.5F);
            AutoScaleMode = AutoScaleMode.Dpi;
            var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 6, 16, 6), BackColor = LightPalette.Paper };
            var cancel = new Button { Text = "Annuler", Width = 110, Height = 38, DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat, ForeColor = LightPalette.Text, BackColor = Color.White };
            footer.Controls.Add(cancel);
            CancelButton = cancel;
            Controls.Add(Content);
            Controls.Add(footer);
            Shown += (_, _) => RecolorControl(this, _activePalette, _activePalette);
        }
    }

    /// <summary>OK / Annuler confirmation; a destructive one warns and has Annuler as the default.</summary>
    private bool Confirm(string message, bool destructive = false)
        => MessageBox.Show(
            this,
            message,
            destructive ? "Action définitive" : "Confirmer",
            MessageBoxButtons.OKCancel,
            destructive ? MessageBoxIcon.Warning : MessageBoxIcon.Question,
            destructive ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1) == DialogResult.OK;

    /// <summary>
    /// A non-blocking notice in the top-right corner of the window that hides itself after a few
    /// seconds (errors stay longer) or on click. A new notice replaces the previous one.
    /// </summary>
    private void ShowToast(string title, string message, bool isError = false)
    {
        if (IsDisposed || Disposing) return;
        HideToast();
        var palette = _activePalette;
        const int width = 380;
        var inner = width - 36;
        var titleFont = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        var messageFont = new Font("Segoe UI", 9F);
        var titleHeight = TextRenderer.MeasureText(title, titleFont, new Size(inner, 0), TextFormatFlags.WordBreak).Height;
        var messageHeight = TextRenderer.MeasureText(message, messageFont, new Size(inner, 0), TextFormatFlags.WordBreak).Height;
        var toast = new Panel
        {
            Width = width,
            Height = titleHeight + messageHeight + 30,
            BackColor = isError ? palette.LoadError : palette.Surface,
            Padding = new Padding(18, 12, 18, 12),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            AccessibleRole = AccessibleRole.Alert,
            AccessibleName = title + " : " + message,
            Tag = "Toast"
        };
        var messageLabel = new Label { Text = message, Dock = DockStyle.Top, Height = messageHeight + 4, Font = messageFont, ForeColor = palette.Text, UseMnemonic = false };
        var titleLabel = new Label { Text = title, Dock = DockStyle.Top, Height = titleHeight + 2, Font = titleFont, ForeColor = isError ? Color.FromArgb(183, 61, 61) : palette.Accent, UseMnemonic = false };
        toast.Controls.Add(messageLabel);
        toast.Controls.Add(titleLabel);
        AttachRoundedPanelChrome(toast, null, true);
        toast.Location = new Point(Math.Max(0, ClientSize.Width - width - 24), 24);
        foreach (Control part in new Control[] { toast, titleLabel, messageLabel }) part.Click += (_, _) => HideToast();
        Controls.Add(toast);
        toast.BringToFront();
        _toastPanel = toast;
        _toastTimer = new System.Windows.Forms.Timer { Interval = isError ? 8000 : 4500 };
        _toastTimer.Tick += (_, _) => HideToast();
        _toastTimer.Start();
    }

    private void HideToast()
    {
        _toastTimer?.Stop();
        _toastTimer?.Dispose();
        _toastTimer = null;
        var toast = _toastPanel;
        _toastPanel = null;
        if (toast is null) return;
        if (!IsDisposed) Controls.Remove(toast);
        toast.Dispose();
    }

    private void ShowErrorDialog(string message, Exception? exception = null)
    {
        if (exception is not null) _logger.Error(exception, message);
        MessageBox.Show(this, message, "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// The text a user may see for a failure: the server's own message for access, licence,
    /// billing and rate-limit refusals, a timeout notice, otherwise the caller's fallback (raw
    /// network or parsing errors stay in the local log).
    /// </summary>
    private static string PublicErrorMessage(Exception error, string fallback)
    {
        if (error is AggregateException { InnerException: { } inner }) error = inner;
        return error switch
        {
            UnauthorizedAccessException or ApiRateLimitException when !string.IsNullOrWhiteSpace(error.Message) => error.Message,
            OperationCanceledException => "Le serveur n’a pas répondu à temps. Réessayez dans un instant.",
            _ => fallback
        };
    }

    /// <summary>
    /// A property of a JSON object as text: strings as is, true/false as "oui"/"non", numbers and
    /// other values as their JSON text. Null when the element is not an object, or the property is
    /// absent or null.
    /// </summary>
    private static string? ReadProperty(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value)) return null;
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.True => "oui",
            JsonValueKind.False => "non",
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => value.GetRawText()
        };
    }

    private static string FormatDate(DateTimeOffset? value) => value is { } date ? date.ToLocalTime().ToString("d") : "—";

    /// <summary>Reloads the page on screen through the navigation, as after any other action.</summary>
    private Task RefreshPageAsync() => NavigateAsync(_currentPageKey);
}

public sealed partial class DashboardForm
{
    /// <summary>The settings page's "Déconnexion" button signs out exactly as the sidebar button does.</summary>
    private async void Button_Logout(object? sender, EventArgs e)
    {
        if (sender is Button button) await SignOutAsync(button);
    }
}
