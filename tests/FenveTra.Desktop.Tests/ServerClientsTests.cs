/*
 * These are unit tests of ApiClient against FakeHttpHandler, an in-process handler that answers
 * every request from a lambda and records each request as a tuple of method, path, bearer and
 * body. SignedInAsync returns a client that already sends the bearer token-1, together with the
 * handler, so each test scripts the reply and then checks both the client's result and the exact
 * request sent. They cover three flows: revoking a session, a plugin update where a 409 consent
 * answer comes back as data instead of an exception, and polling an MCP catalogue install job
 * until it completes or fails.
 */
using System.Net;
using static FenveTra.Desktop.Tests.FakeHttpHandler;

namespace FenveTra.Desktop.Tests;

public sealed class SessionLogoutTests
{
    [Fact]
    public async Task Revocation_posts_the_bearer_and_is_confirmed_by_a_success_status()
    {
        var (api, server) = await SignedInAsync(_ => Empty(HttpStatusCode.NoContent));
        Assert.True(await api.RevokeCurrentSessionAsync());
        // Exactly one request must have been recorded, and it must be the logout POST carrying the
        // signed-in bearer and no body.
        Assert.Equal((HttpMethod.Post, "/api/auth/logout", "token-1", null), Assert.Single(server.Requests));
    }

    [Fact]
    public async Task Revocation_refused_by_the_server_is_not_confirmed()
    {
        var (api, _) = await SignedInAsync(_ => Empty(HttpStatusCode.Unauthorized));
        // A 401 from the server means the revocation was not confirmed, and the client reports
        // this as false rather than throwing.
        Assert.False(await api.RevokeCurrentSessionAsync());
    }

    [Fact]
    public async Task Without_a_session_nothing_is_sent()
    {
        var server = new FakeHttpHandler(_ => Empty(HttpStatusCode.NoContent));
        // When the client has never signed in, the method returns false without sending anything,
        // so the handler's list stays empty.
        Assert.False(await new ApiClient(new HttpClient(server)).RevokeCurrentSessionAsync());
        Assert.Empty(server.Requests);
    }
}

public sealed class HermesPluginUpdateTests
{
    [Fact]
    public async Task The_consent_request_is_returned_not_thrown()
    {
        // The 409 answer carries a machine-readable code plus the capability changes the user must
        // accept.
        var (api, server) = await SignedInAsync(_ => Json(HttpStatusCode.Conflict,
            """{"code":"plugin_update_consent_required","message":"Nouvelles capacités.","capabilityChanges":["réseau"]}"""));
        // Passing false declines the new capabilities, so the server answers with the consent
        // request.
        var (status, body) = await api.UpdateHermesPluginAsync("meteo", false);
        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.Equal("plugin_update_consent_required", body.GetProperty("code").GetString());
        // The body is JSON holding the plugin name and the consent flag.
        Assert.Equal((HttpMethod.Post, "/api/hermes/plugins/update", "token-1", """{"name":"meteo","acceptCapabilities":false}"""), Assert.Single(server.Requests));
    }

    [Fact]
    public async Task Another_failure_status_throws()
    {
        var (api, _) = await SignedInAsync(_ => Json(HttpStatusCode.BadGateway, "{}"));
        // Only the consent 409 is turned into a result; a 502 still surfaces as
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.UpdateHermesPluginAsync("meteo", true));
    }
}

public sealed class HermesMcpInstallTrackerTests
{
    [Fact]
    public async Task Polls_the_job_reporting_each_attempt_until_it_completes()
    {
        var statuses = new Queue<string>(["running", "completed"]);
        // Each poll dequeues the next status, so a third poll would hit an empty queue and throw;
        // the loop therefore has to stop as soon as it sees "completed".
        var (api, server) = await SignedInAsync(_ => Json(HttpStatusCode.OK, $$"""{"status":"{{statuses.Dequeue()}}"}"""));
        var attempts = new List<int>();
        await api.WaitForMcpCatalogInstallAsync("job 1", attempts.Add);
        // The callback receives a 1-based attempt number for each poll.
        Assert.Equal([1, 2], attempts);
        // The job id is URI-escaped into the path, so the space in "job 1" becomes %20.
        Assert.All(server.Requests, request => Assert.Equal((HttpMethod.Get, "/api/mcp/catalog/install/job%201", "token-1", null), request));
    }

    [Fact]
    public async Task A_failed_job_throws_a_completed_install_exception_with_the_server_message()
    {
        var (api, _) = await SignedInAsync(_ => Json(HttpStatusCode.OK, """{"status":"failed","message":"Manifeste invalide."}"""));
        var error = await Assert.ThrowsAsync<HermesMcpInstallException>(() => api.WaitForMcpCatalogInstallAsync("job-1"));
        // Completed is true here because the job ended with a failure and is no longer running.
        Assert.True(error.Completed);
        Assert.Equal("Manifeste invalide.", error.Message);
    }
}
