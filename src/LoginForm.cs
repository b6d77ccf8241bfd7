/*
 * Builds the sign-in window: a two-column shell with a decorative brand panel and a centered login
 * card, which drops the brand panel when DesktopLayoutMetrics says the width is too narrow. On
 * first show and on each retry click, CheckApiAsync probes server health and stores the result in
 * _serverAvailable, which gates the login button together with _signingIn. LoginAsync reloads and
 * saves preferences, signs in through a new ApiClient, then hides this form and shows
 * DashboardForm modally. When the dashboard closes, the session is cleared and the form either
 * returns for another sign-in after a logout or closes itself.
 */
namespace FenveTra.Desktop;

public sealed class LoginForm : Form
{
    private const string DefaultApiUrl = "https://server.example";
    private readonly DesktopLogger _logger;
    /// <summary>
    /// Not readonly because LoginAsync replaces it with a fresh load before each sign-in attempt.
    /// </summary>
    private DesktopPreferences _preferences;
    private readonly string _apiUrl;
    private readonly TextBox _email = new() { Dock = DockStyle.Fill, PlaceholderText = "nom@entreprise.com", BorderStyle = BorderStyle.None, Font = new("Segoe UI", 11), Margin = Padding.Empty };
    private readonly TextBox _password = new() { UseSystemPasswordChar = true, Dock = DockStyle.Fill, PlaceholderText = "Votre mot de passe", BorderStyle = BorderStyle.None, Font = new("Segoe UI", 11), Margin = Padding.Empty };
    /// <summary>
    /// Single source of truth for password masking; the toggle button's glyph, accessible name and
    /// tooltip are copied from it after every change.
    /// </summary>
    private readonly PasswordVisibilityState _passwordVisibility = new();
    private readonly Button _passwordVisibilityButton = new();
    private readonly ToolTip _loginToolTip = new();
    private readonly Label _status = new() { AutoSize = true, Font = new("Segoe UI", 9), ForeColor = Color.FromArgb(92, 105, 99) };
    private readonly Label _connectionStatus = new() { AutoSize = true, Font = new("Segoe UI", 9, FontStyle.Bold), ForeColor = Color.FromArgb(92, 105, 99), Text = "Vérification du serveur…" };
    private readonly Button _loginButton = new();
    private readonly Button _retryButton = new();
    /// <summary>
    /// Last health-check result; the finally block of LoginAsync restores the login button's
    /// Enabled state from it.
    /// </summary>
    private bool _serverAvailable;
    /// <summary>
    /// True while LoginAsync runs, so a health check finishing mid-sign-in does not re-enable the
    /// login button.
    /// </summary>
    private bool _signingIn;

    public LoginForm(DesktopLogger logger)
    {
        _logger = logger;
        _preferences = DesktopPreferences.Load();
        // When the variable is unset the null-conditional chain yields null, which the next line
        // treats like a blank value.
        var configuredApiUrl = Environment.GetEnvironmentVariable("SMARTAI_API_BASE_URL")?.Trim().TrimEnd('/');
        _apiUrl = string.IsNullOrWhiteSpace(configuredApiUrl) ? DefaultApiUrl : configuredApiUrl;
        Text = "FenveTra";
        // ExtractAssociatedIcon can return null, so the generic application icon is the fallback.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimizeBox = true;
        ClientSize = new Size(1180, 720);
        MinimumSize = new Size(DesktopLayoutMetrics.MinimumLoginWidth, DesktopLayoutMetrics.MinimumLoginHeight);
        BackColor = Color.FromArgb(243, 247, 244);
        Font = new("Segoe UI", 10);
        AutoScaleMode = AutoScaleMode.Dpi;

        var shell = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = BackColor,
            Padding = new(18)
        };

        // This 46/54 split matches the widths ApplyResponsiveShellLayout restores whenever the
        // brand panel is visible.
        shell.ColumnStyles.Add(new(SizeType.Percent, 46));
        shell.ColumnStyles.Add(new(SizeType.Percent, 54));
        shell.RowStyles.Add(new(SizeType.Percent, 100));

