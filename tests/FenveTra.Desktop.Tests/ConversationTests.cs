/*
 * Tests three pieces of conversation handling that need no window. ConversationHistoryFormatter
 * turns JSON of several shapes into ConversationMessage role and text pairs, within a message
 * count and a character cap. ConversationHistoryStore keeps, per user, a JSON index of recent
 * conversation ids in a directory. ChatMentionTextComposer does the text and caret arithmetic for
 * @mentions. The store tests each get a fresh directory under the temp path, deleted in Dispose.
 */
using System.Text.Json;

namespace FenveTra.Desktop.Tests;

public sealed class ConversationHistoryFormatterTests
{
    /// <summary>
    /// Parses the JSON and calls the formatter with limits large enough not to matter unless a test
    /// overrides them.
    /// </summary>
    private static IReadOnlyList<ConversationMessage> Parse(string json, int maxMessages = 100, int maxCharacters = 100_000)
    {
        using var document = JsonDocument.Parse(json);
        return ConversationHistoryFormatter.Parse(document.RootElement, maxMessages, maxCharacters);
    }

    [Fact]
    public void Finds_messages_in_an_array_or_under_up_to_three_data_wrappers()
    {
        Assert.Single(Parse("""[{"role":"user","text":"a"}]"""));
        Assert.Single(Parse("""{"Data":{"data":{"items":[{"role":"user","text":"a"}]}}}"""));
        Assert.Single(Parse("""{"data":{"data":{"data":[{"role":"user","text":"a"}]}}}"""));
        Assert.Empty(Parse("""{"data":{"data":{"data":{"messages":[{"role":"user","text":"a"}]}}}}"""));
    }

    [Fact]
    public void The_first_role_field_decides_and_only_known_roles_are_kept()
    {
        // "Human" is read as user and "AI" as assistant. The third item's first role field says
        // system, so it is dropped even though its sender says user.
        var messages = Parse("""[{"sender":"Human","text":"q"},{"type":"AI","text":"r"},{"role":"system","sender":"user","text":"x"}]""");
        Assert.Equal([new ConversationMessage("user", "q"), new ConversationMessage("assistant", "r")], messages);
    }

    [Fact]
    public void Text_comes_from_the_first_present_field_in_its_several_shapes()
    {
        // Traced through the five items: array parts are joined with new lines and the blank part
        // is skipped; an object is kept as its raw JSON; a number becomes its digits; a boolean
        // content drops the item even though text follows; blank text drops the item.
        var messages = Parse("""
            [{"role":"user","content":["a",{"text":"b"},{"content":"c"}," "]},
             {"role":"user","output":{"k":1}},
             {"role":"user","message":42},
             {"role":"user","content":true,"text":"ignored"},
             {"role":"user","text":"  "}]
            """);
        Assert.Equal([$"a{Environment.NewLine}b{Environment.NewLine}c", """{"k":1}""", "42"], messages.Select(message => message.Text));
    }

    [Fact]
    public void Long_messages_are_cut_and_marked()
        => Assert.Equal("abc\r\n[… message tronqué dans l’affichage]", Assert.Single(Parse("""[{"role":"user","text":"abcdef"}]""", maxCharacters: 3)).Text);

    [Fact]
    public void Legacy_pending_statuses_are_dropped_from_assistant_replies_only()
    {
        var messages = Parse("""[{"role":"assistant","text":"Connexion à FENVETRA…"},{"role":"assistant","text":"Chargement de la conversation..."},{"role":"user","text":"Connexion à Hermes"}]""");
        Assert.Equal([new ConversationMessage("user", "Connexion à Hermes")], messages);
    }

    [Fact]
    public void The_limit_counts_raw_items_and_a_zero_limit_gives_nothing()
    {
        // With a limit of 2, only the first two raw items are read. The tool item uses up one
        // place and is then dropped, so "c" is never reached. A limit of 0 gives an empty list.
        Assert.Equal(["b"], Parse("""[{"role":"tool","text":"a"},{"role":"user","text":"b"},{"role":"user","text":"c"}]""", maxMessages: 2).Select(message => message.Text));
        Assert.Empty(Parse("""[{"role":"user","text":"a"}]""", maxMessages: 0));
    }
}

