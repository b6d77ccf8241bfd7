/*
 * Hosts the signed-in workspace window, made of a left sidebar of navigation buttons chosen from
 * the user's role, a header with the current page title and subtitle, and a scrolling page host
 * where sections are drawn. Showing the form and clicking a sidebar button both call NavigateAsync
 * with a page key. Each load and each recovery takes a generation from _navigationLoads, and
 * ShowNavigationFailure only changes the screen while its generation is still current. Closing the
 * form cancels the pending navigation and tears down the loading, dictation and speech state.
 * Sign-out stops any running chat, asks the server to revoke the session, and reports the outcome
 * through WasLoggedOut and SessionRevocationConfirmed.
 */
using System.Speech.Recognition;
using System.Speech.Synthesis;
using System.Text.Json;
using FenveTra.Contracts;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    private readonly ApiClient _api;
    private readonly DesktopLogger _logger;
    private readonly DesktopPreferences _preferences;
    /// <summary>
    /// Disposed and set to null when the form closes, so any use must allow for it being absent.
    /// </summary>
    private SpeechSynthesizer? _speech;
    private Button? _activeSpeechButton;
    private string _activeSpeechButtonCaption = "";
    /// <summary>
    /// Set by SignOutAsync just before Close, so a caller can tell a sign-out from an ordinary
    /// close of the window.
    /// </summary>
    public bool WasLoggedOut { get; private set; }
    /// <summary>
    /// True only when the server confirmed the revocation; it stays false if that call threw or ran
    /// past its five-second limit.
    /// </summary>
    public bool SessionRevocationConfirmed { get; private set; }
    private SpeechRecognitionEngine? _dictationEngine;
    private Button? _dictationButton;
    private Label? _dictationStatus;

    private readonly Panel _pageHost = new() { Dock = DockStyle.Fill, Padding = new Padding(32, 18, 32, 28), BackColor = Paper, AutoScroll = true };
    private readonly Label _pageTitle = new() { AutoSize = true, Font = new Font("Segoe UI", 21F, FontStyle.Bold), ForeColor = Ink, UseMnemonic = false };
    private readonly Label _pageSubtitle = new() { AutoSize = true, Font = new Font("Segoe UI", 9.5F), ForeColor = Muted };
    private readonly List<Button> _navigation = [];
    /// <summary>
    /// Hands out load generations: Begin starts a new one and IsCurrent reports whether a given one
    /// is still the latest, so results of older loads can be dropped.
    /// </summary>
    private readonly DesktopNavigationLoadGate _navigationLoads = new();
    /// <summary>
    /// Holds the generation of the async flow now running; RecoverFromUnexpectedUiError swaps in
    /// its own value and puts the caller's back afterwards.
    /// </summary>
    private readonly AsyncLocal<int> _navigationContext = new();
    private CancellationTokenSource? _navigationCancellation;
    private Panel? _loadingPanel;
    private Label? _loadingStatus;
    private System.Windows.Forms.Timer? _loadingTimer;
    private EventHandler? _loadingResizeHandler;
    private DesktopLoadingProgress? _loadingProgress;
    private Button? _loadingRetryButton;
    private int _loadingAnimationTick;
    private int _loadingElapsedMilliseconds;
    private readonly List<LoadingSkeletonBar> _loadingSkeletonBars = [];
    /// <summary>
    /// Starts on the same key that the Shown handler loads first, and recovery uses it to rebuild
    /// the title and subtitle.
    /// </summary>
    private string _currentPageKey = "Tableau de bord";
    /// <summary>
    /// Both resize handlers are kept so they can be detached from _pageHost.SizeChanged; otherwise
    /// a former page's layout code would keep running on every resize.
    /// </summary>
    private EventHandler? _auditLayoutResizeHandler;
    private EventHandler? _pageLayoutResizeHandler;
    /// <summary>
    /// Starts as a fresh 32-character hexadecimal id (format "N" drops the hyphens), which the
    /// constructor replaces with a stored conversation when one exists.
    /// </summary>
    private string _conversationId = Guid.NewGuid().ToString("N");
    private readonly ConversationHistoryStore _conversationHistory;
    private ChatTranscriptPanel? _messages;
    private TextBox? _messageInput;
    private Button? _sendButton;
    private Button? _stopButton;
    private Button? _newConversationButton;
    private ComboBox? _conversationPicker;
    private ListBox? _conversationList;
    private TextBox? _conversationSearch;
    private Label? _activeConversationLabel;
    private SplitContainer? _chatSplit;
    private Button? _chatAttachmentButton;
    private CheckBox? _useKnowledgeBaseCheck;
    private bool _knowledgeBaseAvailable;
    private CancellationTokenSource? _chatCancellation;
    private bool _chatStopRequested;
    private bool _historyLoading;
    private bool _refreshingConversationList;
    private ComboBox? _chatTargetPicker;
    private ComboBox? _chatModelPicker;
    private ListBox? _chatMentionSuggestions;
    private List<AgentDto> _knownAgents = [];
    private List<AgentGroupDto> _knownGroups = [];
    private List<UploadedFileDto> _availableChatFiles = [];
    /// <summary>
    /// Compared without regard to case, so two ids differing only in letter case count as one
    /// selection.
    /// </summary>
    private readonly HashSet<string> _selectedChatAttachmentIds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Splits a 0xRRGGBB integer into its channels; for example 0x1F4136 gives red 31, green 65 and
    /// blue 54.
    /// </summary>
    private static Color C(int rgb) => Color.FromArgb((rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);

    public DashboardForm(ApiClient api, DesktopLogger logger)
    {
        _api = api;
        _logger = logger;
        _preferences = DesktopPreferences.Load();
        _conversationHistory = new ConversationHistoryStore();
        // Resumes the first conversation that GetRecent returns for the signed-in user; with no
        // user or no stored history, the new id from the field initializer stays.
        if (_api.User is { } historyUser && _conversationHistory.GetRecent(historyUser.Id).FirstOrDefault() is { } latestConversation)
        {
            _conversationId = latestConversation.Id;
        }
        Text = "FenveTra — " + _api.User?.OrganizationName;
        // Falls back to the generic application icon when the executable has no associated icon.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(DesktopLayoutMetrics.MinimumDashboardWidth, DesktopLayoutMetrics.MinimumDashboardHeight);
        BackColor = Paper;
        Font = new Font("Segoe UI", 9.5F);
        AutoScaleMode = AutoScaleMode.Dpi;
        KeyPreview = true;
        var sidebar = BuildSidebar();
        // WinForms docks controls from the last added backwards, so the Fill panel goes in before
        // the header and sidebar. The docked edges then claim their space first and the page host
        // fills what remains.
        var content = new Panel { Dock = DockStyle.Fill, BackColor = Paper };
        content.Controls.Add(_pageHost);
        content.Controls.Add(BuildHeader());
        Controls.Add(content);
        Controls.Add(sidebar);
        ApplyTheme();
        // Cleanup runs in this order: stop pending navigation, then remove the loading overlay,
        // then end dictation with its text cleared, then stop and release speech.
        FormClosed += (_, _) =>
        {
            _navigationCancellation?.Cancel();
            _navigationCancellation?.Dispose();
            _navigationCancellation = null;
            RemoveLoadingPage();
            StopDictation(clearText: true);
            StopSpeech();
            _speech?.Dispose();
            _speech = null;
        };
        Shown += async (_, _) =>
        {
            // When a password change is required and the prompt does not succeed, the window
            // closes without loading any page.
            if (_api.User?.MustChangePassword == true && !await PromptPasswordChangeAsync()) { Close(); return; }
            await NavigateAsync("Tableau de bord");
        };
    }

    /// <summary>
    /// Returns true once the page host shows an error message in place of the broken page. Returns
    /// false when the form is already disposed or when recovery itself throws. Taking a new
    /// generation makes any load still in flight stale, so it cannot draw over the message.
    /// </summary>
    internal bool RecoverFromUnexpectedUiError(Exception exception)
    {
        _logger.Error(exception, "Récupération de l’interface sur la page « " + _currentPageKey + " »");
        if (IsDisposed || Disposing || _pageHost.IsDisposed)
        {
            return false;
        }

        var callerContext = _navigationContext.Value;
        var generation = _navigationLoads.Begin();
        _navigationContext.Value = generation;
        try
        {
            // Cancel throws ObjectDisposedException if the source was already disposed; that case
            // is ignored so recovery can go on.
            try { _navigationCancellation?.Cancel(); } catch (ObjectDisposedException) { }
            _navigationCancellation?.Dispose();
            _navigationCancellation = null;
            if (_auditLayoutResizeHandler is not null)
            {
                _pageHost.SizeChanged -= _auditLayoutResizeHandler;
                _auditLayoutResizeHandler = null;
            }
            if (_pageLayoutResizeHandler is not null)
            {
                _pageHost.SizeChanged -= _pageLayoutResizeHandler;
                _pageLayoutResizeHandler = null;
            }
            try { StopDictation(clearText: true); } catch (Exception dictationException) { _logger.Error(dictationException, "Arrêt de la dictée pendant la récupération impossible"); }
            // The chat source is only cancelled here, not disposed or cleared.
            try { _chatCancellation?.Cancel(); } catch (ObjectDisposedException) { }
            ClearPageHost();
            _pageTitle.Text = _currentPageKey;
            _pageSubtitle.Text = PageDescription(_currentPageKey);
            ShowError("Une erreur inattendue a interrompu cette page. L’espace est de nouveau utilisable ; réessaie le chargement ou choisis une autre section. Le détail est conservé dans le journal local.");
            return true;
        }
        catch (Exception recoveryException)
        {
            _logger.Error(recoveryException, "Récupération de la page après une erreur UI impossible");
            return false;
        }
        finally
        {
            // Runs on success and on failure alike, so the caller's flow keeps the generation it
            // had before.
            _navigationContext.Value = callerContext;
        }
    }

    private Control BuildSidebar()
    {
        var sidebar = new Panel { Name = "AppSidebar", Dock = DockStyle.Left, Width = 256, BackColor = Sidebar, Padding = new Padding(16, 20, 14, 16) };
        var brand = new Label { Text = "✦  SMART AI\n     FACTORY", Dock = DockStyle.Top, Height = 78, Font = new Font("Segoe UI", 17F, FontStyle.Bold), ForeColor = SidebarText, TextAlign = ContentAlignment.MiddleLeft };
        var org = new Label { Text = _api.User?.OrganizationName ?? "Espace de travail", Dock = DockStyle.Top, Height = 34, Font = new Font("Segoe UI", 8.5F), ForeColor = SidebarMuted, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(9, 0, 0, 0) };
        var nav = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Color.Transparent, Padding = new Padding(0, 10, 0, 0) };
        sidebar.Controls.Add(nav);
        sidebar.Controls.Add(org);
        sidebar.Controls.Add(brand);
        // Items with an empty key become section headings, and every other item becomes a button
        // whose Tag and click target are its key.
        foreach (var item in DesktopNavigation.ForRole(_api.User?.Role, DesktopIntegrationAccessPolicy.CanManageAutomations(_api.User)))
        {
            var label = item.Label;
            var key = item.Key;
            var glyph = item.Glyph;
            if (string.IsNullOrEmpty(key))
            {
                nav.Controls.Add(new Label { Text = label, Width = 208, Height = 28, Font = new Font("Segoe UI", 8F, FontStyle.Bold), ForeColor = SidebarMuted, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(9, 0, 0, 0) });
                continue;
            }

            var button = new NavigationButton(label, glyph)
            {
                Tag = key,
                Width = 208,
                Height = 41,
                Margin = new Padding(0, 2, 0, 2),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9.5F),
                ForeColor = SidebarText,
                BackColor = sidebar.BackColor,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(43, 0, 8, 0),
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = SidebarHover;
            // Each button navigates to the key captured for its own item.
            button.Click += async (_, _) => await NavigateAsync(key);
            nav.Controls.Add(button);
            _navigation.Add(button);
        }
        // Docked at the bottom after the Fill list, so it keeps its 116 px and the navigation list
        // shrinks above it.
        var accountPanel = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 116, BackColor = SidebarSurface, Padding = new Padding(10, 8, 10, 8), ColumnCount = 1, RowCount = 2 };
        accountPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        accountPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        // The second row is fixed at 38 px for the sign-out button, and the first row takes the
        // rest for the name, role and email.
        accountPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        accountPanel.Controls.Add(new Label { Text = $"{_api.User?.FirstName} {_api.User?.LastName}\r\n{_api.User?.Role} · {_api.User?.Email}", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), ForeColor = SidebarText, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true }, 0, 0);
        var signOut = new Button { Text = "↪  Se déconnecter", Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(31, 65, 54), ForeColor = Color.White, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), Cursor = Cursors.Hand, AccessibleName = "Se déconnecter de FenveTra" };
        signOut.FlatAppearance.BorderColor = Color.FromArgb(66, 102, 88);
        signOut.FlatAppearance.BorderSize = 1;
        signOut.FlatAppearance.MouseOverBackColor = Color.FromArgb(122, 50, 54);
        signOut.Click += async (_, _) => await SignOutAsync(signOut);
        accountPanel.Controls.Add(signOut, 0, 1);
        sidebar.Controls.Add(accountPanel);
        return sidebar;
    }

    /// <summary>
    /// Steps after confirmation: stop any running chat on the server, cancel it locally, revoke the
    /// session, then close the form. A failure in either server call is logged and does not block
    /// the close.
    /// </summary>
    private async Task SignOutAsync(Button button)
    {
        if (MessageBox.Show(this, "Se déconnecter de ce poste ? Une réponse du service IA en cours sera arrêtée si le serveur répond.", "Confirmer la déconnexion", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Disabled so a second click cannot start another sign-out while the server calls are
        // awaited.
        button.Enabled = false;
        // Read into a local first, so the later Cancel targets the chat that was running when
        // sign-out began.
        var chatCancellation = _chatCancellation;
        if (chatCancellation is not null && !chatCancellation.IsCancellationRequested)
        {
            _chatStopRequested = true;
            // Each server call gets its own five-second limit, so an unresponsive server delays
            // the close by roughly ten seconds at worst.
            using var stopTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try { await _api.StopChatAsync(_conversationId, stopTimeout.Token); }
            catch (Exception exception) { _logger.Error(exception, "Arrêt du chat pendant la déconnexion impossible"); }
            // The local cancel runs after the server stop request, whether or not that request
            // succeeded.
            try { chatCancellation.Cancel(); } catch (ObjectDisposedException) { }
        }
        try
        {
            using var revocationTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            SessionRevocationConfirmed = await _api.RevokeCurrentSessionAsync(revocationTimeout.Token);
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Révocation de la session pendant la déconnexion impossible");
        }
        // Set even when revocation failed, because the user still asked to leave.
        WasLoggedOut = true;
        _logger.Info($"Déconnexion demandée pour {_api.User?.Email}; révocation de session serveur confirmée={SessionRevocationConfirmed}");
        Close();
    }

    private Control BuildHeader()
    {
        // The user label is added before the title stack so each docks to its own side of the 100
        // px header.
        var header = new Panel { Dock = DockStyle.Top, Height = 100, BackColor = Color.White, Padding = new Padding(30, 15, 30, 13) };
        var titleStack = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 650, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.Transparent };
        titleStack.Controls.Add(_pageTitle);
        titleStack.Controls.Add(_pageSubtitle);
        var user = new Label { Text = $"{_api.User?.FirstName}  ·  {_api.User?.Role}", Dock = DockStyle.Right, Width = 260, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Muted, TextAlign = ContentAlignment.MiddleRight };
        header.Controls.Add(user);
        header.Controls.Add(titleStack);
        return header;
    }

    /// <summary>
    /// The exception is logged even for a stale generation, but the screen changes only while this
    /// generation is current. If drawing the error fails, it falls back to removing this
    /// generation's loading screen.
    /// </summary>
    private void ShowNavigationFailure(int generation, string key, string message, Exception? exception)
    {
        if (exception is not null) _logger.Error(exception, $"Chargement de la section impossible : {key}");
        if (!_navigationLoads.IsCurrent(generation) || _pageHost.IsDisposed) return;
        try
        {
            ClearPageHost();
            ShowError(message);
        }
        catch (Exception uiException)
        {
            _logger.Error(uiException, $"Affichage de l’erreur de navigation impossible : {key}");
            try { RemoveLoadingPage(generation); }
            catch (Exception cleanupException) { _logger.Error(cleanupException, "Nettoyage de l’écran de chargement impossible"); }
        }
    }

    private static string PageDescription(string key)
        => DesktopNavigation.DescriptionFor(key);

    /// <summary>
    /// Wraps one GET into a PageEndpointResult so that one failing endpoint does not abort the
    /// whole page. A cancellation that navigationToken did request is not caught and reaches the
    /// caller, as does any exception other than HttpRequestException or JsonException.
    /// </summary>
    private async Task<PageEndpointResult<T>> FetchPageEndpointAsync<T>(string path, string description, CancellationToken navigationToken)
    {
        try
        {
            // The result is wrapped as Success only when GetAsync returns without throwing.
            return PageEndpointResult<T>.Success(await _api.GetAsync<T>(path));
        }
        catch (OperationCanceledException) when (!navigationToken.IsCancellationRequested)
        {
            // A cancellation not requested by navigation comes from the HTTP client
            // timeout. The page remains on the loading screen so remote latency cannot
            // replace it with an error that masks a later successful response.
            return PageEndpointResult<T>.TimedOut();
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException)
        {
            // A refused or unreadable endpoint hands back "not available" too, so it degrades
            // only its own card as the pages expect; licence and billing refusals still throw.
            _logger.Error(exception, "Données indisponibles : " + description);
            return PageEndpointResult<T>.TimedOut();
        }
    }

}
