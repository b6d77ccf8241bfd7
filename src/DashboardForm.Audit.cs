using FenveTra.Contracts;
using FenveTra.Desktop.Infrastructure;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm
{
    /// <summary>How wide an adaptive card starts: at least MinimumWidth, else the host width less HostMargin.</summary>
    private sealed record AdaptiveCardLayout(int MinimumWidth, int HostMargin);

    /// <summary>A card frame and the panel inside it that holds the card's content.</summary>
    private sealed record AdaptiveCard(Panel Card, Panel Child);

    /// <summary>
    /// How a card sits in an adaptive row: Columns cards share the row's width; 0 takes what is
    /// left of the line (a full line when too little is left).
    /// </summary>
    private sealed record AdaptiveSpan(int Columns);

    private readonly AdaptiveCardLayout _layout = new(720, 70);

    /// <summary>The organisation's accounts that the audit journal names as authors.</summary>
    private List<(Guid Id, string DisplayName)> Employees { get; set; } = [];

    /// <summary>
    /// Journal d’audit: loads the organisation's accounts (to name the authors; events of an
    /// unknown author show its short id), then commits the page that BuildAudit builds.
    /// </summary>
    private async Task LoadAuditPageAsync()
    {
        var navigationToken = _navigationCancellation?.Token ?? CancellationToken.None;
        PageEndpointResult<List<AdminUserStatsDto>> accounts;
        try
        {
            accounts = await FetchPageEndpointAsync<List<AdminUserStatsDto>>("api/admin/users", "comptes de l’organisation", navigationToken);
        }
        catch (HttpRequestException exception)
        {
            // Author names only label the rows: without them the journal still loads.
            _logger.Error(exception, "Chargement des auteurs du journal d’audit impossible");
            accounts = new PageEndpointResult<List<AdminUserStatsDto>>(null, false);
        }
        if (!_navigationLoads.IsCurrent(_navigationContext.Value)) return;
        Employees = accounts.Available && accounts.Value is { } list
            ? list.Select(account => (account.User.Id, AuditDisplayName(account.User))).ToList()
            : [];
        var page = CreatePageStack();
        page.Controls.Add(BuildAudit());
        CommitPage(page);
    }

    private static string AuditDisplayName(UserDto user)
    {
        if (!string.IsNullOrWhiteSpace(user.DisplayName)) return user.DisplayName;
        var name = $"{user.FirstName} {user.LastName}".Trim();
        return name.Length > 0 ? name : user.Email;
    }

    /// <summary>The audit journal's filter card: a framed card with an empty content panel.</summary>
    private AdaptiveCard Audit(AdaptiveCardLayout layout)
    {
        var card = new Panel
        {
            Width = Math.Max(layout.MinimumWidth, _pageHost.ClientSize.Width - layout.HostMargin),
            Height = 72,
            BackColor = Theme.Surface,
            Margin = new Padding(0)
        };
        var child = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface };
        card.Controls.Add(child);
        AttachRoundedPanelChrome(card, null, false);
        return new AdaptiveCard(card, child);
    }

    /// <summary>Puts child in parent, filling it, and returns child.</summary>
    private new T Dock<T>(Control parent, T child) where T : Control
    {
        child.Dock = DockStyle.Fill;
        parent.Controls.Add(child);
        return child;
    }

    /// <summary>
    /// Surrounds control with a margin of padding pixels: a panel takes the control's place (in its
    /// parent, if it has one) and holds it, filling it.
    /// </summary>
    private static Panel Pad(Control control, int padding)
    {
        var wrapper = new Panel
        {
            Padding = new Padding(padding),
            BackColor = Theme.Surface,
            Size = new Size(control.Width + 2 * padding, control.Height + 2 * padding)
        };
        if (control.Parent is { } parent)
        {
            var index = parent.Controls.GetChildIndex(control);
            wrapper.Dock = control.Dock;
            parent.Controls.Remove(control);
            parent.Controls.Add(wrapper);
            parent.Controls.SetChildIndex(wrapper, index);
        }
        control.Dock = DockStyle.Fill;
        wrapper.Controls.Add(control);
        return wrapper;
    }

    /// <summary>
    /// The card shows content (already placed in it) and takes the height the content needs at the
    /// card's width; in an adaptive row, columns cards of this kind share one line.
    /// </summary>
    private static void UseAdaptiveCard(AdaptiveCard card, Control content, int columns)
    {
        card.Card.Tag = new AdaptiveSpan(Math.Max(1, columns));
        var inner = content.Controls.Count == 1 ? content.Controls[0] : content;
        var fitting = false;
        void fit()
        {
            if (fitting || card.Card.IsDisposed) return;
            fitting = true;
            try
            {
                var width = Math.Max(1, card.Child.ClientSize.Width - content.Padding.Horizontal);
                // The wrapped height the content asks for, or the bottom of its laid-out children
                // if that is lower down.
                var laidOut = inner.Controls.Cast<Control>().Select(control => control.Bottom + control.Margin.Bottom).DefaultIfEmpty(0).Max() + inner.Padding.Bottom;
                var height = Math.Max(inner.GetPreferredSize(new Size(width, 0)).Height, laidOut) + content.Padding.Vertical + card.Child.Padding.Vertical;
                card.Card.Height = Math.Max(48, height);
            }
            finally { fitting = false; }
        }
        if (inner is FlowLayoutPanel flow) flow.WrapContents = true;
        inner.ControlAdded += (_, _) => fit();
        inner.Layout += (_, _) => fit();
        card.Card.SizeChanged += (_, _) => fit();
        fit();
    }

    /// <summary>
    /// The card holding content (its outermost frame) gets card chrome and is at least minHeight
    /// pixels tall.
    /// </summary>
    private static void UseAdaptiveCard(Panel card, int minHeight)
    {
        Control frame = card;
        while (frame.Parent is { } parent) frame = parent;
        for (Control? level = card; level is not null; level = level.Parent)
        {
            level.MinimumSize = new Size(0, minHeight);
            if (level.Height < minHeight) level.Height = minHeight;
        }
        if (frame is Panel panel) AttachRoundedPanelChrome(panel, null, false);
    }

    /// <summary>A search box for a filter bar.</summary>
    private static TextBox Input()
        => new() { Height = 32, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10F), Margin = new Padding(0, 6, 12, 6) };

    /// <summary>A drop-down list holding items.</summary>
    private static ComboBox Combo(IEnumerable<string> items)
    {
        var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9.5F), Margin = new Padding(0, 8, 12, 6) };
        foreach (var item in items) combo.Items.Add(item);
        return combo;
    }

    /// <summary>The main action of a filter bar, in the owner's font family.</summary>
    private Button Primary(string text, Control owner) => FilterButton(MakeActionButton(text, accent: true), owner);

    /// <summary>A secondary action of a filter bar, in the owner's font family.</summary>
    private Button Quiet(string text, Control owner)
    {
        var button = FilterButton(MakeActionButton(text), owner);
        button.BackColor = Theme.Surface;
        button.ForeColor = Ink;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = Theme.Inactive;
        return button;
    }

    private static Button FilterButton(Button button, Control owner)
    {
        button.Font = new Font(owner.Font.FontFamily, 9F, FontStyle.Bold);
        button.Width = Math.Max(110, TextRenderer.MeasureText(button.Text, button.Font).Width + 32);
        button.Margin = new Padding(0, 4, 10, 4);
        return button;
    }

    /// <summary>The audit results card frame and, through table, its read-only grid of events.</summary>
    private static Panel AuditResult(out DataGridView table)
    {
        table = new DataGridView
        {
            ReadOnly = true,
            AutoGenerateColumns = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
            AccessibleName = "Événements du journal d’audit"
        };
        return new Panel { BackColor = Theme.Surface, Height = 420, Margin = new Padding(0) };
    }

    /// <summary>The frame of the card holding content, set to take the rest of its row's line.</summary>
    private static Control Grow(Control content)
    {
        var frame = content;
        while (frame.Parent is { } parent) frame = parent;
        frame.Tag = new AdaptiveSpan(0);
        return frame;
    }

    /// <summary>A page heading: title and subtitle in a card.</summary>
    private Control Page(string title, string subtitle) => WhiteCard(title, subtitle);

    /// <summary>Items side by side, wrapping to new lines as their spans say.</summary>
    private static Control Row(params Control[] items) => new AdaptiveStack(true, items);

    /// <summary>Items stacked top to bottom at the column's full width.</summary>
    private static Control Column(params Control[] items) => new AdaptiveStack(false, items);

    /// <summary>
    /// Lays its children out by hand and takes the height they need: a column stacks them at full
    /// width; a row places them by their AdaptiveSpan (children without one keep their width).
    /// </summary>
    private sealed class AdaptiveStack : Panel
    {
        private const int Gap = 14;
        private const int MinimumGrowWidth = 320;
        private readonly bool _row;
        private bool _arranging;

        public AdaptiveStack(bool row, Control[] items)
        {
            _row = row;
            BackColor = Color.Transparent;
            foreach (var item in items) Controls.Add(item);
        }

        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            e.Control!.SizeChanged += (_, _) => Arrange();
            Arrange();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Arrange();
        }

        private void Arrange()
        {
            if (_arranging || IsDisposed || ClientSize.Width <= 0) return;
            _arranging = true;
            try
            {
                var width = ClientSize.Width;
                int x = 0, y = 0, line = 0;
                foreach (Control child in Controls)
                {
                    if (!_row)
                    {
                        child.SetBounds(0, y, width, child.Height);
                        y += child.Height + Gap;
                        continue;
                    }
                    var childWidth = child.Tag switch
                    {
                        AdaptiveSpan { Columns: > 0 } span => Math.Max(1, (width - Gap * (span.Columns - 1)) / span.Columns),
                        AdaptiveSpan => width - x >= MinimumGrowWidth ? width - x : width,
                        _ => Math.Min(width, child.Width)
                    };
                    if (x > 0 && x + childWidth > width)
                    {
                        x = 0;
                        y += line + Gap;
                        line = 0;
                        if (child.Tag is AdaptiveSpan { Columns: 0 }) childWidth = width;
                    }
                    child.SetBounds(x, y, childWidth, child.Height);
                    line = Math.Max(line, child.Height);
                    x += childWidth + Gap;
                }
                Height = _row ? y + line : Math.Max(0, y - Gap);
            }
            finally { _arranging = false; }
        }
    }
}
