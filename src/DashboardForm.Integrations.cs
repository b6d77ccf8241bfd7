using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using FenveTra.Contracts;

namespace FenveTra.Desktop;

public sealed partial class DashboardForm
{
    /// <summary>Closure class of the "Toolsets & Skills" row handlers (DashboardForm.IntegrationRowHandlers.cs): owner is the form.</summary>
    private sealed class IntegrationsPageContext
    {
        public DashboardForm owner = null!;
    }

    // Cached workspace snapshot of the user dialog (ShowAdminUserDialogAsync); a successful save drops it.
    private object? _workspace;

    // An MCP catalogue install whose outcome is unknown. Kept in memory only, for this session, so
    // no entered secret is written to disk.
    private PendingMcpInstallation? _pendingMcpInstallation;

    private void SavePendingMcpInstallation(PendingMcpInstallation installation) => _pendingMcpInstallation = installation;

    private void ClearPendingMcpInstallation() => _pendingMcpInstallation = null;

    /// <summary>
    /// Turns a failed answer of a call made through <c>_api.Http</c> into the same exceptions as
    /// ApiClient: 429 → ApiRateLimitException, 402 → BillingAccessExpiredException or the licence
    /// refusal, 401/403 → UnauthorizedAccessException with the server's message. A server that says
    /// the change may have been applied gives MutationOutcomeUncertainException; anything else an
    /// HttpRequestException carrying the status and the server's message, or the fallback.
    /// </summary>
    private static async Task EnsureApiSuccessAsync(HttpResponseMessage response, string fallbackMessage)
    {
        if (response.IsSuccessStatusCode) return;
        ApiError? error = null;
        try
        {
            if (response.Content is not null) error = await response.Content.ReadFromJsonAsync<ApiError>(DesktopJsonSerializerOptions.Default);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException) { }
        var message = string.IsNullOrWhiteSpace(error?.Message) ? fallbackMessage : error!.Message;
        switch (response.StatusCode)
        {
            case (HttpStatusCode)429:
                if (response.Headers.RetryAfter?.Delta is { } retryAfter)
                    message += $" Réessayez dans {Math.Max(1, (int)Math.Ceiling(retryAfter.TotalSeconds))} s.";
                throw new ApiRateLimitException(message);
            case HttpStatusCode.PaymentRequired:
                if (error?.Code == "billing_expired") throw new BillingAccessExpiredException(message);
                throw new UnauthorizedAccessException(string.IsNullOrWhiteSpace(error?.Message)
                    ? "La licence de cette organisation a expiré. Contactez le SuperAdmin."
                    : message);
            case HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden:
                throw new UnauthorizedAccessException(message);
        }
        if (error?.Code == "mutation_outcome_uncertain") throw new MutationOutcomeUncertainException(message);
        var failure = new HttpRequestException(message);
        failure.StatusCode = response.StatusCode;
        throw failure;
    }

    /// <summary>
    /// The last check before an OAuth authorisation link goes to the shell: an https page, or http
    /// on this machine only, with a host and no embedded credentials.
    /// </summary>
    private static bool TryValidateOAuthNavigation(Uri url, out string message)
    {
        if (!url.IsAbsoluteUri || string.IsNullOrWhiteSpace(url.Host))
        {
            message = "Le lien d’autorisation n’est pas une adresse web complète.";
            return false;
        }
        if (url.Scheme != Uri.UriSchemeHttps && !(url.Scheme == Uri.UriSchemeHttp && url.IsLoopback))
        {
            message = "Le lien d’autorisation doit utiliser https.";
            return false;
        }
        if (!string.IsNullOrEmpty(url.UserInfo))
        {
            message = "Le lien d’autorisation ne doit pas contenir d’identifiants.";
            return false;
        }
        message = "";
        return true;
    }

