/*
 * Builds a placeholder loading page in the page host while a navigation is in flight, then swaps
 * in the real page once it is ready. BeginLoadingPage assembles a skeleton layout tagged with a
 * navigation generation. It keeps the status label, progress object, retry button and skeleton
 * bars in form fields, and a 100 ms timer animates the bars, rotates status messages and
 * eventually reveals the retry button. RemoveLoadingPage stops that timer, detaches the resize
 * handler, clears every loading field and disposes the panel. CommitPage drops pages whose
 * generation is no longer current and otherwise replaces the placeholder. ShowNotReady and
 * ShowError build pages through CreatePageStack, which stamps them with the current navigation
 * context.
 */
namespace FenveTra.Desktop;

public sealed partial class DashboardForm : Form
{
    /// <summary>
    /// The generation goes into the panel's Tag so that a later RemoveLoadingPage(generation) from
    /// CommitPage can tell whether this placeholder belongs to the load being committed.
    /// </summary>
    private void BeginLoadingPage(string pageName, int generation)
    {
        // Any earlier placeholder is torn down unconditionally first, so only one loading panel,
        // timer and resize handler exist at a time. Without this, the field assignments below
        // would orphan the old timer and handler while they keep running.
        RemoveLoadingPage();
        var palette = _activePalette;
        var background = palette.Paper;
        var profile = DesktopLoadingExperience.ForPage(pageName);
        var statusMessages = profile.StatusMessages;
        // Height is clamped to 430..680 from host height minus 24. For example, a host of 500
        // gives 476, 300 gives 430 and 900 gives 680; ResizeLoadingPage reapplies the same
        // formula.
        var page = new Panel
        {
            Name = "WorkspaceLoadingPage",
            Tag = generation,
            Dock = DockStyle.Top,
            Height = Math.Max(430, Math.Min(680, _pageHost.ClientSize.Height - 24)),
            BackColor = background,
            Padding = Padding.Empty,
            AccessibleName = $"Chargement de la page {pageName}"
        };
        // The row count must match the row styles added below: three fixed rows (124, 64, 104), an
        // optional 54 px filter row, then one percent row that takes the remaining height.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = profile.ShowFilters ? 5 : 4,
            BackColor = background,
            Padding = Padding.Empty,
            Margin = Padding.Empty
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 124));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));
        if (profile.ShowFilters)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        }
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var hero = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = palette.Surface,
            Padding = new Padding(22, 18, 22, 15),
            Margin = new Padding(0, 0, 0, 10)
        };
        var accent = new Panel { Dock = DockStyle.Left, Width = 5, BackColor = palette.Accent, Margin = Padding.Empty };
        var heroMark = new Label
        {
            Text = "✦",
            Location = new Point(20, 28),
            Size = new Size(52, 52),
            BackColor = palette.AccentSoft,
            ForeColor = palette.Accent,
            Font = new Font("Segoe UI", 22, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter
        };
        var heroKicker = new Label
        {
            Text = "FENVETRA  /  ESPACE DE TRAVAIL",
            Location = new Point(88, 18),
            AutoSize = true,
            Font = new Font("Segoe UI", 8, FontStyle.Bold),
            ForeColor = palette.Accent
        };
        var heroTitle = new Label
        {
            Text = pageName,
            Location = new Point(88, 39),
            AutoSize = true,
            Font = new Font("Segoe UI", 18, FontStyle.Bold),
            ForeColor = palette.Text
        };
        var heroText = new Label
        {
            Text = profile.Description,
            Location = new Point(90, 76),
            AutoSize = true,
            Font = new Font("Segoe UI", 9.5f),
            ForeColor = palette.Muted
        };
        hero.Controls.Add(heroText);
        hero.Controls.Add(heroTitle);
        hero.Controls.Add(heroKicker);
        hero.Controls.Add(heroMark);
        hero.Controls.Add(accent);
        layout.Controls.Add(hero, 0, 0);

        var statusCard = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = palette.Surface,
            Padding = new Padding(14, 8, 12, 7),
            Margin = new Padding(0, 0, 0, 8)
        };
        var statusLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            BackColor = palette.Surface,
            Padding = Padding.Empty,
            Margin = Padding.Empty
        };
        statusLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        statusLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 126));
        statusLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        statusLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 7));
        // The label starts on the progress object's current message; the timer replaces it only
        // when Advance reports a change.
        _loadingProgress = new DesktopLoadingProgress(statusMessages);
        _loadingStatus = new Label
        {
            Text = _loadingProgress.CurrentMessage,
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            ForeColor = palette.Text,
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft,
            AccessibleName = "État du chargement"
        };
        // The button stays hidden until the tick handler reveals it. Clicking it navigates again
        // to the pageName captured here, which starts a fresh load rather than resuming this one.
        _loadingRetryButton = MakeActionButton("↻  Réessayer");
        _loadingRetryButton.Name = "LoadingRetryButton";
        _loadingRetryButton.Dock = DockStyle.Fill;
        _loadingRetryButton.Height = 32;
        _loadingRetryButton.Visible = false;
        _loadingRetryButton.AccessibleDescription = "Relance le chargement de cette page.";
        _loadingRetryButton.Click += async (_, _) => await NavigateAsync(pageName);
        // The marquee bar sits in the 7 px bottom row and spans both columns of the status layout.
        var loadingBar = new ProgressBar
        {
            Dock = DockStyle.Fill,
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 26,
            AccessibleName = "Chargement en cours"
        };
        statusLayout.Controls.Add(_loadingStatus, 0, 0);
        statusLayout.Controls.Add(_loadingRetryButton, 1, 0);
        statusLayout.Controls.Add(loadingBar, 0, 1);
        statusLayout.SetColumnSpan(loadingBar, 2);
        statusCard.Controls.Add(statusLayout);
        PaintLoadingCard(statusCard, palette);
        layout.Controls.Add(statusCard, 0, 1);

        var metricGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 1,
            BackColor = background,
            Padding = Padding.Empty,
            Margin = new Padding(0, 0, 0, 8)
        };
        // There are four equal 25% columns, and the loop below reads SummaryLabels[0] to [3], so
        // the profile must supply at least four summary labels or the indexer throws.
        for (var i = 0; i < 4; i++)
        {
            metricGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        }
        metricGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        for (var i = 0; i < 4; i++)
        {
            var card = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = palette.Surface,
                Margin = new Padding(6, 0, 6, 0),
                Padding = new Padding(14, 12, 14, 10)
            };
            var cardLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = palette.Surface,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            cardLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            cardLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 21));
            cardLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            cardLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 14));
            cardLayout.Controls.Add(new Label
            {
                Text = profile.SummaryLabels[i],
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 8, FontStyle.Bold),
                ForeColor = palette.Muted,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft
            }, 0, 0);
            // SkeletonBar also registers each bar in _loadingSkeletonBars, which is how the timer
            // finds the bars to animate.
            cardLayout.Controls.Add(SkeletonBar(palette, 72, 27), 0, 1);
            cardLayout.Controls.Add(SkeletonBar(palette, 112, 8), 0, 2);
            card.Controls.Add(cardLayout);
            PaintLoadingCard(card, palette);
            metricGrid.Controls.Add(card, i, 0);
        }
        layout.Controls.Add(metricGrid, 0, 2);

        // rowIndex tracks the next free layout row. With filters, the filter row takes row 3 and
        // the section moves to row 4; without filters, the section lands in row 3. Either way it
        // ends up in the last, percent-sized row.
        var rowIndex = 3;
        if (profile.ShowFilters)
        {
            var filterRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = palette.Surface,
                Padding = new Padding(12, 10, 12, 8),
                Margin = new Padding(0, 0, 0, 8)
            };
            filterRow.Controls.Add(SkeletonBar(palette, 300, 28));
            filterRow.Controls.Add(SkeletonBar(palette, 135, 28));
            filterRow.Controls.Add(SkeletonBar(palette, 135, 28));
            filterRow.Controls.Add(SkeletonBar(palette, 135, 28));
            PaintLoadingCard(filterRow, palette);
            layout.Controls.Add(filterRow, 0, rowIndex++);
        }

        var section = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            BackColor = background,
            Padding = Padding.Empty,
            Margin = new Padding(0, 0, 0, 8)
        };
        section.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        section.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        section.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        section.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        // SectionLabels is also indexed 0 to 3. The expression i % 2, i / 2 places the cards at
        // (0,0), (1,0), (0,1) and (1,1) of the 2x2 grid.
        for (var i = 0; i < 4; i++)
        {
            var card = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = palette.Surface,
                Margin = new Padding(6),
                Padding = new Padding(16)
            };
            var cardLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3,
                BackColor = palette.Surface,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            cardLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 46));
            cardLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            cardLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            cardLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            cardLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            // The coloured block fills the 46 px first column and spans all three rows, beside the
            // title and two skeleton bars.
            var icon = new Panel { Dock = DockStyle.Fill, BackColor = palette.AccentSoft, Margin = new Padding(0, 0, 10, 0) };
            cardLayout.Controls.Add(icon, 0, 0);
            cardLayout.SetRowSpan(icon, 3);
            cardLayout.Controls.Add(new Label
            {
                Text = profile.SectionLabels[i],
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = palette.Text,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft
            }, 1, 0);
            cardLayout.Controls.Add(SkeletonBar(palette, 280, 10), 1, 1);
            cardLayout.Controls.Add(SkeletonBar(palette, 190, 9), 1, 2);
            card.Controls.Add(cardLayout);
            PaintLoadingCard(card, palette);
            section.Controls.Add(card, i % 2, i / 2);
        }
        layout.Controls.Add(section, 0, rowIndex);
        page.Controls.Add(layout);
        // The fields are set before the panel is shown and the timer starts. The counters are
        // reset so that the recovery threshold measures time spent on this placeholder only.
        _loadingPanel = page;
        _loadingAnimationTick = 0;
        _loadingElapsedMilliseconds = 0;
        _pageHost.Controls.Add(page);
        // The page is sized once now. The resize lambda is kept in a field because
        // RemoveLoadingPage needs that same delegate reference to unsubscribe it.
        ResizeLoadingPage();
        _loadingResizeHandler = (_, _) => ResizeLoadingPage();
        _pageHost.SizeChanged += _loadingResizeHandler;
        // The timer is held in a local so the Tick lambda can read its Interval even after
        // _loadingTimer is reassigned.
        var loadingTimer = new System.Windows.Forms.Timer { Interval = 100 };
        _loadingTimer = loadingTimer;
        loadingTimer.Tick += (_, _) =>
        {
            // A tick that arrives after RemoveLoadingPage has nulled the label, or after the label
            // was disposed, does nothing.
            if (_loadingStatus is null || _loadingStatus.IsDisposed)
            {
                return;
            }
            _loadingAnimationTick++;
            // Elapsed time is counted from ticks rather than read from a clock, adding 100 per
            // tick even if a tick was delivered late.
            _loadingElapsedMilliseconds += loadingTimer.Interval;
            foreach (var bar in _loadingSkeletonBars)
            {
                if (!bar.IsDisposed)
                {
                    // Phase advances by 4 each tick modulo 100, so one full sweep takes 25 ticks,
                    // about 2.5 s.
                    bar.Phase = (bar.Phase + 4) % 100;
                }
            }
            var retryButton = _loadingRetryButton;
            // Once the threshold is reached, the status switches to the slow-sync text and the
            // retry button appears. The !Visible test makes this happen only once, and the early
            // return skips message rotation on that tick.
            if (_loadingElapsedMilliseconds >= DesktopLoadingExperience.RecoveryHintAfterMilliseconds && retryButton is not null && !retryButton.IsDisposed && !retryButton.Visible)
            {
                _loadingStatus.Text = "La synchronisation prend plus de temps que prévu. Vous pouvez patienter ou relancer.";
                _loadingStatus.AccessibleDescription = "Le chargement dure depuis plus de douze secondes. L’action Réessayer est disponible.";
                retryButton.Visible = true;
                return;
            }
            // Messages rotate every 30 ticks, about 3 s, and only while retry is still hidden.
            // After the hint appears, rotation stops so the hint text is never overwritten; if the
            // button is null or disposed, no rotation happens.
            if (retryButton is not null && !retryButton.IsDisposed && !retryButton.Visible && _loadingAnimationTick % 30 == 0)
            {
                if (_loadingProgress?.Advance() == true)
                {
                    _loadingStatus.Text = _loadingProgress.CurrentMessage;
                }
            }
        };
        loadingTimer.Start();
    }

    /// <summary>
    /// The base colour depends on palette.Dark and the accent is passed as the second colour. Every
    /// bar created here is tracked for the timer until RemoveLoadingPage clears the list.
    /// </summary>
    private LoadingSkeletonBar SkeletonBar(ThemePalette palette, int width, int height)
    {
        var bar = new LoadingSkeletonBar(palette.Dark ? Color.FromArgb(55, 70, 89) : Color.FromArgb(207, 220, 232), palette.Accent)
        {
            Width = width,
            Height = height,
            Dock = DockStyle.Left,
            Margin = new Padding(0, 2, 0, 2),
            AccessibleName = "Contenu en cours de chargement"
        };
        _loadingSkeletonBars.Add(bar);
        return bar;
    }

    private static void PaintLoadingCard(Panel panel, ThemePalette palette) => AttachRoundedPanelChrome(panel, palette, true);

    /// <summary>
    /// This runs on every host SizeChanged while the placeholder exists and does nothing once the
    /// panel is gone. Width comes from host width, host padding and the system scroll bar width
    /// with a minimum of 6, and height uses the same 430..680 clamp as construction.
    /// </summary>
    private void ResizeLoadingPage()
    {
        if (_loadingPanel is null || _loadingPanel.IsDisposed)
        {
            return;
        }
        _loadingPanel.Width = DesktopNavigation.ComputePageContentWidth(
            _pageHost.ClientSize.Width,
            _pageHost.Padding.Horizontal,
            SystemInformation.VerticalScrollBarWidth,
            minimumWidth: 6);
        _loadingPanel.Height = Math.Max(430, Math.Min(680, _pageHost.ClientSize.Height - 24));
    }

    /// <summary>
    /// With no generation, removal is unconditional. With a generation, &amp;&amp; binds tighter
    /// than ||, so removal is skipped only when the Tag is an int that differs from it; a non-int
    /// Tag does not block removal.
    /// </summary>
    private void RemoveLoadingPage(int? generation = null)
    {
        if (_loadingPanel is null
            || generation is not null
            && _loadingPanel.Tag is int current
            && generation.Value != current)
        {
            return;
        }
        // The timer is stopped and disposed before the fields are cleared, so no tick runs against
        // half-reset state.
        _loadingTimer?.Stop();
        _loadingTimer?.Dispose();
        _loadingTimer = null;
        if (_loadingResizeHandler is not null)
        {
            _pageHost.SizeChanged -= _loadingResizeHandler;
            _loadingResizeHandler = null;
        }
        var panel = _loadingPanel;
        _loadingPanel = null;
        _loadingStatus = null;
        _loadingProgress = null;
        _loadingRetryButton = null;
        _loadingSkeletonBars.Clear();
        _loadingAnimationTick = 0;
        _loadingElapsedMilliseconds = 0;
        // The panel is detached from the host before it is disposed; disposing it also disposes
        // every child control built in BeginLoadingPage.
        _pageHost.Controls.Remove(panel);
        panel.Dispose();
    }

    /// <summary>
    /// The generation is chosen as the page's int Tag, else a positive navigation context value,
    /// else the current load counter. For example, Tag 7 gives 7, and a null Tag with context 0
    /// gives _navigationLoads.Current.
    /// </summary>
    private void CommitPage(Control page)
    {
        var generation = page.Tag is int pageGeneration
            ? pageGeneration
            : _navigationContext.Value > 0 ? _navigationContext.Value : _navigationLoads.Current;
        // A page from a superseded load, or one arriving after the host is disposed, is disposed
        // and dropped, and any newer placeholder stays in place.
        if (!_navigationLoads.IsCurrent(generation) || _pageHost.IsDisposed)
        {
            page.Dispose();
            return;
        }
        // Passing the generation means the placeholder is removed only when it belongs to this
        // same load.
        RemoveLoadingPage(generation);
        _pageHost.Controls.Add(page);
    }

    private void ShowNotReady(string message)
    {
        var page = CreatePageStack();
        page.Controls.Add(WhiteCard("Fonction non connectée", message));
        CommitPage(page);
    }

    private void ShowError(string message)
    {
        var page = CreatePageStack();
        var card = WhiteCard("La page n’a pas pu être chargée", message, Color.FromArgb(255, 246, 243));
        var retry = MakeActionButton("↻  Réessayer");
        retry.Dock = DockStyle.Top;
        // The key is read when the button is clicked, not when the card is built, so retry targets
        // whatever page is current at that moment.
        retry.Click += async (_, _) => await NavigateAsync(_currentPageKey);
        card.Controls.Add(retry);
        page.Controls.Add(card);
        CommitPage(page);
    }

    private FlowLayoutPanel CreatePageStack()
    {
        // The Tag captures the navigation context at creation time, and CommitPage later uses it
        // to judge whether this page is stale.
        var page = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Tag = _navigationContext.Value,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Paper,
            Padding = new Padding(0, 12, 6, 12)
        };
        // Every added child gets side margins from the page padding, a 14 px bottom gap, and a
        // width of at least 760; the SizeChanged handler below reapplies the same rule.
        page.ControlAdded += (_, e) =>
        {
            e.Control!.Margin = new Padding(Math.Max(0, page.Padding.Left), 0, Math.Max(0, page.Padding.Right), 14);
            e.Control.Width = Math.Max(760, page.ClientSize.Width - page.Padding.Horizontal);
        };
        page.SizeChanged += (_, _) =>
        {
            foreach (Control child in page.Controls)
            {
                child.Margin = new Padding(Math.Max(0, page.Padding.Left), 0, Math.Max(0, page.Padding.Right), 14);
                child.Width = Math.Max(760, page.ClientSize.Width - page.Padding.Horizontal);
            }
        };
        // The host-level handler is attached only when the page belongs to the current load. It
        // sizes children from host width plus both paddings and the scroll bar width, with no 760
        // floor.
        if (_navigationLoads.IsCurrent((int)page.Tag))
        {
            _pageLayoutResizeHandler = (_, _) =>
            {
                foreach (Control child in page.Controls)
                {
                    child.Width = DesktopNavigation.ComputePageContentWidth(
                        _pageHost.ClientSize.Width,
                        _pageHost.Padding.Horizontal + page.Padding.Horizontal,
                        SystemInformation.VerticalScrollBarWidth);
                }
            };
            _pageHost.SizeChanged += _pageLayoutResizeHandler;
        }
        return page;
    }
}
