/*
 * Tests the desktop helpers that have no window of their own, with plain calls and fixed numbers.
 * DesktopNavigationLoadGate marks which page load is still current. DesktopCatalogFilter decides
 * whether a catalog item passes a text query and a state choice. DesktopLayoutMetrics holds the
 * width arithmetic used by the login, the card grids, the chat bubbles and the conversation
 * sidebar. DesktopLoadingProgress steps through loading messages.
 */
namespace FenveTra.Desktop.Tests;

public sealed class DesktopNavigationLoadGateTests
{
    [Fact]
    public void Only_the_latest_load_is_current()
    {
        // Each Begin hands out a token and makes every earlier token stale, so a load that
        // finishes late can be recognised and ignored.
        var gate = new DesktopNavigationLoadGate();
        var first = gate.Begin();
        var second = gate.Begin();
        Assert.False(gate.IsCurrent(first));
        Assert.True(gate.IsCurrent(second));
    }
}

public sealed class DesktopCatalogFilterTests
{
    [Fact]
    public void State_filter_keeps_enabled_disabled_or_all_items()
    {
        // Traced: with a second argument of 1, an item whose flag is true passes and a null flag
        // does not. With 2, only false passes. With 0, any flag passes, including null.
        Assert.True(DesktopCatalogFilter.Matches("", 1, "web", "", true));
        Assert.False(DesktopCatalogFilter.Matches("", 1, "web", "", null));
        Assert.True(DesktopCatalogFilter.Matches("", 2, "web", "", false));
        Assert.False(DesktopCatalogFilter.Matches("", 2, "web", "", true));
        Assert.True(DesktopCatalogFilter.Matches("", 0, "web", "", null));
    }

    [Fact]
    public void Query_is_trimmed_and_searched_in_name_or_description_ignoring_case()
    {
        // The query is trimmed and compared ignoring case. A match in either the name or the
        // description is enough.
        Assert.True(DesktopCatalogFilter.Matches("  WEB ", 0, "Recherche web", "", true));
        Assert.True(DesktopCatalogFilter.Matches("pdf", 0, "Lecteur", "Lit les PDF", true));
        Assert.False(DesktopCatalogFilter.Matches("pdf", 0, "Lecteur", "Lit les images", true));
    }

    [Fact]
    public void A_hidden_state_rejects_an_item_whatever_the_query()
        => Assert.False(DesktopCatalogFilter.Matches("web", 2, "web", "web", true));
}

public sealed class DesktopLayoutMetricsTests
{
    [Fact]
    public void Login_shows_the_brand_panel_from_the_breakpoint_and_keeps_the_card_within_bounds()
    {
        // The brand panel appears from 1000 pixels. A 400-pixel window gives a 352-pixel card,
        // with 320 as the floor and 470 as the ceiling.
        Assert.False(DesktopLayoutMetrics.LoginShowsBrandPanel(999));
        Assert.True(DesktopLayoutMetrics.LoginShowsBrandPanel(1000));
        Assert.Equal(352, DesktopLayoutMetrics.LoginCardWidth(400));
        Assert.Equal(320, DesktopLayoutMetrics.LoginCardWidth(100));
        Assert.Equal(470, DesktopLayoutMetrics.LoginCardWidth(2000));
    }

    [Fact]
    public void Grid_counts_cards_with_their_gaps_within_one_and_the_maximum()
    {
        // 1000 pixels with 300-pixel cards and at most 4 columns gives 3. Zero width still gives
        // 1, and 5000 pixels is held to a maximum of 2. Three columns in 1000 pixels are 324 wide
        // each, and a width too small still gives 1.
        Assert.Equal(3, DesktopLayoutMetrics.GridColumnCount(1000, 300, 4));
        Assert.Equal(1, DesktopLayoutMetrics.GridColumnCount(0, 300, 4));
        Assert.Equal(2, DesktopLayoutMetrics.GridColumnCount(5000, 300, 2));
        Assert.Equal(324, DesktopLayoutMetrics.GridCardWidth(1000, 3));
        Assert.Equal(1, DesktopLayoutMetrics.GridCardWidth(10, 3));
    }

    [Fact]
    public void Grid_rejects_invalid_sizes()
    {
        // A zero card width, a negative fourth argument or zero columns throws an
        // ArgumentOutOfRangeException or a derived type.
        Assert.ThrowsAny<ArgumentOutOfRangeException>(() => DesktopLayoutMetrics.GridColumnCount(1000, 0, 3));
        Assert.ThrowsAny<ArgumentOutOfRangeException>(() => DesktopLayoutMetrics.GridColumnCount(1000, 300, 3, -1));
        Assert.ThrowsAny<ArgumentOutOfRangeException>(() => DesktopLayoutMetrics.GridCardWidth(1000, 0));
    }

    [Fact]
    public void Chat_bubbles_take_a_share_of_the_width_within_bounds_capped_by_the_pane()
    {
        // At 1000 pixels a user bubble gets 520 and an assistant bubble 780. A user bubble stops
        // at 560 even at 3000 pixels. At 300 an assistant bubble gets 260, and at 150 a bubble
        // takes the whole pane.
        Assert.Equal(520, DesktopLayoutMetrics.ChatBubbleWidth(1000, fromUser: true));
        Assert.Equal(780, DesktopLayoutMetrics.ChatBubbleWidth(1000, fromUser: false));
        Assert.Equal(560, DesktopLayoutMetrics.ChatBubbleWidth(3000, fromUser: true));
        Assert.Equal(260, DesktopLayoutMetrics.ChatBubbleWidth(300, fromUser: false));
        Assert.Equal(150, DesktopLayoutMetrics.ChatBubbleWidth(150, fromUser: true));
    }

    [Fact]
    public void Conversation_sidebar_shows_from_1120_pixels()
    {
        // This 1120-pixel breakpoint is the one the chat test's 1500 and 900 pixel windows sit on
        // either side of.
        Assert.False(DesktopLayoutMetrics.ShowConversationSidebar(1119));
        Assert.True(DesktopLayoutMetrics.ShowConversationSidebar(1120));
    }
}

public sealed class DesktopLoadingProgressTests
{
    [Fact]
    public void Advances_through_the_messages_and_stays_on_the_last()
    {
        // Advance returns true while it moves to a next message. On the last message it returns
        // false and stays where it is.
        var progress = new DesktopLoadingProgress(["a", "b"]);
        Assert.True(progress.Advance());
        Assert.Equal("b", progress.CurrentMessage);
        Assert.False(progress.Advance());
        Assert.Equal("b", progress.CurrentMessage);
    }

    [Fact]
    public void Requires_at_least_one_non_blank_message()
    {
        // An empty list, or any blank entry among otherwise valid ones, throws exactly
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => new DesktopLoadingProgress([]));
        Assert.Throws<ArgumentException>(() => new DesktopLoadingProgress(["a", " "]));
    }
}
