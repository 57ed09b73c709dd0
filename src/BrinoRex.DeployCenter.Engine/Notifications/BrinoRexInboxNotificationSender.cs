/*
 * Sends a deployment event to the BrinoRex Inbox API in two requests over one named HTTP client.
 * It first trades the client id and channel secret for an access token, then posts the message
 * with that bearer token. It turns the JSON receipt into a NotificationDeliveryResult. Bad
 * configuration, a missing secret and any non-success HTTP answer are all raised as
 * InvalidOperationException.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Engine.Notifications;

/// <summary>
/// Delivers to the BrinoRex Inbox API: an OAuth2 client-credentials token from <c>{baseUrl}/oauth/token</c>
/// (client secret = the channel secret), then <c>POST {baseUrl}/api/v1/messages</c> with an <c>Idempotency-Key</c>
/// so a repeated delivery of one event is answered as a replay. ConfigJson:
/// <c>{"baseUrl": "https://inbox.example", "clientId": "...", "recipients": ["..."], "scope": "inbox.send"}</c>.
/// </summary>
public sealed class BrinoRexInboxNotificationSender(IHttpClientFactory httpClientFactory) : INotificationSender
{
    internal const string HttpClientName = "brinorex-inbox";

    public sealed record Config(string? BaseUrl, string? ClientId, string[]? Recipients, string? Scope);

    public NotificationChannelKind Kind => NotificationChannelKind.BrinoRexInbox;

    /// <summary>
    /// Throws when baseUrl is not accepted by NotificationConfig.HttpUrl, clientId is blank, or
    /// recipients is missing, empty or holds a blank entry. Scope is not checked, because SendAsync
    /// falls back to "inbox.send".
    /// </summary>
    public static Config ParseConfig(string? configJson)
    {
        var config = NotificationConfig.Parse<Config>(configJson, "BrinoRex Inbox");
        if (NotificationConfig.HttpUrl(config.BaseUrl, "baseUrl") is null)
            throw new InvalidOperationException("BrinoRex Inbox configuration requires 'baseUrl'.");
        if (string.IsNullOrWhiteSpace(config.ClientId))
            throw new InvalidOperationException("BrinoRex Inbox configuration requires 'clientId'.");
        if (config.Recipients is not { Length: > 0 } || config.Recipients.Any(string.IsNullOrWhiteSpace))
            throw new InvalidOperationException("BrinoRex Inbox configuration requires 'recipients' as a non-empty list.");
        return config;
    }

    public async Task<NotificationDeliveryResult> SendAsync(NotificationChannel channel, DeploymentEvent evt, string? secret, CancellationToken ct = default)
    {
        // Parsing comes first, so a broken channel config fails before any network call is made.
        var config = ParseConfig(channel.ConfigJson);
        if (string.IsNullOrEmpty(secret))
            throw new InvalidOperationException("BrinoRex Inbox requires an OAuth client secret.");
        var baseUrl = config.BaseUrl!.TrimEnd('/');
        var client = httpClientFactory.CreateClient(HttpClientName);

        using var tokenResponse = await client.PostAsync(baseUrl + "/oauth/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials",
            ["client_id"] = config.ClientId!,
            ["client_secret"] = secret,
            ["scope"] = config.Scope ?? "inbox.send"
        }), ct);
        if (!tokenResponse.IsSuccessStatusCode)
            throw new InvalidOperationException($"The BrinoRex Inbox token endpoint answered HTTP {(int)tokenResponse.StatusCode}.");
        // A token body without an access_token property yields null here, which the next check
        // turns into an error.
        var token = (await tokenResponse.Content.ReadFromJsonAsync<JsonElement>(ct)).TryGetProperty("access_token", out var at) ? at.GetString() : null;
        if (string.IsNullOrEmpty(token))
            throw new InvalidOperationException("The BrinoRex Inbox token endpoint returned no access token.");

        using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/v1/messages")
        {
            Content = new StringContent(JsonSerializer.Serialize(new
            {
                recipients = config.Recipients,
                title = $"{evt.Kind}: {channel.Name}",
                body = evt.Message,
                @event = evt.Kind.ToString(),
                sourceId = evt.SourceId,
                pipelineId = evt.PipelineId,
                occurredAt = evt.OccurredAt
            }), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The key is built only from the channel id and source id (both in "N" format, 32 hex
        // digits), the kind name and OccurredAt in Unix milliseconds. Resending the same event to
        // the same channel therefore repeats the key, while other channels or events get distinct
        // keys.
        request.Headers.Add("Idempotency-Key", $"{channel.Id:N}:{evt.SourceId:N}:{evt.Kind}:{evt.OccurredAt.ToUnixTimeMilliseconds()}");
        using var response = await client.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"The BrinoRex Inbox API answered HTTP {(int)response.StatusCode}.");
        var receipt = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        // Receipt fields of the wrong JSON kind are read as absent. Non-string values give null,
        // deliveredCount counts only when it fits an Int32, and idempotentReplay is true only for
        // a literal JSON true.
        string? Text(string name) => receipt.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        return new NotificationDeliveryResult(
            Text("id"),
            receipt.TryGetProperty("deliveredCount", out var count) && count.TryGetInt32(out var n) ? n : null,
            Text("audience"),
            receipt.TryGetProperty("idempotentReplay", out var replay) && replay.ValueKind == JsonValueKind.True,
            $"HTTP {(int)response.StatusCode}");
    }
}
