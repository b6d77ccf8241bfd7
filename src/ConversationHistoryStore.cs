/*
 * Keeps a per-user list of recent conversation ids in a small JSON file, by default under the
 * local application data folder. GetRecent reads and cleans that list. Remember puts an id first
 * and rewrites the file through a temporary sibling and a move. Disk and parse failures are
 * caught, so callers get an empty or unsaved list instead of an exception.
 */
using System.Text.Json;

namespace FenveTra.Desktop;

public sealed record ConversationHistoryEntry(string Id, DateTimeOffset UpdatedAt)
{
    /// <summary>
    /// Shows local time in short form and the first eight characters of the id.
    /// </summary>
    public string Label => $"{UpdatedAt.ToLocalTime():g} · {Id[..8]}";
    public override string ToString() => Label;
}

public sealed class ConversationHistoryStore
{
    private const int MaxEntries = 40;
    private const long MaxIndexBytes = 32 * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _directory;

    public ConversationHistoryStore(string? directory = null)
    {
        _directory = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenveTra");
    }

    public IReadOnlyList<ConversationHistoryEntry> GetRecent(Guid userId)
    {
        try
        {
            var path = GetPath(userId);
            var info = new FileInfo(path);
            // A missing file or one over 32 KiB is read as an empty history.
            if (!info.Exists || info.Length > MaxIndexBytes) return [];
            var entries = JsonSerializer.Deserialize<List<ConversationHistoryEntry>>(File.ReadAllText(path)) ?? [];
            // Invalid ids are dropped, case-insensitive duplicates collapse to their newest entry,
            // and the result is sorted newest first and capped at 40.
            return entries.Where(entry => entry is not null && IsSafeId(entry.Id))
                .GroupBy(entry => entry.Id, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(entry => entry.UpdatedAt).First())
                .OrderByDescending(entry => entry.UpdatedAt)
                .Take(MaxEntries)
                .ToArray();
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException or ArgumentException)
        {
            return [];
        }
    }

    public IReadOnlyList<ConversationHistoryEntry> Remember(Guid userId, string conversationId, DateTimeOffset? updatedAt = null)
    {
        // An invalid id writes nothing and just returns the current list.
        if (!IsSafeId(conversationId)) return GetRecent(userId);
        var current = GetRecent(userId).Where(entry => !string.Equals(entry.Id, conversationId, StringComparison.OrdinalIgnoreCase));
        // The new entry is stored lower-cased and placed first, with the current UTC time unless a
        // time is given.
        var entries = current
            .Prepend(new ConversationHistoryEntry(conversationId.ToLowerInvariant(), updatedAt ?? DateTimeOffset.UtcNow))
            .Take(MaxEntries)
            .ToArray();
        var path = GetPath(userId);
        // A unique sibling lets several desktop instances write independently; replacing the target makes it atomic.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(_directory);
            File.WriteAllText(temporary, JsonSerializer.Serialize(entries, JsonOptions));
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // History is a convenience cache; an unavailable local profile must not block sending and receiving.
        }
        finally
        {
            try
            {
                // Removes the temporary file whenever the move did not consume it.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        // The updated list is returned even when writing failed.
        return entries;
    }

    private string GetPath(Guid userId) => Path.Combine(_directory, $"conversations-{userId:N}.json");
    /// <summary>
    /// Ids must be exactly 32 hex digits, the same "N" form used in the file name.
    /// </summary>
    private static bool IsSafeId(string? value) => value is { Length: 32 } && Guid.TryParseExact(value, "N", out _) && value.All(Uri.IsHexDigit);
}