    /// <summary>A toolset, skill or catalogue item as a card: its title, description and state.</summary>
    private Panel JsonItemCard(JsonElement item)
    {
        var title = HermesCatalogFormatter.GetDisplayTitle(item, "Élément sans nom");
        var parts = new List<string?>();
        if (item.ValueKind == JsonValueKind.Object)
        {
            parts.Add(ReadProperty(item, "description"));
            if (item.TryGetProperty("enabled", out var enabled) && enabled.ValueKind is JsonValueKind.True or JsonValueKind.False)
                parts.Add(enabled.ValueKind == JsonValueKind.True ? "Actif" : "Inactif");
            parts.Add(ReadProperty(item, "category"));
            parts.Add(ReadProperty(item, "source"));
            if (item.TryGetProperty("tools", out var tools) && tools.ValueKind == JsonValueKind.Array)
                parts.Add($"{tools.GetArrayLength()} outil(s)");
        }
        var body = string.Join(" · ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
        return WhiteCard(title, body);
    }
}

/// <summary>Serialiser options of the calls made through <c>_api.Http</c>: the web defaults (camelCase, case-insensitive).</summary>
internal static class DesktopJsonSerializerOptions
{
    public static JsonSerializerOptions Default { get; } = new(JsonSerializerDefaults.Web);
}

/// <summary>An MCP catalogue install whose outcome is not known yet, with the values it was sent with.</summary>
internal sealed record PendingMcpInstallation(string Id, string Name, string EntrySource, IReadOnlyDictionary<string, string> EnvironmentValues);

/// <summary>The server could not tell whether a change it was asked for was applied.</summary>
internal sealed class MutationOutcomeUncertainException(string message) : Exception(message);

/// <summary>Reads the Hermes payloads of the "Toolsets & Skills" page defensively.</summary>
internal static class HermesCatalogFormatter
{
    /// <summary>Longest status word accepted from the server.</summary>
    public const int MaximumStatusLength = 64;

    /// <summary>Highest tool count shown after an MCP test; larger values read as "not reported".</summary>
    public const int MaximumToolCount = 10_000;

    private const int MaximumUrlLength = 2048;
    private const int MaximumEnvironmentVariables = 64;
    private const int MaximumPromptLength = 300;
    private static readonly Regex EnvironmentName = new("^[A-Za-z_][A-Za-z0-9_]{0,127}$", RegexOptions.CultureInvariant);
    private static readonly string[] ItemArrays = ["items", "toolsets", "skills", "entries", "data"];
    private static readonly string[] EnvironmentArrays = ["required_environment", "requiredEnvironment", "environment", "env"];

    /// <summary>The items of a list payload: a bare array, or the first array among items/toolsets/skills/entries/data.</summary>
    public static IReadOnlyList<JsonElement> ExtractItems(JsonElement payload)
    {
        if (payload.ValueKind == JsonValueKind.Array) return payload.EnumerateArray().ToArray();
        if (payload.ValueKind == JsonValueKind.Object)
        {
            foreach (var name in ItemArrays)
                if (payload.TryGetProperty(name, out var items) && items.ValueKind == JsonValueKind.Array)
                    return items.EnumerateArray().ToArray();
        }
        return Array.Empty<JsonElement>();
    }

    /// <summary>The first of title, label, name or id that is a non-blank string; a string item is its own title.</summary>
    public static string GetDisplayTitle(JsonElement item, string fallback)
    {
        if (item.ValueKind == JsonValueKind.String) return string.IsNullOrWhiteSpace(item.GetString()) ? fallback : item.GetString()!;
        if (item.ValueKind != JsonValueKind.Object) return fallback;
        foreach (var name in new[] { "title", "label", "name", "id" })
            if (item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()))
                return value.GetString()!;
        return fallback;
    }

