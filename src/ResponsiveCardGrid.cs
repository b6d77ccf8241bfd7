namespace FenveTra.Desktop;

/// <summary>Shared configured-profile card layout. Sizes each card so the cards wrap into even columns.</summary>
internal sealed class ResponsiveCardGrid: FlowLayoutPanel
{
    private readonly int _minimumCardWidth;
    private readonly int _maximumColumns;
    private const int Gap = 14;
    private bool _sizingChildren;

    public ResponsiveCardGrid(int minimumCardWidth, int maximumColumns)
    {
        // Both values are clamped to at least 1 so the column calculation never works with zero.
        _minimumCardWidth = Math.Max(1, minimumCardWidth);
        _maximumColumns = Math.Max(1, maximumColumns);
        FlowDirection = FlowDirection.LeftToRight;
        WrapContents = true;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        AutoScroll = false; // The page owns scrolling; a nested scrollbar clips the last row.
        BackColor = Color.FromArgb(245, 248, 246);
        Padding = new Padding(0);
        ResizeRedraw = true;
    }

    /// <summary>
    /// Mono measures a wrapping FlowLayoutPanel as one unwrapped row, so the page around it kept
    /// that one row's height and cut the other rows off: the rows of cards at the panel's own width
    /// give its height instead.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
        var client = Width - Padding.Horizontal;
        if (client <= 0 || Controls.Count == 0) return base.GetPreferredSize(proposedSize);
        var columns = DesktopLayoutMetrics.GridColumnCount(client, _minimumCardWidth, _maximumColumns, Gap);
        var cards = Controls.Cast<Control>().ToList();
        var height = 0;
        for (var row = 0; row < cards.Count; row += columns)
            height += cards.Skip(row).Take(columns).Max(card => card.Height + card.Margin.Vertical);
        return new Size(Width, height + Padding.Vertical);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        SizeCards();
    }

    protected override void OnControlAdded(ControlEventArgs e)
    {
        base.OnControlAdded(e);
        SizeCards();
    }

    private void SizeCards()
    {
        // Skipped while already sizing, because changing a child's width or margin re-enters
        // through layout events.
        if (_sizingChildren || IsDisposed || Controls.Count == 0) return;
        var client = ClientSize.Width - Padding.Horizontal;
        // Before the panel has a real width there is nothing to fit the cards into.
        if (client <= 0) return;

        _sizingChildren = true;
        try
        {
            var columns = DesktopLayoutMetrics.GridColumnCount(client, _minimumCardWidth, _maximumColumns, Gap);
            var cardWidth = DesktopLayoutMetrics.GridCardWidth(client, columns, Gap);
            for (var i = 0; i < Controls.Count; i++)
            {
                var control = Controls[i];
                // The last card in each row gets no right margin, so with 3 columns cards 3, 6, 9
                // sit flush against the edge.
                control.Margin = new Padding(0, 0, (i + 1) % columns == 0 ? 0 : Gap, Gap);
                // Labels keep their own width and are not stretched to the card width.
                if (control is Label) continue;
                if (control.Width != cardWidth) control.Width = cardWidth;
            }
        }
        finally { _sizingChildren = false; }
    }
}
