using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace FenveTra.Desktop;

public sealed record HermesPluginUpdateResult(HttpStatusCode StatusCode, JsonElement Body);

/// <summary>Updates an installed Hermes plugin, with the capability consent step.</summary>
public static class HermesPluginUpdateClient
{
    /// <summary>
    /// Posts <c>{name, acceptCapabilities}</c> to <c>api/hermes/plugins/update</c>. A 2xx or a 409
    /// (the consent request <c>plugin_update_consent_required</c>, or a refusal) is returned with
    /// its JSON body, which is an empty object when the body is empty; any other status throws.
    /// </summary>
    public static async Task<HermesPluginUpdateResult> UpdateAsync(
        HttpClient http,
        string? accessToken,
        string pluginDirectoryName,
        bool acceptCapabilities,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/hermes/plugins/update")
        {
            Content = JsonContent.Create(new { name = pluginDirectoryName, acceptCapabilities })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await http.SendAsync(request, ct);
        if (response.StatusCode != HttpStatusCode.Conflict) response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync();
        using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
        return new HermesPluginUpdateResult(response.StatusCode, document.RootElement.Clone());
    }
}
