// The test's own server: answers each request of the client under test with a canned response
// and records what was sent.
using System.Net;
using System.Text;

namespace FenveTra.Desktop.Tests;

internal sealed class FakeHttpHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(HttpMethod Method, string Path, string? Bearer, string? Body)> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync();
        Requests.Add((request.Method, request.RequestUri!.PathAndQuery, request.Headers.Authorization?.Parameter, body));
        return answer(request);
    }

    public static HttpResponseMessage Json(HttpStatusCode status, string json)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>No body, as a real server answer reads on the client (an empty content, not none).</summary>
    public static HttpResponseMessage Empty(HttpStatusCode status)
        => new(status) { Content = new ByteArrayContent([]) };

    public static HttpResponseMessage Events(string stream)
        => new(HttpStatusCode.OK) { Content = new StringContent(stream, Encoding.UTF8, "text/event-stream") };

    /// <summary>An ApiClient signed in with the token "token-1"; every other request goes to <paramref name="answer"/>.</summary>
    public static async Task<(ApiClient Api, FakeHttpHandler Server)> SignedInAsync(Func<HttpRequestMessage, HttpResponseMessage> answer)
    {
        var server = new FakeHttpHandler(request => request.RequestUri!.AbsolutePath == "/api/auth/login"
            ? Json(HttpStatusCode.OK, """{"accessToken":"token-1","user":{"email":"ada@example.test"},"deviceId":"00000000-0000-0000-0000-000000000001"}""")
            : answer(request));
        var api = new ApiClient(new HttpClient(server));
        Assert.True(await api.LoginAsync("http://fenvetra.test", "ada@example.test", "secret", Guid.NewGuid()));
        server.Requests.Clear();
        return (api, server);
    }
}
