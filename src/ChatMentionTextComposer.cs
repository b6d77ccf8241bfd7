/*
 * Detects an "@" mention being typed at the caret, ranks candidate names for it, and rewrites the
 * text with the chosen name. TryGetActiveQuery yields the mention's start index and partial query.
 * FilterSuggestions orders names for that query. CompleteQuery then replaces the span from that
 * start to the caret, while Insert replaces an arbitrary selection. Both rewriting methods pad the
 * mention with spaces and return a caret placed just after it.
 */
namespace FenveTra.Desktop;

public static class ChatMentionTextComposer
{
    public static bool TryGetActiveQuery(string? text, int caretPosition, out int mentionStart, out string query)
    {
        var source = text ?? string.Empty;
        var caret = Math.Clamp(caretPosition, 0, source.Length);
        // Searching backward from caret - 1 finds the nearest '@' before the caret; a caret at 0
        // has nothing before it.
        var start = caret == 0 ? -1 : source.LastIndexOf('@', caret - 1);
        // The '@' must open the text or follow whitespace, so "a@b" is not a mention. Example: "hi
        // @Al" with caret 6 gives start 3 and query "Al".
        if (start < 0 || (start > 0 && !char.IsWhiteSpace(source[start - 1])))
        {
            mentionStart = -1;
            query = string.Empty;
            return false;
        }

        var typedQuery = source[(start + 1)..caret];
        // A second '@' or a line break between the '@' and the caret means the caret has left that
        // mention.
        if (typedQuery.IndexOfAny(['@', '\r', '\n']) >= 0)
        {
            mentionStart = -1;
            query = string.Empty;
            return false;
        }

        mentionStart = start;
        query = typedQuery;
        return true;
    }

    public static IReadOnlyList<string> FilterSuggestions(string? query, IEnumerable<string> availableNames, int maxSuggestions = 8)
    {
        if (maxSuggestions <= 0) return [];

        var normalizedQuery = query?.Trim() ?? string.Empty;
        // Distinct keeps the first spelling of names that differ only in case; the later Index is
        // counted after this removal.
        var names = availableNames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        if (normalizedQuery.Length == 0) return [.. names.Take(maxSuggestions)];

        // Only names containing the query are kept, prefix matches first, then input order.
        // Example: query "an" over ["Bran", "Anna"] gives Anna, then Bran.
        return names
            .Select((name, index) => (Name: name, Index: index, Prefix: name.StartsWith(normalizedQuery, StringComparison.OrdinalIgnoreCase)))
            .Where(item => item.Name.Contains(normalizedQuery, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => item.Prefix)
            .ThenBy(item => item.Index)
            .Take(maxSuggestions)
            .Select(item => item.Name)
            .ToArray();
    }

    public static (string Text, int CaretPosition) CompleteQuery(string? text, int mentionStart, int caretPosition, string agentName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(agentName);
        var source = text ?? string.Empty;
        var start = Math.Clamp(mentionStart, 0, source.Length);
        // Clamping the caret to at least start keeps the removed span from being negative.
        var caret = Math.Clamp(caretPosition, start, source.Length);
        var before = source[..start];
        var after = source[caret..];
        var prefix = before.Length > 0 && !char.IsWhiteSpace(before[^1]) ? " " : string.Empty;
        // A trailing space is added unless whitespace already follows. Example: "hi @Al" with
        // start 3, caret 6 and "Alice" gives "hi @Alice " and caret 10.
        var suffix = after.Length == 0 || !char.IsWhiteSpace(after[0]) ? " " : string.Empty;
        var mention = prefix + "@" + agentName + suffix;
        var composed = before + mention + after;
        return (composed, before.Length + mention.Length);
    }

    public static (string Text, int CaretPosition) Insert(string? text, int selectionStart, int selectionLength, string agentName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(agentName);
        var source = text ?? string.Empty;
        var start = Math.Clamp(selectionStart, 0, source.Length);
        // The long sum cannot overflow for huge lengths, a negative length counts as zero, and the
        // end never passes the text.
        var end = (int)Math.Min(source.Length, (long)start + Math.Max(0, selectionLength));
        var before = source[..start];
        var after = source[end..];
        var prefix = before.Length > 0 && !char.IsWhiteSpace(before[^1]) ? " " : string.Empty;
        var suffix = after.Length == 0 || !char.IsWhiteSpace(after[0]) ? " " : string.Empty;
        var mention = prefix + "@" + agentName + suffix;
        var result = before + mention + after;
        return (result, before.Length + mention.Length);
    }
}
