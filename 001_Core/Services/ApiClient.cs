/*
 * Every request goes through SendAsync, which adds the shared session's bearer token, an optional
 * Idempotency-Key and JSON content. GetAsync and PostAsync hand the response to ReadAsync, which
 * throws on a non-2xx status and otherwise parses the body. The idempotent posts share
 * PostIdempotentCoreAsync. It uses Classify and ServerMessage to turn status codes and transport
 * failures into a ReplayResult.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace SELNONOR.Desktop.Core.Services;

/// <summary>
/// Client HTTP du serveur : chemins relatifs à <see cref="BaseUrl"/>, jeton de la
/// session en <c>Authorization: Bearer</c>, JSON selon <see cref="Json.Options"/>.
/// <para>Les lectures lèvent <see cref="HttpRequestException"/> (avec son
/// <c>StatusCode</c>, null quand le serveur est injoignable) ; les envois
/// idempotents ne lèvent jamais pour une panne : ils la classent en
/// <see cref="ReplayResult"/>.</para>
/// </summary>
public sealed class ApiClient
{
    private readonly HttpClient _http;
    private readonly SessionState _session;

    public ApiClient(AppConfig config, SessionState session)
    {
        _session = session;
        BaseUrl = config.ApiBaseUrl.TrimEnd('/');
        // When this 20-second timeout expires, the send throws TaskCanceledException without the
        // caller's token being cancelled, which PostIdempotentCoreAsync reports as a timeout.
        _http = new HttpClient { BaseAddress = new Uri(BaseUrl + "/"), Timeout = TimeSpan.FromSeconds(20) };
    }

    public string BaseUrl { get; }

    public async Task<T?> GetAsync<T>(string path, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, path, null, null, ct);
        return await ReadAsync<T>(response, ct);
    }

    public async Task<T?> PostAsync<T>(string path, object body, CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Post, path, Json.Write(body), null, ct);
        return await ReadAsync<T>(response, ct);
    }

    /// <summary>Rejoue un corps JSON stocké, avec sa clé d'idempotence.</summary>
    public async Task<ReplayResult> PostRawAsync(string path, string jsonBody, string idempotencyKey, CancellationToken ct = default)
        => (await PostIdempotentCoreAsync(path, jsonBody, idempotencyKey, ct)).Result;

    /// <summary>Comme <see cref="PostRawAsync"/>, en lisant aussi la réponse quand l'envoi a abouti.</summary>
    public async Task<(ReplayResult Result, T? Value)> PostIdempotentAsync<T>(string path, JsonElement body, string idempotencyKey, CancellationToken ct = default)
    {
        var (result, text) = await PostIdempotentCoreAsync(path, body.GetRawText(), idempotencyKey, ct);
        // A non-Sent result, or a 2xx with a blank body, comes back with a default value.
        if (result.Status != ReplayStatus.Sent || string.IsNullOrWhiteSpace(text))
            return (result, default);
        try
        {
            // Unparseable reply JSON does not undo a Sent result, because the server has already
            // accepted the operation.
            return (result, Json.Read<T>(text));
        }
        catch (JsonException)
        {
            return (result, default);
        }
    }

    private async Task<(ReplayResult Result, string? Body)> PostIdempotentCoreAsync(string path, string jsonBody, string idempotencyKey, CancellationToken ct)
    {
        try
        {
            using var response = await SendAsync(HttpMethod.Post, path, jsonBody, idempotencyKey, ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            // The body is read before classifying so that a Rejected result can carry the server's
            // message.
            return (Classify((int)response.StatusCode, text), text);
        }
        catch (HttpRequestException ex)
        {
            return (new ReplayResult(ReplayStatus.Retry, "Serveur injoignable\u00A0: " + ex.Message), null);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Cancellation requested by the caller is not caught and reaches the caller.
            return (new ReplayResult(ReplayStatus.Retry, "Délai dépassé."), null);
        }
    }

    /// <summary>2xx envoyé ; 401, 408, 429 et 5xx à retenter ; tout autre refus est définitif.</summary>
    private static ReplayResult Classify(int code, string body)
    {
        if (code is >= 200 and < 300)
            return new ReplayResult(ReplayStatus.Sent, null);
        if (code is 401 or 408 or 429 or >= 500)
            return new ReplayResult(ReplayStatus.Retry, $"HTTP {code}");

        // For example, a 409 with {"title":"Conflict"} becomes Rejected "HTTP 409 : Conflict",
        // while a 503 stays Retry.
        var message = ServerMessage(body);
        return new ReplayResult(ReplayStatus.Rejected, message.Length == 0 ? $"HTTP {code}" : $"HTTP {code}\u00A0: {message}");
    }

    /// <summary>Le message du serveur : champ <c>message</c>, <c>detail</c> ou <c>title</c> d'un JSON, sinon le texte brut.</summary>
    private static string ServerMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Fields are tried in this order, so message wins over detail; a non-object root or a
            // non-string value falls through to the raw text.
            foreach (var name in new[] { "message", "detail", "title", "error" })
            {
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                    return value.GetString()!.Trim();
            }
        }
        catch (JsonException)
        {
        }
        // This is also reached for non-JSON bodies; an empty body gives an empty string, which
        // Classify turns into a plain "HTTP code".
        return body.Trim();
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string? json, string? idempotencyKey, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path.TrimStart('/'));
        // The token is read on every request, so a token refreshed in the session applies at once.
        if (!string.IsNullOrEmpty(_session.AccessToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session.AccessToken);
        if (idempotencyKey is not null)
            request.Headers.Add("Idempotency-Key", idempotencyKey);
        if (json is not null)
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        return await _http.SendAsync(request, ct);
    }

    private static async Task<T?> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        // The status code stays on the exception, so callers can tell a refusal from an
        // unreachable server, whose StatusCode is null.
        if (!response.IsSuccessStatusCode)
        {
            var text = await response.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(
                $"HTTP {(int)response.StatusCode}\u00A0: {ServerMessage(text)}", null, response.StatusCode);
        }

        var body = await response.Content.ReadAsStringAsync(ct);
        // A blank success body, such as a 204, yields default instead of a parse error.
        return string.IsNullOrWhiteSpace(body) ? default : Json.Read<T>(body);
    }
}
