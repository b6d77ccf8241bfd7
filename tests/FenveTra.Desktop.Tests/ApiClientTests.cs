/*
 * Runs ApiClient against canned HTTP replies and checks how it turns status codes, bodies and
 * headers into a result or an exception, and how it reads a chat reply sent as an event stream.
 * ApiClientErrorTests covers two paths. On the login path a 401 gives false, while 402 and 403
 * throw UnauthorizedAccessException with the body's message or a fallback chosen by status. On the
 * signed-in GET path a 402 is split by the body's code, a 429 becomes ApiRateLimitException and
 * other failures become HttpRequestException. ApiClientChatStreamTests feeds raw event text
 * through ChatStreamAsync and checks which deltas reach the callback and when the stream is
 * refused.
 */
using System.Net;
using System.Text.Json;
using FenveTra.Contracts;
using static FenveTra.Desktop.Tests.FakeHttpHandler;

namespace FenveTra.Desktop.Tests;

public sealed class ApiClientErrorTests
{
    /// <summary>
    /// Text expected whenever a 402 brings no message of its own; both the login fallback and the
    /// GET fallback must produce it.
    /// </summary>
    private const string LicenceExpired = "La licence de cette organisation a expiré. Contactez le SuperAdmin.";

    /// <summary>
    /// Each call builds a fresh client whose handler returns this one response for any request, so
    /// only LoginAsync's handling of that reply is exercised; a new Guid is passed each time.
    /// </summary>
    private static Task<bool> LoginAnsweredAsync(HttpResponseMessage response)
        => new ApiClient(new HttpClient(new FakeHttpHandler(_ => response))).LoginAsync("http://fenvetra.test", "ada@example.test", "secret", Guid.NewGuid());

    /// <summary>
    /// Record.ExceptionAsync captures the exception instead of letting it propagate, and returns
    /// null if the GET succeeds, so Assert.IsType on the result also fails a test where nothing was
    /// thrown.
    /// </summary>
    private static async Task<Exception> GetFailureAsync(HttpResponseMessage response)
    {
        var (api, _) = await SignedInAsync(_ => response);
        return await Record.ExceptionAsync(() => api.GetAsync<JsonElement>("api/agents"));
    }

    [Fact]
    public async Task Login_with_wrong_credentials_returns_false()
        => Assert.False(await LoginAnsweredAsync(Empty(HttpStatusCode.Unauthorized)));

    [Fact]
    public async Task Login_refusal_carries_the_server_message()
    {
        var error = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => LoginAnsweredAsync(Json(HttpStatusCode.PaymentRequired, """{"message":"Licence suspendue."}""")));
        Assert.Equal("Licence suspendue.", error.Message);
    }

    [Fact]
    public async Task Login_refusal_without_a_message_falls_back_by_status()
    {
        // With an empty JSON object the message comes from the status alone: 403 gives the
        // suspended-account text and 402 gives the expired-licence text.
        var suspended = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => LoginAnsweredAsync(Json(HttpStatusCode.Forbidden, "{}")));
        var licence = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => LoginAnsweredAsync(Json(HttpStatusCode.PaymentRequired, "{}")));
        Assert.Equal("Ce compte est suspendu. Contactez l’administrateur de votre organisation.", suspended.Message);
        Assert.Equal(LicenceExpired, licence.Message);
    }

    [Fact]
    public async Task Login_refusal_without_a_body_falls_back_by_status()
    {
        var suspended = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => LoginAnsweredAsync(Empty(HttpStatusCode.Forbidden)));
        Assert.Equal("Ce compte est suspendu. Contactez l’administrateur de votre organisation.", suspended.Message);
    }

    [Fact]
    public async Task Login_after_a_health_check_on_the_same_client_signs_in()
    {
        // Both ApiClient instances share this one HttpClient, so the test proves that
        // CheckHealthAsync leaves it usable for a later LoginAsync. The handler answers /health
        // with a service body and every other path with a token and a user.
        var http = new HttpClient(new FakeHttpHandler(request => request.RequestUri!.AbsolutePath == "/health"
            ? Json(HttpStatusCode.OK, """{"service":"fenvetra-api"}""")
            : Json(HttpStatusCode.OK, """{"accessToken":"token-1","user":{"email":"ada@example.test"}}""")));
        Assert.True(await new ApiClient(http).CheckHealthAsync("http://fenvetra.test"));
        Assert.True(await new ApiClient(http).LoginAsync("http://fenvetra.test", "ada@example.test", "secret", Guid.NewGuid()));
    }

    [Fact]
    public async Task Expired_billing_throws_its_own_exception()
    {
        // A 402 whose code is billing_expired gets its own exception type, while any other code
        // stays an UnauthorizedAccessException carrying the server's message.
        var error = await GetFailureAsync(Json(HttpStatusCode.PaymentRequired, """{"message":"Abonnement expiré.","code":"billing_expired"}"""));
        Assert.Equal("Abonnement expiré.", Assert.IsType<BillingAccessExpiredException>(error).Message);
    }

    [Fact]
    public async Task Other_payment_refusal_throws_unauthorized_with_the_server_message()
    {
        var error = await GetFailureAsync(Json(HttpStatusCode.PaymentRequired, """{"message":"Licence échue.","code":"license_expired"}"""));
        Assert.Equal("Licence échue.", Assert.IsType<UnauthorizedAccessException>(error).Message);
    }

    [Fact]
    public async Task Payment_refusal_without_a_body_gives_the_licence_message()
    {
        var error = await GetFailureAsync(Empty(HttpStatusCode.PaymentRequired));
        Assert.Equal(LicenceExpired, Assert.IsType<UnauthorizedAccessException>(error).Message);
    }

    [Fact]
    public async Task Rate_limit_adds_the_retry_delay_to_the_server_message()
    {
        var response = Json((HttpStatusCode)429, """{"message":"Trop de requêtes."}""");
        // A 90-second Retry-After is appended to the server message as " Réessayez dans 90 s.", so
        // "Trop de requêtes." becomes "Trop de requêtes. Réessayez dans 90 s.".
        response.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(90));
        var error = await GetFailureAsync(response);
        Assert.Equal("Trop de requêtes. Réessayez dans 90 s.", Assert.IsType<ApiRateLimitException>(error).Message);
    }

    [Fact]
    public async Task Rate_limit_without_body_or_delay_gives_the_default_message()
    {
        // With neither a body nor a Retry-After header, a fixed default text replaces both parts.
        var error = await GetFailureAsync(Empty((HttpStatusCode)429));
        Assert.Equal("Trop de tentatives. Attendez avant de réessayer.", Assert.IsType<ApiRateLimitException>(error).Message);
    }

    [Fact]
    public async Task Other_failure_status_throws_http_request_exception()
        => Assert.IsType<HttpRequestException>(await GetFailureAsync(Json(HttpStatusCode.InternalServerError, """{"message":"boom"}""")));
}

