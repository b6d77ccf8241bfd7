using System.Net.Http.Headers;

namespace FenveTra.Desktop;

/// <summary>Revokes the session of this device on the server at sign-out.</summary>
public sealed class DesktopSessionLogoutClient(HttpClient http)
{
    /// <summary>
    /// True only when the server answers 2xx; any other status gives false. Network errors and
    /// cancellation propagate to the caller.
    /// </summary>
    public async Task<bool> RevokeCurrentSessionAsync(string accessToken, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/auth/logout");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await http.SendAsync(request, ct);
        return response.IsSuccessStatusCode;
    }
}
