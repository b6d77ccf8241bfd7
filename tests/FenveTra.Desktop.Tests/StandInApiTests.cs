// Tests of the desktop client's ApiClient against the stand-in FenveTra API (stubs/FenveTra.Api):
// sign-in and its refusals, password change and session revocation. Each test uses its own account
// or restores what it changes, so their order does not matter.
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using FenveTra.Contracts;

namespace FenveTra.Desktop.Tests;

/// <summary>
/// These tests share the collection's server with the other classes, so any seeded state they
/// change is seen there too.
/// </summary>
[Collection(StandInApiCollection.Name)]
public sealed class StandInApiTests(StandInApiFixture api)
{
    private const string SuperAdminEmail = "superadmin@fenvetra.test";
    private const string SuperAdminPassword = "Polaris-Sentinelle-2031";
    /// <summary>
    /// This must match the server's refusal text for an expired licence exactly.
    /// </summary>
    private const string LicenseMessage = "La licence de cette organisation a expiré. Contactez le SuperAdmin.";
    /// <summary>
    /// A fixed device id lets DeviceId be compared after sign-in.
    /// </summary>
    private static readonly Guid Device = new("7d1e0c2a-5b3f-4e6d-8a9b-0c1d2e3f4a5b");

    [Fact]
    public async Task Health_is_the_FenveTra_service()
    {
        using var http = new HttpClient();
        Assert.True(await new ApiClient(http).CheckHealthAsync(api.BaseUrl));
    }

    [Fact]
    public async Task SuperAdmin_signs_in_despite_the_expired_licence()
    {
        using var http = new HttpClient();
        var client = new ApiClient(http);

        // The padded, upper-cased email must still match the seeded account, and the returned
        // email is compared with the lower-case seed.
        Assert.True(await client.LoginAsync(api.BaseUrl, " " + SuperAdminEmail.ToUpperInvariant(), SuperAdminPassword, Device));

        Assert.False(string.IsNullOrWhiteSpace(client.AccessToken));
        Assert.Equal(SuperAdminEmail, client.User!.Email);
        Assert.Equal(UserRole.SuperAdmin, client.User.Role);
        Assert.False(client.User.MustChangePassword);
        Assert.Equal("Atelier Ardent SAS", client.User.OrganizationName);
        Assert.Equal(Device, client.DeviceId);
        // Revoking here leaves no live session behind.
        Assert.True(await client.RevokeCurrentSessionAsync());
    }

    [Fact]
    public async Task Wrong_password_or_unknown_email_is_refused()
    {
        using var http = new HttpClient();
        // A wrong password and an unknown email both come back as false, not an exception, so the
        // client cannot tell the two cases apart.
        Assert.False(await new ApiClient(http).LoginAsync(api.BaseUrl, "utilisateur@fenvetra.test", "Lune-Rousse-Atelier-74", Device));
        using var other = new HttpClient();
        Assert.False(await new ApiClient(other).LoginAsync(api.BaseUrl, "personne@fenvetra.test", "Lune-Rousse-Atelier-73", Device));
    }

    [Fact]
    public async Task Suspended_account_is_refused_with_403()
    {
        using var http = new HttpClient();
        // LoginAsync surfaces the 403 as UnauthorizedAccessException carrying the server's
        // message; the raw POST below shows the status and code behind it.
        var refused = await Assert.ThrowsAsync<UnauthorizedAccessException>(
            () => new ApiClient(http).LoginAsync(api.BaseUrl, "suspendu@fenvetra.test", "Orage-Suspendu-1957", Device));
        Assert.Equal("Ce compte est suspendu. Contactez l’administrateur de votre organisation.", refused.Message);

        var (status, body) = await PostAsync("api/auth/login", Login("suspendu@fenvetra.test", "Orage-Suspendu-1957"));
        Assert.Equal(HttpStatusCode.Forbidden, status);
        Assert.Contains("\"code\":\"account_suspended\"", body);
    }

    [Fact]
    public async Task Expired_licence_refuses_an_admin_with_402()
    {
        // Its own stand-in: other tests renew the shared one's licence.
        using var own = new StandInApiFixture();
        using var http = new HttpClient();
        var refused = await Assert.ThrowsAsync<UnauthorizedAccessException>(
            () => new ApiClient(http).LoginAsync(own.BaseUrl, "admin@fenvetra.test", "Boreal-Gestion-4821", Device));
        Assert.Equal(LicenseMessage, refused.Message);

        // The raw POST goes to this test's own server, not the shared one.
        var (status, body) = await PostAsync("api/auth/login", Login("admin@fenvetra.test", "Boreal-Gestion-4821"), baseUrl: own.BaseUrl);
        Assert.Equal(HttpStatusCode.PaymentRequired, status);
        Assert.Contains("\"code\":\"license_expired\"", body);
    }

