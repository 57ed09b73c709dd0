/*
 * Gives notification channels shared config helpers. Parse deserializes with web-style JSON
 * options (camelCase, case-insensitive), turning blank text, a JSON null or malformed JSON into
 * InvalidOperationException. HttpUrl checks an optional absolute http or https URL.
 */
using System.Text.Json;

namespace BrinoRex.DeployCenter.Engine.Notifications;

/// <summary>Reads a channel's ConfigJson; every failure is an <see cref="InvalidOperationException"/> with a user-facing message.</summary>
internal static class NotificationConfig
{
    /// <summary>
    /// Shared with receipt serialization, so stored receipts use the same casing the web layer
    /// reads.
    /// </summary>
    internal static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    internal static T Parse<T>(string? configJson, string kind) where T : class
    {
        if (string.IsNullOrWhiteSpace(configJson))
            throw new InvalidOperationException($"{kind} channels need a configuration JSON object.");
        try
        {
            return JsonSerializer.Deserialize<T>(configJson, Web)
                   ?? throw new InvalidOperationException($"{kind} channels need a configuration JSON object.");
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"{kind} configuration is not valid: {ex.Message}", ex);
        }
    }

    internal static Uri? HttpUrl(string? value, string field)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Surrounding spaces are trimmed before parsing; a relative path or an ftp scheme throws,
        // while blank input returns null so callers can fall back to another source.
        return Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"
            ? uri
            : throw new InvalidOperationException($"'{field}' must be an absolute http(s) URL.");
    }
}
