/*
 * Stacks chat bubble panels top to bottom in a scrolling panel, sizing each one to its text. The
 * layout runs again whenever a child is added or removed or the panel changes size.
 * RelayoutMessages walks the children in collection order and sizes each bubble from its
 * "ChatMessageText" label and optional button. It keeps a running top, places each bubble at that
 * top less the scroll offset, and sets the scrollable height from the final total.
 */
namespace FenveTra.Desktop;

/// <summary>
/// Keeps chat bubbles width-bound and stacked as the transcript resizes or grows.
/// </summary>
internal sealed class ChatTranscriptPanel : Panel
{
    private const int BubbleGap = 10;
    /// <summary>
    /// Set for the length of a layout pass, so a call that arrives while bubbles are being resized
    /// returns at once instead of nesting.
    /// </summary>
    private bool _layingOut;

    public ChatTranscriptPanel()
    {
        AutoScroll = true;
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    protected override void OnControlAdded(ControlEventArgs e)
    {
        base.OnControlAdded(e);
        // The layout runs before scrolling so the new bubble already has its final location;
        // scrolling is skipped until the window handle exists.
        RelayoutMessages();
        if (e.Control is not null && IsHandleCreated)
            ScrollControlIntoView(e.Control);
    }

    protected override void OnControlRemoved(ControlEventArgs e)
    {
        base.OnControlRemoved(e);
        RelayoutMessages();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        RelayoutMessages();
    }

    public void RelayoutMessages()
    {
        // A disposed panel is left alone, and a call made during a layout pass returns at once.
        if (_layingOut || IsDisposed) return;
        _layingOut = true;
        try
        {
            var verticalScrollWidth = SystemInformation.VerticalScrollBarWidth;
            // The scrollbar width is always reserved, shown or not. For example, a client width of
            // 800 with 20 of horizontal padding and a 17-pixel scrollbar gives 763; narrow panels
            // floor at 220.
            var contentWidth = Math.Max(220, ClientSize.Width - Padding.Horizontal - verticalScrollWidth);
            var top = Padding.Top;
            foreach (var control in Controls.Cast<Control>())
            {
                if (control is not Panel bubble) continue;
                var isUser = string.Equals(bubble.Name, "UserMessageBubble", StringComparison.Ordinal);
                var isNotice = string.Equals(bubble.Name, "NoticeMessageBubble", StringComparison.Ordinal);
                var contentLabel = bubble.Controls.OfType<Label>().FirstOrDefault(label => label.Name == "ChatMessageText");
                var listenButton = bubble.Controls.OfType<Button>().FirstOrDefault();
                // Notice bubbles span the whole content width, while the width of user and other
                // bubbles comes from DesktopLayoutMetrics.ChatBubbleWidth.
                var maxBubbleWidth = isNotice ? contentWidth : DesktopLayoutMetrics.ChatBubbleWidth(contentWidth, isUser);
                var maximumTextWidth = Math.Max(120, maxBubbleWidth - bubble.Padding.Horizontal);
                // A 10,000-pixel bound lets the text measure at close to its unwrapped width,
                // which is the width the bubble would like to have.
                var ideal = contentLabel is null
                    ? maximumTextWidth
                    : TextRenderer.MeasureText(contentLabel.Text, contentLabel.Font, new Size(10_000, int.MaxValue),
                        TextFormatFlags.NoPadding | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Width;
                var minimumWidth = Math.Min(maxBubbleWidth, isNotice ? maxBubbleWidth : 228);
                // Other bubbles get the text width plus padding, plus 8 when a button is present,
                // clamped between 228 (or the maximum, if that is smaller) and the maximum. For
                // example, 150 + 24 + 8 = 182 is raised to 228.
                var bubbleWidth = isNotice ? maxBubbleWidth : Math.Clamp(ideal + bubble.Padding.Horizontal + (listenButton is null ? 0 : 8),
                    minimumWidth, maxBubbleWidth);
                bubble.Width = bubbleWidth;
                var innerWidth = Math.Max(120, bubbleWidth - bubble.Padding.Horizontal);
                var labelHeight = 0;
                if (contentLabel is not null)
                {
                    // Measuring again at the final inner width gives the wrapped height; the label
                    // is given at least one font line, plus 2 pixels.
                    var measured = TextRenderer.MeasureText(contentLabel.Text, contentLabel.Font, new Size(innerWidth, int.MaxValue),
                        TextFormatFlags.NoPadding | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
                    labelHeight = Math.Max(contentLabel.Font.Height, measured.Height + 2);
                    contentLabel.SetBounds(bubble.Padding.Left, bubble.Padding.Top, innerWidth, labelHeight);
                }
                var nextTop = bubble.Padding.Top + labelHeight;
                if (listenButton is not null)
                {
                    var y = nextTop + 8;
                    var controlWidth = Math.Min(132, innerWidth);
                    // The button sits 8 pixels below the text, is at most 132 wide and 34 high,
                    // and its bottom becomes the content bottom.
                    listenButton.SetBounds(bubble.Padding.Left, y, controlWidth, 34);
                    nextTop = listenButton.Bottom;
                }
                // Bubbles are never shorter than 56 pixels.
                bubble.Height = Math.Max(56, nextTop + bubble.Padding.Bottom);
                // User bubbles line up with the right edge of the content area; everything else
                // starts at the left padding. A location is taken from the visible top, so the
                // scroll offset is subtracted from the stacked height.
                var left = isUser ? Padding.Left + contentWidth - bubbleWidth : Padding.Left;
                bubble.Location = new Point(left, top - VerticalScroll.Value);
                top += bubble.Height + BubbleGap;
            }
            // The accumulated top, including the gap after the last bubble, becomes the scrollable
            // height.
            AutoScrollMinSize = new Size(0, top + Padding.Bottom);
        }
        finally { _layingOut = false; }
    }
}
