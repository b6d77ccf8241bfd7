/*
 * Keeps one signed-in session for the desktop app and sends its calls to the service over a single
 * HttpClient. LoginAsync or CheckHealthAsync first binds the base address; a sign-in then stores
 * the access token, user and device id, which ChangePasswordAsync replaces and ClearSession
 * empties. Most later requests attach that token as a bearer header when they are built, run under
 * a timeout linked to the caller's token by CreateTimeout, and pass their response through
 * EnsureSuccessAsync, which turns rate limits and billing refusals into specific exceptions.
 * ChatStreamAsync reads a chat answer as server-sent events, handing text pieces to a callback
 * until a final result arrives.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net;
using System.Text;
using System.Text.Json;
using FenveTra.Contracts;

namespace FenveTra.Desktop;

public sealed class ApiClient(HttpClient http)
{
    /// <summary>
    /// Set only by LoginAsync and ChangePasswordAsync and emptied by ClearSession; every bearer
    /// header below reads it at the moment the request is built.
    /// </summary>
    public string? AccessToken { get; private set; }
    public UserDto? User { get; private set; }
    public Guid? DeviceId { get; private set; }
    /// <summary>
    /// The base address is the one BindBaseAddress set during LoginAsync or CheckHealthAsync, or
    /// whatever the injected client was given.
    /// </summary>
    public Uri ServiceBaseAddress => http.BaseAddress!;
    public string BaseUrl => ServiceBaseAddress.ToString();
    public Guid? UserId => User?.Id;

    /// <summary>
    /// Cached bearer client, reused by Http while its base address still matches the inner client's
    /// and rebuilt after BindBaseAddress changes it.
    /// </summary>
    private HttpClient? _bearerHttp;

    /// <summary>
    /// A client over the same connection and base address whose requests carry this session's
    /// bearer token. It maps no error: its callers check the answers themselves.
    /// </summary>
    public HttpClient Http => _bearerHttp is { } client && client.BaseAddress == http.BaseAddress
        ? client
        : _bearerHttp = new HttpClient(new BearerForwardingHandler(this, http)) { BaseAddress = http.BaseAddress, Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>Sends each request through the session's client with the current bearer token.</summary>
    private sealed class BearerForwardingHandler(ApiClient api, HttpClient inner) : HttpMessageHandler
    {
        /// <summary>
        /// The request's content object and headers are carried over to the copy as they are, and
        /// only the Authorization header is replaced.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A message goes through one HttpClient only, so the inner client gets a copy.
            var copy = new HttpRequestMessage(request.Method, request.RequestUri) { Content = request.Content, Version = request.Version };
            foreach (var header in request.Headers) copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
            // The token is read on every send, so a new session from LoginAsync or
            // ChangePasswordAsync applies to the cached client without rebuilding it.
            copy.Headers.Authorization = new AuthenticationHeaderValue("Bearer", api.AccessToken);
            // The outer client has an infinite timeout, so any limit comes from the inner client
            // or from the caller's cancellation token.
            return inner.SendAsync(copy, cancellationToken);
        }
    }

    /// <summary>
    /// Only forgets the session locally; RevokeCurrentSessionAsync ends it on the server but
    /// returns false without a token, so it has to run before this.
    /// </summary>
    public void ClearSession()
    {
        AccessToken = null;
        User = null;
        DeviceId = null;
    }

    /// <summary>
    /// Returns false on 401 without touching the stored session, throws UnauthorizedAccessException
    /// on 403 or 402, and lets EnsureSuccessAsync map any other failure.
    /// </summary>
    public async Task<bool> LoginAsync(string baseUrl, string email, string password, Guid deviceId, CancellationToken ct = default)
    {
        using var timeout = CreateTimeout(ct, TimeSpan.FromSeconds(20));
        // Bound before the post because the relative login path resolves against this address.
        BindBaseAddress(baseUrl);
        using var response = await http.PostAsJsonAsync("api/auth/login", new LoginRequest(email, password, true, deviceId, "FenveTra · Windows"), timeout.Token);
        if (response.StatusCode == HttpStatusCode.Unauthorized) return false;
        if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.PaymentRequired)
        {
            ApiError? error = null;
            // An empty body or one that isn't JSON leaves error null, so the French message chosen
            // by status code is used instead.
            try { error = response.Content.Headers.ContentLength is 0 ? null : await response.Content.ReadFromJsonAsync<ApiError>(timeout.Token); }
            catch (JsonException) { }
            throw new UnauthorizedAccessException(
                error?.Message
                ?? (response.StatusCode == HttpStatusCode.PaymentRequired
                    ? "La licence de cette organisation a expiré. Contactez le SuperAdmin."
                    : "Ce compte est suspendu. Contactez l’administrateur de votre organisation."));
        }
        await EnsureSuccessAsync(response, timeout.Token);

        // A JSON null body sets all three fields to null, and the method then reports false.
        var login = await response.Content.ReadFromJsonAsync<LoginResponse>(timeout.Token);
        AccessToken = login?.AccessToken;
        User = login?.User;
        DeviceId = login?.DeviceId;
        return AccessToken is not null;
    }

    /// <summary>
    /// Needs the current token; on success the server's new session replaces all three fields, and
    /// a failure or an empty answer leaves the old session in place.
    /// </summary>
    public async Task ChangePasswordAsync(ChangePasswordRequest change, CancellationToken ct = default)
    {
        using var timeout = CreateTimeout(ct, TimeSpan.FromSeconds(30));
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/auth/password/change") { Content = JsonContent.Create(change) };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        using var response = await http.SendAsync(req, timeout.Token);
        await EnsureSuccessAsync(response, timeout.Token);

        var login = await response.Content.ReadFromJsonAsync<LoginResponse>(timeout.Token)
            ?? throw new InvalidOperationException("L’API n’a pas retourné la nouvelle session.");
        AccessToken = login.AccessToken;
        User = login.User;
        DeviceId = login.DeviceId;
    }

    /// <summary>
    /// The client refuses a new BaseAddress once it has sent a request, so an unchanged address is
    /// left as it is.
    /// </summary>
    private void BindBaseAddress(string baseUrl)
    {
        var baseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
        if (http.BaseAddress != baseAddress) http.BaseAddress = baseAddress;
    }

    /// <summary>
    /// Sends no token and sets no timeout of its own; a body that isn't JSON makes
    /// JsonDocument.Parse throw instead of returning false.
    /// </summary>
    public async Task<bool> CheckHealthAsync(string baseUrl, CancellationToken ct = default)
    {
        BindBaseAddress(baseUrl);
        using var response = await http.GetAsync("health", ct);
        if (!response.IsSuccessStatusCode) return false;

        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        // True only when the JSON has a "service" string equal to "fenvetra-api", which tells this
        // service apart from another server answering on the same address.
        return document.RootElement.TryGetProperty("service", out var service) &&
            service.GetString() == "fenvetra-api";
    }

    /// <summary>
    /// The same shape is used by the typed helpers below: a 30 s timeout linked to ct, a bearer
    /// header, the mapping in EnsureSuccessAsync, then a JSON body that can come back as null.
    /// </summary>
    public async Task<T?> GetAsync<T>(string path, CancellationToken ct = default)
    {
        using var timeout = CreateTimeout(ct, TimeSpan.FromSeconds(30));
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        using var response = await http.SendAsync(request, timeout.Token);
        await EnsureSuccessAsync(response, timeout.Token);
        return await response.Content.ReadFromJsonAsync<T>(timeout.Token);
    }

    public Task<LlmHealthDto?> LlmHealthAsync(CancellationToken ct = default) => GetAsync<LlmHealthDto>("api/llm/health", ct);

    /// <summary>Reloads the signed-in user, so rights changed on the server show without a new sign-in.</summary>
    public async Task<UserDto?> AccessAsync(CancellationToken ct = default) => User = await GetAsync<UserDto>("api/auth/me", ct) ?? User;

    /// <summary>
    /// Unlike the helpers, this has no timeout of its own; only ct and the client's own timeout
    /// bound it.
    /// </summary>
    public async Task<ChatResponse?> ChatAsync(ChatRequest chat, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/chat") { Content = JsonContent.Create(chat) };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        using var response = await http.SendAsync(req, ct);
        await EnsureSuccessAsync(response, ct);
        return await response.Content.ReadFromJsonAsync<ChatResponse>(ct);
    }

    public async Task<ChatResponse?> ChatStreamAsync(
        ChatRequest chat,
        Action<string, string?, string?> onTextDelta,
        CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/chat") { Content = JsonContent.Create(chat) };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        // ResponseHeadersRead returns as soon as the headers arrive, so the events below are read
        // while the server is still writing them.
        using var response = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        await EnsureSuccessAsync(response, ct);
        // A success status carrying any other media type, such as a plain JSON answer, is refused
        // instead of being parsed line by line.
        if (!string.Equals(response.Content.Headers.ContentType?.MediaType, "text/event-stream", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("L’API n’a pas démarré le flux de réponse attendu.");

        using var stream = await response.Content.ReadAsStreamAsync(ct);
        // leaveOpen is true because the stream has its own using and is disposed there.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true);
        var dataLines = new List<string>();
        string? eventName = null;
        ChatResponse? completed = null;

        // A blank line ends an event, a line starting with ':' is a comment, and only "event:" and
        // "data:" fields are kept; others such as "id:" are skipped.
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            if (line.Length == 0)
            {
                Dispatch();
                continue;
            }

            if (line.StartsWith(':')) continue;
            if (line.StartsWith("event:", StringComparison.Ordinal)) eventName = line["event:".Length..].Trim();
            else if (line.StartsWith("data:", StringComparison.Ordinal)) dataLines.Add(line["data:".Length..].TrimStart());
        }
        // Flushes a last event that the stream ended without a blank line after.
        Dispatch();
        // A stream that closes without a "completed" event is an error even if text deltas
        // arrived.
        return completed ?? throw new InvalidOperationException("Le flux de réponse s’est terminé sans résultat final.");

        void Dispatch()
        {
            // A blank line with no data pending only resets the event name.
            if (dataLines.Count == 0)
            {
                eventName = null;
                return;
            }

            // Several data lines of one event join with newlines: "data: {\"delta\":" then "data:
            // \"Hi\"}" give a two-line JSON text that parses as one object.
            var data = string.Join("\n", dataLines);
            // An event with another name or no name is dropped, but its buffer is still cleared
            // below.
            switch (eventName)
            {
                case "delta":
                    using (var payload = JsonDocument.Parse(data))
                    {
                        var root = payload.RootElement;
                        // agentId and agentName are passed only when they are JSON strings; an
                        // empty or missing delta never reaches the callback.
                        var delta = root.TryGetProperty("delta", out var value) ? value.GetString() : null;
                        var agentId = root.TryGetProperty("agentId", out var agent) && agent.ValueKind == JsonValueKind.String ? agent.GetString() : null;
                        var agentName = root.TryGetProperty("agentName", out var label) && label.ValueKind == JsonValueKind.String ? label.GetString() : null;
                        // The callback runs synchronously on the reading loop, so a slow handler
                        // delays reading the stream.
                        if (!string.IsNullOrEmpty(delta)) onTextDelta(delta, agentId, agentName);
                    }
                    break;
                case "completed":
                    // Web defaults match camelCase names without regard to case; a later
                    // "completed" event replaces an earlier one.
                    completed = JsonSerializer.Deserialize<ChatResponse>(data, new JsonSerializerOptions(JsonSerializerDefaults.Web));
                    break;
                case "error":
                    var error = JsonSerializer.Deserialize<ApiError>(data, new JsonSerializerOptions(JsonSerializerDefaults.Web));
                    // Throwing here ends the read loop, and the method never returns a result for
                    // this stream.
                    throw new InvalidOperationException(error?.Message ?? "La réponse du service IA a échoué.");
            }

            dataLines.Clear();
            eventName = null;
        }
    }

    /// <summary>
    /// Same steps as GetAsync with a JSON body; PatchJsonAsync and PutJsonAsync below differ only
    /// by method.
    /// </summary>
    public async Task<TResponse?> PostJsonAsync<TRequest, TResponse>(string path, TRequest data, CancellationToken ct = default)
    {
        using var timeout = CreateTimeout(ct, TimeSpan.FromSeconds(30));
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(data) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        using var response = await http.SendAsync(request, timeout.Token);
        await EnsureSuccessAsync(response, timeout.Token);
        return await response.Content.ReadFromJsonAsync<TResponse>(timeout.Token);
    }

    public async Task<(HttpStatusCode StatusCode, JsonElement Body)> UpdateHermesPluginAsync(
        string pluginDirectoryName,
        bool acceptCapabilities,
        CancellationToken ct = default)
    {
        // Passes the raw client and current token, so that call runs outside the bearer handler
        // and EnsureSuccessAsync.
        var result = await HermesPluginUpdateClient.UpdateAsync(http, AccessToken, pluginDirectoryName, acceptCapabilities, ct);
        return (result.StatusCode, result.Body);
    }

    public Task WaitForMcpCatalogInstallAsync(
        string action,
        Action<int>? onProgress = null,
        CancellationToken ct = default)
        => HermesMcpInstallTracker.WaitAsync(http, AccessToken, action, onProgress, cancellationToken: ct);

    /// <summary>
    /// A post without a body, otherwise identical to PostJsonAsync.
    /// </summary>
    public async Task<TResponse?> PostAsync<TResponse>(string path, CancellationToken ct = default)
    {
        using var timeout = CreateTimeout(ct, TimeSpan.FromSeconds(30));
        using var request = new HttpRequestMessage(HttpMethod.Post, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        using var response = await http.SendAsync(request, timeout.Token);
        await EnsureSuccessAsync(response, timeout.Token);
        return await response.Content.ReadFromJsonAsync<TResponse>(timeout.Token);
    }

    public async Task<TResponse?> PatchJsonAsync<TRequest, TResponse>(string path, TRequest data, CancellationToken ct = default)
    {
        using var timeout = CreateTimeout(ct, TimeSpan.FromSeconds(30));
        using var request = new HttpRequestMessage(HttpMethod.Patch, path) { Content = JsonContent.Create(data) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        using var response = await http.SendAsync(request, timeout.Token);
        await EnsureSuccessAsync(response, timeout.Token);
        return await response.Content.ReadFromJsonAsync<TResponse>(timeout.Token);
    }

    public async Task<TResponse?> PutJsonAsync<TRequest, TResponse>(string path, TRequest data, CancellationToken ct = default)
    {
        using var timeout = CreateTimeout(ct, TimeSpan.FromSeconds(30));
        using var request = new HttpRequestMessage(HttpMethod.Put, path) { Content = JsonContent.Create(data) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        using var response = await http.SendAsync(request, timeout.Token);
        await EnsureSuccessAsync(response, timeout.Token);
        return await response.Content.ReadFromJsonAsync<TResponse>(timeout.Token);
    }

    /// <summary>
    /// Checks the status only; any response body is ignored.
    /// </summary>
    public async Task DeleteAsync(string path, CancellationToken ct = default)
    {
        using var timeout = CreateTimeout(ct, TimeSpan.FromSeconds(30));
        using var request = new HttpRequestMessage(HttpMethod.Delete, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        using var response = await http.SendAsync(request, timeout.Token);
        await EnsureSuccessAsync(response, timeout.Token);
    }

    /// <summary>
    /// Sends a request without a body and returns the response text whatever the status, so the
    /// caller judges the outcome from the body. A network failure or a timeout gives an empty text.
    /// </summary>
    public async Task<ApiTextResponse> SendAsync(HttpMethod method, string path, CancellationToken ct = default)
    {
        using var timeout = CreateTimeout(ct, TimeSpan.FromSeconds(30));
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        // A failure status is not an error here, because the body is returned whatever the status.
        try
        {
            using var response = await http.SendAsync(request, timeout.Token);
            return new ApiTextResponse(await response.Content.ReadAsStringAsync());
        }
        catch (Exception exception) when (exception is HttpRequestException || (exception is OperationCanceledException && !ct.IsCancellationRequested))
        {
            // Reached on a network failure or on the 30 s timeout; a cancellation from the
            // caller's own token is not caught and still propagates.
            return new ApiTextResponse("");
        }
    }

    public async Task<bool> RevokeCurrentSessionAsync(CancellationToken ct = default)
    {
        // Nothing is sent without a token, and the local session is not cleared either way.
        if (string.IsNullOrWhiteSpace(AccessToken)) return false;
        return await new DesktopSessionLogoutClient(http).RevokeCurrentSessionAsync(AccessToken, ct);
    }

    public async Task StopChatAsync(string conversationId, CancellationToken ct = default)
    {
        using var timeout = CreateTimeout(ct, TimeSpan.FromSeconds(15));
        // Escaping keeps the id inside one path segment: "a/b" is sent as "a%2Fb".
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/chat/" + Uri.EscapeDataString(conversationId) + "/stop");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        using var response = await http.SendAsync(request, timeout.Token);
        await EnsureSuccessAsync(response, timeout.Token);
    }

    public async Task UploadFileAsync(string path, CancellationToken ct = default)
    {
        // Uploads get two minutes instead of the usual 30 s.
        using var timeout = CreateTimeout(ct, TimeSpan.FromMinutes(2));
        using var stream = File.OpenRead(path);
        using var content = new MultipartFormDataContent();
        // The server receives the part under the form field "file" with the local file name only,
        // never the full path.
        content.Add(new StreamContent(stream), "file", Path.GetFileName(path));
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/files") { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        using var response = await http.SendAsync(request, timeout.Token);
        await EnsureSuccessAsync(response, timeout.Token);
    }

    public async Task UploadBillingProofAsync(Guid invoiceId, string path, CancellationToken ct = default)
    {
        using var timeout = CreateTimeout(ct, TimeSpan.FromMinutes(2));
        using var stream = File.OpenRead(path);
        using var content = new MultipartFormDataContent();
        content.Add(new StreamContent(stream), "file", Path.GetFileName(path));
        // The "D" format writes the id as 32 hex digits in hyphenated groups.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"api/billing/invoices/{invoiceId:D}/proof") { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        using var response = await http.SendAsync(request, timeout.Token);
        await EnsureSuccessAsync(response, timeout.Token);
    }

    public async Task DownloadProtectedFileAsync(string route, string destination, CancellationToken ct = default)
    {
        using var timeout = CreateTimeout(ct, TimeSpan.FromMinutes(2));
        using var request = new HttpRequestMessage(HttpMethod.Get, route);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        // The body is streamed straight into the file instead of being buffered whole in memory.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        await EnsureSuccessAsync(response, timeout.Token);
        using var source = await response.Content.ReadAsStreamAsync(timeout.Token);
        // The file is created only after the status check, so an error status leaves an existing
        // file untouched, while a failure during the copy leaves a partial file behind.
        using var target = File.Create(destination);
        await source.CopyToAsync(target, timeout.Token);
    }

    public async Task DownloadFileAsync(string storedName, string destination, CancellationToken ct = default)
    {
        using var timeout = CreateTimeout(ct, TimeSpan.FromMinutes(2));
        // The stored name is escaped so it stays a single segment under api/files.
        using var request = new HttpRequestMessage(HttpMethod.Get, $"api/files/{Uri.EscapeDataString(storedName)}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        await EnsureSuccessAsync(response, timeout.Token);
        using var source = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var target = File.Create(destination);
        await source.CopyToAsync(target, timeout.Token);
    }

    public async Task DeleteFileAsync(string storedName, CancellationToken ct = default)
    {
        using var timeout = CreateTimeout(ct, TimeSpan.FromSeconds(30));
        using var request = new HttpRequestMessage(HttpMethod.Delete, $"api/files/{Uri.EscapeDataString(storedName)}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        using var response = await http.SendAsync(request, timeout.Token);
        await EnsureSuccessAsync(response, timeout.Token);
    }

    /// <summary>
    /// Maps a 429 to ApiRateLimitException and a 402 to BillingAccessExpiredException or
    /// UnauthorizedAccessException; any other failure goes to EnsureSuccessStatusCodeWithStatus.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            var message = "Trop de tentatives. Attendez avant de réessayer.";
            try
            {
                var error = await response.Content.ReadFromJsonAsync<ApiError>(cancellationToken);
                // The server's message replaces the default only when it is not blank; a body that
                // isn't JSON keeps the default.
                if (!string.IsNullOrWhiteSpace(error?.Message)) message = error.Message;
            }
            catch (JsonException) { }

            // Only the delay form of Retry-After is used, rounded up to at least one second: 2.3 s
            // reads "3 s" and 0.2 s reads "1 s"; the date form adds nothing.
            if (response.Headers.RetryAfter?.Delta is { } retryAfter)
                message += $" Réessayez dans {Math.Max(1, (int)Math.Ceiling(retryAfter.TotalSeconds))} s.";
            throw new ApiRateLimitException(message);
        }
        if (response.StatusCode == HttpStatusCode.PaymentRequired)
        {
            try
            {
                var expired = await response.Content.ReadFromJsonAsync<ApiError>(cancellationToken);
                // The exceptions thrown here are not JsonException, so the catch below lets them
                // through; it only covers an unreadable body.
                if (expired?.Code == "billing_expired")
                    throw new BillingAccessExpiredException(expired.Message);
                if (!string.IsNullOrWhiteSpace(expired?.Message))
                    throw new UnauthorizedAccessException(expired.Message);
            }
            catch (JsonException) { }

            // Reached when the body is not JSON or has neither the billing code nor a message.
            throw new UnauthorizedAccessException(
                "La licence de cette organisation a expiré. Contactez le SuperAdmin.");
        }
        response.EnsureSuccessStatusCodeWithStatus();
    }

    private static CancellationTokenSource CreateTimeout(CancellationToken parent, TimeSpan duration)
    {
        // Linked so that either the caller's token or the duration cancels the request; callers
        // dispose the source with using, which unlinks it and stops the timer.
        var timeout = CancellationTokenSource.CreateLinkedTokenSource(parent);
        timeout.CancelAfter(duration);
        return timeout;
    }
}

/// <summary>The raw text of a response, read whatever its status (ApiClient.SendAsync).</summary>
public sealed record ApiTextResponse(string Text);