/// <summary>
/// xUnit makes a new instance for each test, so each one has its own directory and user id.
/// </summary>
public sealed class ConversationHistoryStoreTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "fenvetra-history-" + Guid.NewGuid().ToString("N"));
    private readonly Guid _user = Guid.NewGuid();

    public void Dispose()
    {
        if (Directory.Exists(_directory)) Directory.Delete(_directory, recursive: true);
    }

    /// <summary>
    /// Writes n as 32 lower-case hex digits, zero-padded, which is the id shape the store accepts.
    /// </summary>
    private static string Id(int n) => n.ToString("x32");

    /// <summary>
    /// The index file for the test user, named from the user's GUID in "N" format.
    /// </summary>
    private string IndexPath => Path.Combine(_directory, $"conversations-{_user:N}.json");

    [Fact]
    public void Remembered_ids_are_kept_newest_first_in_lower_case_without_duplicates()
    {
        var store = new ConversationHistoryStore(_directory);
        var start = DateTimeOffset.UtcNow;
        store.Remember(_user, Id(1), start);
        store.Remember(_user, Id(2), start.AddMinutes(1));
        store.Remember(_user, Id(1), start.AddMinutes(2));
        store.Remember(_user, Id(0xAB).ToUpperInvariant(), start.AddMinutes(3));
        Assert.Equal([Id(0xAB), Id(1), Id(2)], new ConversationHistoryStore(_directory).GetRecent(_user).Select(entry => entry.Id));
        Assert.Empty(store.GetRecent(Guid.NewGuid()));
    }

    [Fact]
    public void An_id_that_is_not_32_hex_digits_is_refused()
    {
        var store = new ConversationHistoryStore(_directory);
        // A path-like value and a hyphenated GUID are both refused with an empty result. No index
        // file is written.
        Assert.Empty(store.Remember(_user, "../" + Id(1)[3..]));
        Assert.Empty(store.Remember(_user, Guid.NewGuid().ToString("D")));
        Assert.False(File.Exists(IndexPath));
    }

    [Fact]
    public void History_keeps_the_forty_newest()
    {
        var store = new ConversationHistoryStore(_directory);
        var start = DateTimeOffset.UtcNow;
        // With 41 ids remembered a minute apart, the 40 newest are kept, newest first, and id 1 is
        // dropped.
        for (var n = 1; n <= 41; n++) store.Remember(_user, Id(n), start.AddMinutes(n));
        var recent = store.GetRecent(_user);
        Assert.Equal(40, recent.Count);
        Assert.Equal(Id(41), recent[0].Id);
        Assert.DoesNotContain(recent, entry => entry.Id == Id(1));
    }

    [Fact]
    public void A_stored_index_is_cleaned_on_reading()
    {
        Directory.CreateDirectory(_directory);
        // The index file is written by hand with a duplicate differing only in case and one
        // invalid id. On reading, the duplicate collapses to the later of its two times, and the
        // invalid entry disappears.
        File.WriteAllText(IndexPath, $$"""
            [{"Id":"{{Id(1)}}","UpdatedAt":"2024-01-01T00:00:00+00:00"},
             {"Id":"{{Id(2)}}","UpdatedAt":"2024-01-02T00:00:00+00:00"},
             {"Id":"{{Id(1).ToUpperInvariant()}}","UpdatedAt":"2024-01-03T00:00:00+00:00"},
             {"Id":"not-an-id","UpdatedAt":"2024-01-04T00:00:00+00:00"}]
            """);
        var recent = new ConversationHistoryStore(_directory).GetRecent(_user);
        Assert.Equal([new DateTimeOffset(2024, 1, 3, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2024, 1, 2, 0, 0, 0, TimeSpan.Zero)], recent.Select(entry => entry.UpdatedAt));
    }

    [Fact]
    public void A_corrupt_or_oversized_index_reads_as_empty()
    {
        Directory.CreateDirectory(_directory);
        var store = new ConversationHistoryStore(_directory);
        // Unparseable content reads as an empty list.
        File.WriteAllText(IndexPath, "{ not json");
        Assert.Empty(store.GetRecent(_user));
        // The second file is valid JSON padded with 33 KiB of spaces. It is still read as empty,
        // so the file's size alone rejects it.
        File.WriteAllText(IndexPath, $$"""[{"Id":"{{Id(1)}}","UpdatedAt":"2024-01-01T00:00:00+00:00"}{{new string(' ', 33 * 1024)}}]""");
        Assert.Empty(store.GetRecent(_user));
    }
}

