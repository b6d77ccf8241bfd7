/*
 * Turns a JSON conversation payload of loosely known shape into user and assistant messages.
 * FindMessages finds the message array: the root itself, a "messages" or "items" array, or one
 * reached through "data" properties. Parse reads a role from one of several fields, maps it to
 * "user" or "assistant", and extracts text from string, parts-array, object or number content. It
 * then truncates the text and drops assistant placeholder status lines. Every property lookup is
 * case-insensitive.
 */
using System.Text.Json;

namespace FenveTra.Desktop;

public sealed record ConversationMessage(string Role, string Text);

public static class ConversationHistoryFormatter
{
    public static IReadOnlyList<ConversationMessage> Parse(JsonElement root, int maxMessages = 100, int maxCharactersPerMessage = 100_000)
    {
        // A limit of zero or less yields an empty list rather than an error.
        if (maxMessages <= 0 || maxCharactersPerMessage <= 0) return [];

        var items = FindMessages(root, 0);
        var result = new List<ConversationMessage>();
        // The limit counts raw items before skipping, so fewer messages than maxMessages can come
        // back even if later items are valid.
        foreach (var item in items.Take(maxMessages))
        {
            // Each field is tried in turn, and a missing or non-string field falls through to the
            // next one.
            var role = NormalizeRole(ReadStringProperty(item, "role") ?? ReadStringProperty(item, "sender") ?? ReadStringProperty(item, "message_type") ?? ReadStringProperty(item, "type"));
            if (role is null) continue;
            var text = ReadMessageText(item);
            if (string.IsNullOrWhiteSpace(text)) continue;
            // The truncation note is appended after the cut, so a truncated text ends up longer
            // than maxCharactersPerMessage.
            if (text.Length > maxCharactersPerMessage) text = text[..maxCharactersPerMessage] + "\r\n[… message tronqué dans l’affichage]";
            // The status check runs after truncation and only on assistant messages, so a user
            // typing the same phrase keeps the message.
            if (role == "assistant" && IsLegacyPendingStatus(text)) continue;
            result.Add(new ConversationMessage(role, text));
        }

        return result;
    }

    private static JsonElement[] FindMessages(JsonElement root, int depth)
    {
        if (root.ValueKind == JsonValueKind.Array) return root.EnumerateArray().ToArray();
        // Recursion through "data" stops at depth 3, though an array reached at that depth is
        // still returned.
        if (depth >= 3 || root.ValueKind != JsonValueKind.Object) return [];
        foreach (var property in new[] { "messages", "items" })
        {
            // "messages" wins over "items", and a non-array value is skipped rather than returned.
            if (TryGetProperty(root, property, out var value) && value.ValueKind == JsonValueKind.Array) return value.EnumerateArray().ToArray();
        }

        return TryGetProperty(root, "data", out var data) ? FindMessages(data, depth + 1) : [];
    }

    private static string? NormalizeRole(string? role) => role?.Trim().ToLowerInvariant() switch
    {
        "user" or "human" => "user",
        "assistant" or "ai" => "assistant",
        _ => null
    };

    private static bool IsLegacyPendingStatus(string text)
    {
        // Trailing dots, ellipses and line breaks are ignored, so "Connexion à FENVETRA…" still
        // matches.
        var normalized = text.Trim().TrimEnd('.', '…', ' ', '\r', '\n');
        // Matching is whole-string, so a reply that merely begins with one of these phrases is
        // kept.
        return normalized.Equals("Connexion à Hermes", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("Connexion à FENVETRA", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("FENVETRA prépare votre réponse", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("Chargement de la conversation", StringComparison.OrdinalIgnoreCase);
    }

    private static string? ReadMessageText(JsonElement item)
    {
        // The first property present wins whatever its kind, so a null "content" returns null
        // without trying "text".
        if (!TryGetProperty(item, "content", out var value) && !TryGetProperty(item, "text", out value) && !TryGetProperty(item, "message", out value) && !TryGetProperty(item, "output", out value)) return null;
        if (value.ValueKind == JsonValueKind.String) return value.GetString();
        if (value.ValueKind == JsonValueKind.Array)
        {
            var parts = new List<string>();
            foreach (var part in value.EnumerateArray())
            {
                // String parts and objects with a string "text" or "content" are kept; other parts
                // are ignored, and blank parts are dropped when joining.
                if (part.ValueKind == JsonValueKind.String) parts.Add(part.GetString() ?? "");
                else if (TryGetProperty(part, "text", out var text) && text.ValueKind == JsonValueKind.String) parts.Add(text.GetString() ?? "");
                else if (TryGetProperty(part, "content", out var content) && content.ValueKind == JsonValueKind.String) parts.Add(content.GetString() ?? "");
            }
            return string.Join(Environment.NewLine, parts.Where(part => !string.IsNullOrWhiteSpace(part)));
        }
        // Objects and numbers come back as raw JSON text; booleans and null give no text.
        return value.ValueKind is JsonValueKind.Object or JsonValueKind.Number ? value.ToString() : null;
    }

    private static string? ReadStringProperty(JsonElement item, string name) => TryGetProperty(item, name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// The linear scan returns the first name matching case-insensitively when several differ only
    /// in case.
    /// </summary>
    private static bool TryGetProperty(JsonElement item, string name, out JsonElement value)
    {
        if (item.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in item.EnumerateObject())
            {
                if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }
}