    [Fact]
    public async Task Repeated_failures_are_throttled_with_a_retry_delay()
    {
        // A random email per run means the failure counter for this account starts at zero,
        // whatever ran before.
        var email = $"essais-{Guid.NewGuid():N}@fenvetra.test";
        // Five failures are still answered as plain refusals; the sixth attempt below is
        // throttled.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            using var http = new HttpClient();
            Assert.False(await new ApiClient(http).LoginAsync(api.BaseUrl, email, "mauvais-mot-de-passe", Device));
        }

        using var last = new HttpClient();
        // The throttled answer becomes ApiRateLimitException, whose message states the retry delay
        // in whole seconds.
        var throttled = await Assert.ThrowsAsync<ApiRateLimitException>(
            () => new ApiClient(last).LoginAsync(api.BaseUrl, email, "mauvais-mot-de-passe", Device));
        Assert.Matches(@"^Trop de tentatives de connexion pour ce compte\. Réessayez dans \d+ s\.$", throttled.Message);
    }

    [Fact]
    public async Task Password_change_validates_then_issues_a_new_session()
    {
        using var http = new HttpClient();
        var client = new ApiClient(http);
        Assert.True(await client.LoginAsync(api.BaseUrl, SuperAdminEmail, SuperAdminPassword, Device));

        // A new password that is too short is refused with 400 before anything changes, and the
        // client raises HttpRequestException with the status in its message.
        var tooShort = await Assert.ThrowsAsync<HttpRequestException>(
            () => client.ChangePasswordAsync(new ChangePasswordRequest(SuperAdminPassword, "Court-123", "Court-123")));
        Assert.Contains("400", tooShort.Message);

        const string replacement = "Nouvelle-Etoile-2032";
        // The old token is kept to prove that the previous session stops working after the change.
        var oldToken = client.AccessToken;
        await client.ChangePasswordAsync(new ChangePasswordRequest(SuperAdminPassword, replacement, replacement));
        try
        {
            Assert.False(string.IsNullOrWhiteSpace(client.AccessToken));
            Assert.NotEqual(oldToken, client.AccessToken);
            Assert.False(client.User!.MustChangePassword);
            // The old bearer now gets 401 on logout, so the change revoked the previous session.
            Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync("api/auth/logout", null, oldToken)).Status);
        }
        finally
        {
            // Put the seeded password back with the new session, so the other tests can sign in.
            await client.ChangePasswordAsync(new ChangePasswordRequest(replacement, SuperAdminPassword, SuperAdminPassword));
        }
        // This revokes the session that the restoring change left on the client.
        Assert.True(await client.RevokeCurrentSessionAsync());
    }

    [Fact]
    public async Task Revoked_session_token_gets_401()
    {
        using var http = new HttpClient();
        var client = new ApiClient(http);
        Assert.True(await client.LoginAsync(api.BaseUrl, SuperAdminEmail, SuperAdminPassword, Device));
        var token = client.AccessToken;

        Assert.True(await client.RevokeCurrentSessionAsync());

        // A direct POST with the saved token gets 401, showing the server ended that session.
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync("api/auth/logout", null, token)).Status);
        // A second revoke through the same client returns false instead of throwing.
        Assert.False(await client.RevokeCurrentSessionAsync());
    }

    /// <summary>
    /// This builds the raw login body for status checks, with the third field set to true and a
    /// fixed device label.
    /// </summary>
    private static LoginRequest Login(string email, string password) =>
        new(email, password, true, Device, "FenveTra · Tests");

    /// <summary>
    /// The helper bypasses ApiClient to read the raw status and body. baseUrl defaults to the
    /// shared server, and the added trailing slash makes relative paths resolve under it.
    /// </summary>
    private async Task<(HttpStatusCode Status, string Body)> PostAsync(string path, object? body, string? token = null, string? baseUrl = null)
    {
        using var http = new HttpClient { BaseAddress = new Uri((baseUrl ?? api.BaseUrl) + "/") };
        // A null body sends the POST with no content.
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = body is null ? null : JsonContent.Create(body) };
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await http.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }
}