public sealed class ApiClientChatStreamTests
{
    /// <summary>
    /// Returns the final response together with every callback call, in order, as (delta, agent id,
    /// agent name) tuples.
    /// </summary>
    private static async Task<(ChatResponse? Result, List<(string Delta, string? AgentId, string? AgentName)> Deltas)> StreamAsync(HttpResponseMessage response)
    {
        var (api, _) = await SignedInAsync(_ => response);
        var deltas = new List<(string, string?, string?)>();
        var result = await api.ChatStreamAsync(new ChatRequest("Bonjour", "c1", null, null, null, null, false, null), (delta, id, name) => deltas.Add((delta, id, name)));
        return (result, deltas);
    }

    [Fact]
    public async Task Deltas_reach_the_callback_with_their_agent_and_completed_gives_the_response()
    {
        // Only two tuples arrive. The second event's agentId is a number, so it reaches the
        // callback as null, and its missing agentName is null too. The empty delta is never passed
        // on. The completed event's message becomes the result.
        var (result, deltas) = await StreamAsync(Events(
            "event: delta\ndata: {\"delta\":\"Bon\",\"agentId\":\"a1\",\"agentName\":\"Ada\"}\n\n" +
            "event: delta\ndata: {\"delta\":\"jour\",\"agentId\":7}\n\n" +
            "event: delta\ndata: {\"delta\":\"\"}\n\n" +
            "event: completed\ndata: {\"message\":\"Bonjour\"}\n\n"));
        Assert.Equal([("Bon", "a1", "Ada"), ("jour", null, null)], deltas);
        Assert.Equal("Bonjour", result!.Message);
    }

    [Fact]
    public async Task Data_lines_of_one_event_are_joined_and_comment_lines_ignored()
    {
        // Lines starting with ':' are comments, even between two data lines. The two data lines
        // are joined before parsing, so the JSON split across them still reads as one value.
        var (result, _) = await StreamAsync(Events(
            ": keep-alive\n\nevent: completed\ndata: {\"message\":\n: keep-alive\ndata: \"Bonjour\"}\n\n"));
        Assert.Equal("Bonjour", result!.Message);
    }

    [Fact]
    public async Task A_last_event_without_a_blank_line_is_still_read()
    {
        // The final event lacks the closing blank line, yet it is still handled when the body
        // ends.
        var (result, _) = await StreamAsync(Events("event: completed\ndata: {\"message\":\"Fin\"}"));
        Assert.Equal("Fin", result!.Message);
    }

    [Fact]
    public async Task An_error_event_throws_its_message_and_stops_reading()
    {
        // The completed event after the error is never read; the error's message becomes the
        // InvalidOperationException message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => StreamAsync(Events(
            "event: error\ndata: {\"message\":\"Quota atteint.\"}\n\nevent: completed\ndata: {\"message\":\"x\"}\n\n")));
        Assert.Equal("Quota atteint.", error.Message);
    }

    [Fact]
    public async Task A_reply_that_is_not_an_event_stream_is_rejected()
    {
        // A 200 with a plain JSON body is refused even though it carries a message, because no
        // event stream was started.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => StreamAsync(Json(HttpStatusCode.OK, """{"message":"Bonjour"}""")));
        Assert.Equal("L’API n’a pas démarré le flux de réponse attendu.", error.Message);
    }

    [Fact]
    public async Task A_stream_without_completed_event_throws()
    {
        // Deltas alone never make a result: without a completed event the call throws instead of
        // returning the partial text.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => StreamAsync(Events("event: delta\ndata: {\"delta\":\"Bon\"}\n\n")));
        Assert.Equal("Le flux de réponse s’est terminé sans résultat final.", error.Message);
    }
}
