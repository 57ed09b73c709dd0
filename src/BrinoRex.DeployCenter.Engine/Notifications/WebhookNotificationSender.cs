/*
 * Delivers an event as a JSON POST through the named "deploy-notify" HTTP client. The target is
 * the config url or, when that is absent, the secret parsed as a URL. Only in the first case does
 * a non-empty secret sign the body with HMAC-SHA256. A non-success status becomes
 * InvalidOperationException, and the result carries the X-Request-Id header when the target sent
 * one.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Engine.Notifications;

/// <summary>
/// POSTs the event as JSON. The target is <c>{"url": "..."}</c> in ConfigJson, in which case a stored secret signs
/// the body (<c>X-DeployCenter-Signature</c>: hex HMAC-SHA256, the header <c>/api/hooks</c> accepts); or, with no
/// url in the config, the secret itself is the target URL (token-bearing URLs stay out of the config).
/// </summary>
public sealed class WebhookNotificationSender(IHttpClientFactory httpClientFactory) : INotificationSender
{
    public sealed record Config(string? Url);

    public NotificationChannelKind Kind => NotificationChannelKind.Webhook;

    public static Config ParseConfig(string? configJson)
    {
        // Blank config is allowed here, unlike a bare NotificationConfig.Parse call, because the
        // target may come from the secret.
        var config = string.IsNullOrWhiteSpace(configJson) ? new Config(null) : NotificationConfig.Parse<Config>(configJson, "Webhook");
        // Called only to validate, so a malformed url throws here; the returned Uri is discarded.
        NotificationConfig.HttpUrl(config.Url, "url");
        return config;
    }

    public async Task<NotificationDeliveryResult> SendAsync(NotificationChannel channel, DeploymentEvent evt, string? secret, CancellationToken ct = default)
    {
        var config = ParseConfig(channel.ConfigJson);
        var target = NotificationConfig.HttpUrl(config.Url, "url")
                     ?? NotificationConfig.HttpUrl(secret, "secret")
                     ?? throw new InvalidOperationException("The webhook channel has no target URL (config 'url' or the secret).");
        var body = JsonSerializer.Serialize(new
        {
            @event = evt.Kind.ToString(),
            evt.SourceId,
            evt.PipelineId,
            evt.TriggeredBy,
            evt.Message,
            evt.OccurredAt,
            Channel = channel.Name
        }, NotificationConfig.Web);

        using var request = new HttpRequestMessage(HttpMethod.Post, target)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        request.Headers.Add("X-DeployCenter-Event", evt.Kind.ToString());
        // No signature when the secret is itself the target URL, since there is then no separate
        // key to sign with.
        if (config.Url is not null && !string.IsNullOrEmpty(secret))
        {
            // The HMAC covers the UTF-8 bytes of the exact serialized body, output as lowercase
            // hex, so a receiver must hash the raw body it got, not a re-serialized copy.
            request.Headers.Add("X-DeployCenter-Signature",
                Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(body))));
        }

        using var response = await httpClientFactory.CreateClient("deploy-notify").SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"The webhook target answered HTTP {(int)response.StatusCode}.");
        var receiptId = response.Headers.TryGetValues("X-Request-Id", out var ids) ? ids.FirstOrDefault() : null;
        return new NotificationDeliveryResult(receiptId, 1, "webhook " + target.Host, false, $"HTTP {(int)response.StatusCode}");
    }
}