public sealed class ChatMentionTextComposerTests
{
    [Fact]
    public void Active_query_runs_from_a_free_standing_at_sign_to_the_caret()
    {
        // In "Salut @Ad et" with the caret at 9, the "@" is at 6 and the query is "Ad". A caret of
        // 99 is past the end of "@Ada" and is treated as the end, giving "Ada".
        Assert.True(ChatMentionTextComposer.TryGetActiveQuery("Salut @Ad et", 9, out var start, out var query));
        Assert.Equal((6, "Ad"), (start, query));
        Assert.True(ChatMentionTextComposer.TryGetActiveQuery("@Ada", 99, out start, out query));
        Assert.Equal((0, "Ada"), (start, query));
    }

    [Fact]
    public void No_active_query_without_a_free_standing_at_sign_on_the_caret_line()
    {
        // An "@" directly after a letter opens no query, and the out values come back as -1 and
        // "". A caret before the "@", an "@" on an earlier line than the caret, and null text also
        // give false.
        Assert.False(ChatMentionTextComposer.TryGetActiveQuery("a@b", 3, out var start, out var query));
        Assert.Equal((-1, ""), (start, query));
        Assert.False(ChatMentionTextComposer.TryGetActiveQuery("@Ada", 0, out _, out _));
        Assert.False(ChatMentionTextComposer.TryGetActiveQuery("@Ada\nsuite", 10, out _, out _));
        Assert.False(ChatMentionTextComposer.TryGetActiveQuery(null, 0, out _, out _));
    }

    [Fact]
    public void Suggestions_rank_prefix_matches_first_without_blanks_or_duplicates()
    {
        string[] names = ["Léa Marin", "Marc", "", "marc", "Anne-Marie", "Paul"];
        // The query is trimmed and matched ignoring case. "Marc" comes first as a prefix match,
        // then names containing "mar" in their given order. The blank name, the duplicate "marc"
        // and "Paul" are dropped. A null query keeps every name up to the limit of 2, and a limit
        // of 0 gives nothing.
        Assert.Equal(["Marc", "Léa Marin", "Anne-Marie"], ChatMentionTextComposer.FilterSuggestions(" mar ", names));
        Assert.Equal(["Léa Marin", "Marc"], ChatMentionTextComposer.FilterSuggestions(null, names, 2));
        Assert.Empty(ChatMentionTextComposer.FilterSuggestions("mar", names, 0));
    }

    [Fact]
    public void Completing_a_query_replaces_it_and_adds_only_the_missing_spaces()
    {
        // In "hi@Ad", replacing 2 to 5 gives "hi @Ada Lovelace " with a space added on each side,
        // and the caret at 17, the end. In "hi @A merci", both spaces already exist, so none is
        // added, and the caret lands at 7, just after "@Ada".
        Assert.Equal(("hi @Ada Lovelace ", 17), ChatMentionTextComposer.CompleteQuery("hi@Ad", 2, 5, "Ada Lovelace"));
        Assert.Equal(("hi @Ada merci", 7), ChatMentionTextComposer.CompleteQuery("hi @A merci", 3, 5, "Ada"));
    }

    [Fact]
    public void Inserting_replaces_the_selection_clamped_to_the_text()
    {
        // A selection reaching int.MaxValue is cut to the end of the text, so "xyz" is replaced
        // and the caret sits at 10. In "a b", the mention is placed at 1 and comes out framed by
        // single spaces.
        Assert.Equal(("Voir @Ada ", 10), ChatMentionTextComposer.Insert("Voir xyz", 5, int.MaxValue, "Ada"));
        Assert.Equal(("a @Ada b", 7), ChatMentionTextComposer.Insert("a b", 1, 1, "Ada"));
    }

    [Fact]
    public void A_blank_agent_name_is_refused()
    {
        // A blank or empty agent name throws an ArgumentException or a derived type, from both
        // Insert and CompleteQuery.
        Assert.ThrowsAny<ArgumentException>(() => ChatMentionTextComposer.Insert("a", 0, 0, " "));
        Assert.ThrowsAny<ArgumentException>(() => ChatMentionTextComposer.CompleteQuery("@a", 0, 2, ""));
    }
}