    /// <summary>The body of an MCP server card: state, transport, address or command, authentication, source and tools.</summary>
    public static string FormatMcpServerDetails(JsonElement server, bool enabled)
    {
        var parts = new List<string> { enabled ? "Actif" : "Inactif" };
        void add(string label, string name)
        {
            var value = ReadSafeString(server, name, MaximumUrlLength);
            if (!string.IsNullOrWhiteSpace(value)) parts.Add(label + value);
        }
        add("Transport : ", "transport");
        add("URL : ", "url");
        add("Commande : ", "command");
        add("Authentification : ", "auth");
        add("Source : ", "source");
        if (server.ValueKind == JsonValueKind.Object && server.TryGetProperty("tools", out var tools) && tools.ValueKind == JsonValueKind.Array)
            parts.Add($"{tools.GetArrayLength()} outil(s)");
        else if (server.ValueKind == JsonValueKind.Object && server.TryGetProperty("toolCount", out var count) && count.ValueKind == JsonValueKind.Number && count.TryGetInt32(out var toolCount) && toolCount is >= 0 and <= MaximumToolCount)
            parts.Add($"{toolCount} outil(s)");
        add("Dernière erreur : ", "error");
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// A string property, trimmed, or null when it is missing, not a string, longer than
    /// maxLength or holds control characters.
    /// </summary>
    public static string? ReadSafeString(JsonElement element, string name, int maxLength)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String) return null;
        var text = value.GetString()?.Trim();
        if (string.IsNullOrEmpty(text) || text!.Length > maxLength || text.Any(char.IsControl)) return null;
        return text;
    }

    /// <summary>A URL property that is an absolute http(s) address of reasonable length, or null.</summary>
    public static Uri? RequireSafeHermesInternalUrl(JsonElement element, string name)
    {
        var text = ReadSafeString(element, name, MaximumUrlLength);
        if (text is null || !Uri.TryCreate(text, UriKind.Absolute, out var url)) return null;
        return url.Scheme == Uri.UriSchemeHttps || url.Scheme == Uri.UriSchemeHttp ? url : null;
    }

    /// <summary>
    /// The variables a catalogue entry needs: an array (required_environment, requiredEnvironment,
    /// environment or env) of names, or of objects {name, prompt|description, required, secret}.
    /// No array means none. Throws InvalidDataException for any other shape, a bad or repeated
    /// name, an overlong prompt or too many variables.
    /// </summary>
    public static List<HermesCatalogEnvironmentVariable> ExtractRequiredEnvironment(JsonElement entry)
    {
        var variables = new List<HermesCatalogEnvironmentVariable>();
        if (entry.ValueKind != JsonValueKind.Object) return variables;
        JsonElement schema = default;
        var found = false;
        foreach (var name in EnvironmentArrays)
            if (entry.TryGetProperty(name, out schema) && schema.ValueKind != JsonValueKind.Null) { found = true; break; }
        if (!found) return variables;
        if (schema.ValueKind != JsonValueKind.Array) throw new InvalidDataException("Le schéma des variables doit être une liste.");
        if (schema.GetArrayLength() > MaximumEnvironmentVariables) throw new InvalidDataException("Trop de variables dans le schéma.");
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in schema.EnumerateArray())
        {
            string? variableName;
            string? prompt = null;
            var required = true;
            var secret = false;
            if (item.ValueKind == JsonValueKind.String)
            {
                variableName = item.GetString();
            }
            else if (item.ValueKind == JsonValueKind.Object)
            {
                variableName = item.TryGetProperty("name", out var nameValue) && nameValue.ValueKind == JsonValueKind.String ? nameValue.GetString() : null;
                foreach (var promptName in new[] { "prompt", "description", "label" })
                {
                    if (!item.TryGetProperty(promptName, out var promptValue) || promptValue.ValueKind == JsonValueKind.Null) continue;
                    if (promptValue.ValueKind != JsonValueKind.String) throw new InvalidDataException("Le libellé d’une variable doit être un texte.");
                    prompt = promptValue.GetString();
                    break;
                }
                required = ReadFlag(item, "required", true);
                secret = ReadFlag(item, "secret", false);
            }
            else throw new InvalidDataException("Chaque variable doit être un nom ou un objet.");
            if (variableName is null || !EnvironmentName.IsMatch(variableName)) throw new InvalidDataException("Nom de variable invalide.");
            if (!names.Add(variableName)) throw new InvalidDataException("Variable en double : " + variableName);
            prompt = string.IsNullOrWhiteSpace(prompt) ? variableName : prompt!.Trim();
            if (prompt.Length > MaximumPromptLength || prompt.Any(char.IsControl)) throw new InvalidDataException("Libellé de variable invalide.");
            // A plain name says nothing about secrecy: names that look like credentials are masked.
            if (item.ValueKind == JsonValueKind.String)
                secret = new[] { "KEY", "TOKEN", "SECRET", "PASSWORD", "PASS" }.Any(marker => variableName.ToUpperInvariant().Contains(marker));
            variables.Add(new HermesCatalogEnvironmentVariable(variableName, prompt, required, secret));
        }
        return variables;
    }

    private static bool ReadFlag(JsonElement item, string name, bool fallback)
    {
        if (!item.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) return fallback;
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new InvalidDataException($"« {name} » doit valoir true ou false.")
        };
    }
}