        var brandPanel = new GradientPanel { Dock = DockStyle.Fill, Margin = new(0, 0, 10, 0), Padding = new(38) };
        var loginPanel = new Panel { Dock = DockStyle.Fill, Margin = new(10, 0, 0, 0), BackColor = Color.White, AutoScroll = true };

        shell.Controls.Add(brandPanel, 0, 0);
        shell.Controls.Add(loginPanel, 1, 0);
        Controls.Add(shell);
        BuildBrandPanel(brandPanel);
        BuildLoginPanel(loginPanel);
        // The handler covers later resizes, and the direct call after it sets the correct layout
        // for the initial size before any resize event fires.
        shell.SizeChanged += (_, _) => ApplyResponsiveShellLayout(shell, brandPanel, loginPanel);
        ApplyResponsiveShellLayout(shell, brandPanel, loginPanel);
        AcceptButton = _loginButton;
        // The health check starts on Shown rather than in the constructor, so the window is
        // already visible while the probe runs.
        Shown += async (_, _) => await CheckApiAsync();
        // The ToolTip is a component, not a child control, so it is disposed explicitly when the
        // form closes.
        FormClosed += (_, _) => _loginToolTip.Dispose();
    }

    /// <summary>
    /// When the brand panel is hidden, column 0 gets 0% and the login panel moves to column 0
    /// spanning both columns, so it fills the full width; otherwise it returns to column 1 with the
    /// 46/54 split.
    /// </summary>
    private void ApplyResponsiveShellLayout(TableLayoutPanel shell, GradientPanel brandPanel, Panel loginPanel)
    {
        var showBrandPanel = DesktopLayoutMetrics.LoginShowsBrandPanel(shell.ClientSize.Width);
        brandPanel.Visible = showBrandPanel;
        shell.ColumnStyles[0].Width = showBrandPanel ? 46 : 0;
        shell.ColumnStyles[1].Width = showBrandPanel ? 54 : 100;
        shell.SetColumn(loginPanel, showBrandPanel ? 1 : 0);
        shell.SetColumnSpan(loginPanel, showBrandPanel ? 1 : 2);
    }

    /// <summary>
    /// Stacks the brand panel's content in seven rows of one column; only row 5 is percent-sized,
    /// so it absorbs spare height and pushes the footer to the bottom.
    /// </summary>
    private static void BuildBrandPanel(Panel panel)
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 7,
            BackColor = Color.Transparent
        };
        layout.ColumnStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.Absolute, 58)); // brand
        layout.RowStyles.Add(new(SizeType.Absolute, 35));
        layout.RowStyles.Add(new(SizeType.Absolute, 150));
        layout.RowStyles.Add(new(SizeType.Absolute, 88));
        layout.RowStyles.Add(new(SizeType.Absolute, 150));
        // Filler row: nothing is placed here, which keeps the footer in row 6 pinned to the bottom
        // edge.
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.Absolute, 32));

        var brand = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Color.Transparent, Margin = Padding.Empty };
        var spark = new Label
        {
            Text = "✦",
            AutoSize = false,
            Size = new(40, 42),
            Font = new("Segoe UI Symbol", 25, FontStyle.Bold),
            ForeColor = Color.FromArgb(128, 239, 188),
            TextAlign = ContentAlignment.MiddleLeft
        };
        var brandName = new Label
        {
            Text = "SMART AI\nFACTORY",
            AutoSize = false,
            Size = new(185, 50),
            Font = new("Segoe UI", 14, FontStyle.Bold),
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleLeft
        };
        brand.Controls.Add(spark);
        brand.Controls.Add(brandName);

        var eyebrow = new Label
        {
            Text = "PLATEFORME AGENTIQUE D’ENTREPRISE",
            Dock = DockStyle.Fill,
            Font = new("Segoe UI", 9, FontStyle.Bold),
            ForeColor = Color.FromArgb(145, 205, 178),
            TextAlign = ContentAlignment.BottomLeft
        };
        var title = new Label
        {
            Text = "L’intelligence\nau travail.\nVos règles.",
            Dock = DockStyle.Fill,
            Font = new("Segoe UI", 30, FontStyle.Bold),
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleLeft
        };
        var description = new Label
        {
            Text = "Vos équipes, vos agents et vos processus réunis dans un espace de travail sécurisé.",
            Dock = DockStyle.Fill,
            Font = new("Segoe UI", 11),
            ForeColor = Color.FromArgb(208, 224, 217),
            TextAlign = ContentAlignment.TopLeft
        };
        var features = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            BackColor = Color.Transparent,
            Margin = new(0, 5, 0, 0),
            Padding = Padding.Empty
        };
        // Three equal percent columns, so the feature cards share the panel width evenly.
        for (var i = 0; i < 3; i++) features.ColumnStyles.Add(new(SizeType.Percent, 33.333f));
        features.Controls.Add(FeatureCard("AGENTS SPÉCIALISÉS", "Des profils adaptés\nà vos métiers"), 0, 0);
        features.Controls.Add(FeatureCard("CONTRÔLE HUMAIN", "Vous gardez la maîtrise\ndes actions"), 1, 0);
        features.Controls.Add(FeatureCard("ESPACE SÉCURISÉ", "Données privées et\naccès maîtrisés"), 2, 0);
        var footer = new Label
        {
            Text = "CONFIDENTIALITÉ  •  CONTRÔLE  •  PERFORMANCE",
            Dock = DockStyle.Fill,
            Font = new("Segoe UI", 8, FontStyle.Bold),
            ForeColor = Color.FromArgb(145, 205, 178),
            TextAlign = ContentAlignment.BottomLeft
        };

        layout.Controls.Add(brand, 0, 0);
        layout.Controls.Add(eyebrow, 0, 1);
        layout.Controls.Add(title, 0, 2);
        layout.Controls.Add(description, 0, 3);
        layout.Controls.Add(features, 0, 4);
        layout.Controls.Add(footer, 0, 6);
        panel.Controls.Add(layout);
    }

    /// <summary>
    /// Builds one dark card with a fixed 40px title row and a caption row that takes the remaining
    /// height; AutoEllipsis truncates captions that do not fit.
    /// </summary>
    private static Control FeatureCard(string title, string caption)
    {
        var card = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(24, 69, 58), Margin = new(0, 0, 8, 0), Padding = new(12, 10, 8, 8) };
        // The inner layout copies the card's background so no different color shows between the
        // card's padding and its labels.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = card.BackColor,
            Padding = Padding.Empty,
            Margin = Padding.Empty
        };
        layout.ColumnStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.Absolute, 40));
        layout.RowStyles.Add(new(SizeType.Percent, 100));

        layout.Controls.Add(new Label
        {
            Text = title,
            Dock = DockStyle.Fill,
            Font = new("Segoe UI", 7.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(146, 235, 190),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);
        layout.Controls.Add(new Label
        {
            Text = caption,
            Dock = DockStyle.Fill,
            Font = new("Segoe UI", 8.5f),
            ForeColor = Color.White,
            TextAlign = ContentAlignment.TopLeft,
            AutoEllipsis = true
        }, 0, 1);

        card.Controls.Add(layout);
        return card;
    }

    /// <summary>
    /// Builds the login card as a 13-row table with fixed row heights; the card is not docked, so
    /// CenterLoginCard sets its width and position.
    /// </summary>
    private void BuildLoginPanel(Panel panel)
    {
        var form = new TableLayoutPanel
        {
            Width = 470,
            Height = 565,
            ColumnCount = 1,
            RowCount = 13,
            BackColor = Color.White,
            Anchor = AnchorStyles.None
        };
        form.ColumnStyles.Add(new(SizeType.Percent, 100));
        // Each height matches the row with the same index: 0–2 header, 3–4 email, 5–6 password, 7
        // server status, 8 trust note, 9 empty spacer, 10 login button, 11 status, 12 reset link.
        foreach (var height in new[] { 30, 50, 44, 28, 52, 25, 52, 36, 56, 44, 58, 46, 30 })
            form.RowStyles.Add(new(SizeType.Absolute, height));

        var securityLabel = new Label { Text = "ESPACE DE TRAVAIL SÉCURISÉ", Dock = DockStyle.Fill, Font = new("Segoe UI", 8, FontStyle.Bold), ForeColor = Color.FromArgb(24, 126, 89), TextAlign = ContentAlignment.MiddleLeft };
        var heading = new Label { Text = "Ravi de vous revoir.", Dock = DockStyle.Fill, Font = new("Segoe UI", 25, FontStyle.Bold), ForeColor = Color.FromArgb(24, 43, 36), TextAlign = ContentAlignment.MiddleLeft };
        var subtitle = new Label { Text = "Connectez-vous à votre espace FenveTra.", Dock = DockStyle.Fill, Font = new("Segoe UI", 10), ForeColor = Color.FromArgb(104, 117, 111), TextAlign = ContentAlignment.TopLeft };
        // labelRow 3 places the caption in row 3 and the input field in row 4; the password call
        // below uses rows 5 and 6.
        AddFormField(form, "Email professionnel", _email, 3);
        AddPasswordFormField(form, "Mot de passe", _password, 5);

        var serviceLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.White };
        serviceLayout.ColumnStyles.Add(new(SizeType.Percent, 100));
        serviceLayout.ColumnStyles.Add(new(SizeType.Absolute, 96));
        _connectionStatus.Dock = DockStyle.Fill;
        _connectionStatus.TextAlign = ContentAlignment.MiddleLeft;
        _retryButton.Text = "Actualiser";
        _retryButton.Dock = DockStyle.Fill;
        _retryButton.FlatStyle = FlatStyle.Flat;
        _retryButton.FlatAppearance.BorderColor = Color.FromArgb(220, 229, 223);
        _retryButton.FlatAppearance.BorderSize = 1;
        _retryButton.BackColor = Color.White;
        _retryButton.ForeColor = Color.FromArgb(41, 91, 70);
        _retryButton.Font = new("Segoe UI", 8.5f, FontStyle.Bold);
        _retryButton.Cursor = Cursors.Hand;
        // Re-runs the health probe; CheckApiAsync disables this button until the probe finishes.
        _retryButton.Click += async (_, _) => await CheckApiAsync();
        serviceLayout.Controls.Add(_connectionStatus, 0, 0);
        serviceLayout.Controls.Add(_retryButton, 1, 0);

        _loginButton.Text = "SE CONNECTER     →";
        _loginButton.Dock = DockStyle.Fill;
        _loginButton.FlatStyle = FlatStyle.Flat;
        _loginButton.FlatAppearance.BorderSize = 0;
        _loginButton.BackColor = Color.FromArgb(17, 119, 81);
        _loginButton.ForeColor = Color.White;
        _loginButton.Font = new("Segoe UI", 10, FontStyle.Bold);
        _loginButton.Cursor = Cursors.Hand;
        // Starts disabled; only a successful health check enables it.
        _loginButton.Enabled = false;
        // The button is passed in so LoginAsync can disable it during the request and restore it
        // afterwards.
        _loginButton.Click += async (_, _) => await LoginAsync(_loginButton);

        _passwordVisibilityButton.Dock = DockStyle.Right;
        _passwordVisibilityButton.Width = 42;
        _passwordVisibilityButton.FlatStyle = FlatStyle.Flat;
        _passwordVisibilityButton.FlatAppearance.BorderSize = 0;
        _passwordVisibilityButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(239, 247, 242);
        _passwordVisibilityButton.BackColor = Color.White;
        _passwordVisibilityButton.ForeColor = Color.FromArgb(81, 101, 91);
        _passwordVisibilityButton.Font = new("Segoe MDL2 Assets", 13f);
        _passwordVisibilityButton.Cursor = Cursors.Hand;
        // Inside the field panel the text box has TabIndex 0, so Tab moves from the password to
        // this toggle.
        _passwordVisibilityButton.TabIndex = 1;
        _passwordVisibilityButton.AccessibleRole = AccessibleRole.PushButton;
        _passwordVisibilityButton.AccessibleName = _passwordVisibility.AccessibleName;
        _passwordVisibilityButton.Text = _passwordVisibility.IconGlyph;
        _passwordVisibilityButton.Click += (_, _) => TogglePasswordVisibility();
        _loginToolTip.SetToolTip(_passwordVisibilityButton, _passwordVisibility.AccessibleName);

        _status.Dock = DockStyle.Fill;
        _status.TextAlign = ContentAlignment.MiddleLeft;
        var trustLabel = new Label { Text = "Connexion chiffrée  ·  Accès réservé à votre organisation", Dock = DockStyle.Fill, Font = new("Segoe UI", 8.5f), ForeColor = Color.FromArgb(125, 137, 131), TextAlign = ContentAlignment.BottomLeft };
        var resetLink = new LinkLabel { Text = "Mot de passe oublié ? Demander un lien de réinitialisation.", Dock = DockStyle.Fill, Font = new("Segoe UI", 8.5f), LinkColor = Color.FromArgb(24, 126, 89), ActiveLinkColor = Color.FromArgb(17, 91, 65), TextAlign = ContentAlignment.TopLeft };
        resetLink.LinkClicked += (_, _) =>
        {
            try
            {
                // A trailing slash is added to the base before combining, so a base path such as
                // "/app" resolves to "/app/password-reset.html" instead of the relative name
                // replacing the last segment.
                var url = new Uri(new Uri(_apiUrl.TrimEnd('/') + "/"), "password-reset.html");
                // The URL opens in the default browser, not as an executable path.
                DesktopShell.Open(url.AbsoluteUri);
            }
            catch (Exception ex)
            {
                // A malformed configured URL, which makes the Uri constructor throw, or a failure
                // to open the page is logged and reported in the status line instead of
                // propagating.
                _logger.Error(ex, "Ouverture de la page de récupération impossible");
                _status.ForeColor = Color.FromArgb(183, 61, 61);
                _status.Text = "Page de récupération indisponible. Contactez votre administrateur.";
            }
        };

        // Rows 4 and 6 are already filled by the field helpers, and row 9 stays empty as a spacer
        // above the login button.
        form.Controls.Add(securityLabel, 0, 0);
        form.Controls.Add(heading, 0, 1);
        form.Controls.Add(subtitle, 0, 2);
        form.Controls.Add(serviceLayout, 0, 7);
        form.Controls.Add(trustLabel, 0, 8);
        form.Controls.Add(_loginButton, 0, 10);
        form.Controls.Add(_status, 0, 11);
        form.Controls.Add(resetLink, 0, 12);
        panel.Controls.Add(form);
        // Re-centers the card whenever the scrollable login panel changes size.
        panel.Resize += (_, _) => CenterLoginCard(form, panel);
        CenterLoginCard(form, panel);
    }

    /// <summary>
    /// Adds a caption label and its bordered input in two consecutive rows.
    /// </summary>
    private static void AddFormField(TableLayoutPanel form, string caption, TextBox input, int labelRow)
    {
        var label = new Label { Text = caption, Dock = DockStyle.Fill, Font = new("Segoe UI", 9, FontStyle.Bold), ForeColor = Color.FromArgb(42, 57, 50), TextAlign = ContentAlignment.MiddleLeft };
        var field = CreateLoginInputField(input);
        form.Controls.Add(label, 0, labelRow);
        form.Controls.Add(field, 0, labelRow + 1);
    }

    /// <summary>
    /// Same layout as AddFormField, but it attaches the shared visibility toggle, which is why it
    /// is an instance method.
    /// </summary>
    private void AddPasswordFormField(TableLayoutPanel form, string caption, TextBox input, int labelRow)
    {
        var label = new Label { Text = caption, Dock = DockStyle.Fill, Font = new("Segoe UI", 9, FontStyle.Bold), ForeColor = Color.FromArgb(42, 57, 50), TextAlign = ContentAlignment.MiddleLeft };
        var field = CreateLoginInputField(input, _passwordVisibilityButton);
        form.Controls.Add(label, 0, labelRow);
        form.Controls.Add(field, 0, labelRow + 1);
    }

    /// <summary>
    /// Wraps a borderless TextBox in a panel that paints its own border: 2px green while the input
    /// has focus, 1px grey otherwise. An optional button is docked at the right edge of the panel.
    /// </summary>
    private static Panel CreateLoginInputField(TextBox input, Button? trailingButton = null)
    {
        var field = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Margin = new(0, 2, 0, 4),
            TabStop = false
        };

        void LayoutInput()
        {
            // Without a trailing button, its width counts as zero and the input takes the full
            // inner width.
            var buttonWidth = trailingButton?.Width ?? 0;
            // Leaves 12px on each side plus room for the button, with a minimum of 40px; a 470px
            // field with the 42px toggle gives 470 - 24 - 42 = 404.
            input.Width = Math.Max(40, field.ClientSize.Width - 24 - buttonWidth);
            // Centers the input vertically but keeps it at least 4px from the top when the field
            // is shorter than the input.
            input.Location = new(12, Math.Max(4, (field.ClientSize.Height - input.Height) / 2));
            if (trailingButton is not null)
                trailingButton.Location = new(
                    field.ClientSize.Width - trailingButton.Width - 4,
                    Math.Max(2, (field.ClientSize.Height - trailingButton.Height) / 2));
        }
        // Provisional placement until the field has a real size; LayoutInput recomputes it on
        // every resize.
        input.Location = new(12, 9);
        input.Height = 30;
        input.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        input.TabIndex = 0;
        if (trailingButton is not null)
        {
            trailingButton.Height = 38;
            trailingButton.Anchor = AnchorStyles.Right | AnchorStyles.Top;
            field.Controls.Add(trailingButton);
        }
        field.Resize += (_, _) => LayoutInput();
        // The border color depends on focus, so focus changes invalidate the panel to repaint it.
        input.GotFocus += (_, _) => field.Invalidate();
        input.LostFocus += (_, _) => field.Invalidate();
        field.Paint += (_, e) =>
        {
            // The pen is disposed after each paint by the using declaration.
            using var border = new Pen(input.Focused ? Color.FromArgb(24, 126, 89) : Color.FromArgb(220, 229, 223), input.Focused ? 2 : 1);
            // Width and height minus one keep the right and bottom edges of the rectangle inside
            // the client area.
            e.Graphics.DrawRectangle(border, 0, 0, field.Width - 1, field.Height - 1);
        };

        field.Controls.Add(input);
        LayoutInput();
        return field;
    }

    /// <summary>
    /// Flips the masking state and mirrors it onto the text box, toggle glyph, accessible name and
    /// tooltip. Focus then returns to the password with the caret at the end, so typing continues
    /// after the existing text.
    /// </summary>
    private void TogglePasswordVisibility()
    {
        _passwordVisibility.Toggle();
        _password.UseSystemPasswordChar = _passwordVisibility.IsPasswordMasked;
        _passwordVisibilityButton.Text = _passwordVisibility.IconGlyph;
        _passwordVisibilityButton.AccessibleName = _passwordVisibility.AccessibleName;
        _loginToolTip.SetToolTip(_passwordVisibilityButton, _passwordVisibility.AccessibleName);
        _password.Focus();
        _password.SelectionStart = _password.TextLength;
    }

    private async Task LoginAsync(Button button)
    {
        // Both are set before the first await, so a second click or a health check that completes
        // meanwhile cannot re-enable the button.
        button.Enabled = false; _signingIn = true;
        _status.ForeColor = Color.FromArgb(92, 105, 99);
        _status.Text = "Connexion en cours…";

        try
        {
            // Preferences are saved before the request, so the DeviceId sent with the sign-in is
            // the one stored on disk even when the sign-in fails. They are read again first, so the
            // theme and voice the dashboard saved since are not written back with older values.
            _preferences = DesktopPreferences.Load();
            _preferences.Save();
            // The client is disposed only when the try block exits, after the dashboard has
            // closed, because the ApiClient built on it is handed to the dashboard.
            using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            var api = new ApiClient(http);
            // The email is trimmed, but the password is sent exactly as typed.
            var success = await api.LoginAsync(_apiUrl, _email.Text.Trim(), _password.Text, _preferences.DeviceId);
            // A false result means rejected credentials; the finally block still re-enables the
            // button from _serverAvailable.
            if (!success)
            {
                _status.ForeColor = Color.FromArgb(183, 61, 61);
                _status.Text = "Email ou mot de passe incorrect.";
                return;
            }

            _logger.Info($"Connexion réussie pour {api.User?.Email}");
            // The password is cleared and re-masked before hiding, so the form shows an empty,
            // masked field if it returns after a logout.
            _password.Clear();
            _passwordVisibility.Reset();
            _password.UseSystemPasswordChar = true;
            _passwordVisibilityButton.Text = _passwordVisibility.IconGlyph;
            _passwordVisibilityButton.AccessibleName = _passwordVisibility.AccessibleName;
            _loginToolTip.SetToolTip(_passwordVisibilityButton, _passwordVisibility.AccessibleName);
            // ShowDialog blocks here until the dashboard closes, with this hidden form as its
            // owner.
            Hide();
            using var dashboard = new DashboardForm(api, _logger);
            dashboard.ShowDialog(this);
            // The session is cleared on every return from the dashboard, whether the user logged
            // out or closed the window.
            api.ClearSession();
            if (dashboard.WasLoggedOut)
            {
                if (dashboard.SessionRevocationConfirmed)
                {
                    _status.ForeColor = Color.FromArgb(24, 126, 89);
                    _status.Text = "Déconnexion réussie. La session de ce poste est révoquée côté serveur.";
                }
                else
                {
                    _status.ForeColor = Color.FromArgb(169, 111, 22);
                    _status.Text = "Déconnexion locale effectuée ; la révocation serveur n’a pas été confirmée.";
                }

                Show();
                Activate();
                // This re-probes the server while _signingIn is still true, so the probe leaves
                // the button disabled; the finally block then applies the fresh _serverAvailable
                // value.
                await CheckApiAsync();
                _email.Focus();
            }
            else
            {
                // Without a logout, closing the dashboard closes the login form too; the finally
                // block checks for disposal before touching the button.
                Close();
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Échec de connexion");
            _status.ForeColor = Color.FromArgb(183, 61, 61);
            // Only these two exception types show their own message; any other failure gets the
            // generic server-unreachable text.
            _status.Text = ex is UnauthorizedAccessException or ApiRateLimitException
                ? ex.Message
                : "Serveur inaccessible. Réessayez dans un instant.";
        }
        finally
        {
            _signingIn = false;
            // Skips the button update once Close has disposed the form.
            if (!IsDisposed && !Disposing)
                button.Enabled = _serverAvailable;
        }
    }

    /// <summary>
    /// Sizes the card from the panel width and centers it, keeping at least 16px from the top and
    /// left. With the card's 565px height, a 600px-high panel gives a top of (600 - 565) / 2 = 17,
    /// while a 500px panel would give a negative value and gets 16. The panel's AutoScroll then
    /// lets the user reach the rest of the card.
    /// </summary>
    private void CenterLoginCard(TableLayoutPanel form, Panel panel)
    {
        form.Width = DesktopLayoutMetrics.LoginCardWidth(panel.ClientSize.Width);
        form.Location = new(
            Math.Max(16, (panel.ClientSize.Width - form.Width) / 2),
            Math.Max(16, (panel.ClientSize.Height - form.Height) / 2));
    }

    /// <summary>
    /// Probes server health with a 7-second timeout and updates the status label, _serverAvailable
    /// and the login button. Retry stays disabled for the duration and is re-enabled in finally,
    /// whatever the outcome.
    /// </summary>
    private async Task CheckApiAsync()
    {
        _retryButton.Enabled = false;
        _connectionStatus.ForeColor = Color.FromArgb(92, 105, 99);
        _connectionStatus.Text = "Vérification du serveur…";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(7) };
            var healthy = await new ApiClient(http).CheckHealthAsync(_apiUrl);
            _connectionStatus.ForeColor = healthy ? Color.FromArgb(24, 126, 89) : Color.FromArgb(183, 61, 61);
            _connectionStatus.Text = healthy ? "Serveur disponible" : "Serveur indisponible";
            _serverAvailable = healthy;
            // A healthy result does not enable the button while a sign-in is in progress.
            _loginButton.Enabled = healthy && !_signingIn;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Vérification du serveur impossible");
            _connectionStatus.ForeColor = Color.FromArgb(183, 61, 61);
            _connectionStatus.Text = "Serveur indisponible";
            // Any probe exception counts as unavailable, clearing the flag and disabling the
            // button in one assignment.
            _loginButton.Enabled = _serverAvailable = false;
        }
        finally
        {
            _retryButton.Enabled = true;
        }
    }
}
