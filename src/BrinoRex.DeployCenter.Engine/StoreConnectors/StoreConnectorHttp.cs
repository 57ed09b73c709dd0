/*
 * Shared helpers for the store connectors. They build HTTP clients, normalize base URLs and encode
 * JWT parts in base64url. SendAsync sends a request and turns an error reply into a
 * StoreConnectorException that quotes the start of the body; otherwise it parses the body as JSON.
 * PostTokenFormAsync builds on SendAsync to fetch an OAuth access token.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.DeployCenter.Application.StoreConnectors;
using BrinoRex.DeployCenter.Engine.Workers;
using Microsoft.Extensions.Configuration;

namespace BrinoRex.DeployCenter.Engine.StoreConnectors;

/// <summary>HTTP and JWT plumbing shared by the store connectors.</summary>
internal static class StoreConnectorHttp
{
    /// <summary>
    /// A named client picks up whatever handlers and settings are registered under that name.
    /// </summary>
    public static HttpClient CreateClient(IHttpClientFactory factory) => factory.CreateClient(StorePublisherHttpClientPolicy.ClientName);

    /// <summary>Base URL of a store from <c>StoreConnectors:{store}:BaseUrl</c>, ending with '/'.</summary>
    public static Uri BaseUrl(IConfiguration configuration, string store, string fallback)
    {
        var value = configuration[$"StoreConnectors:{store}:BaseUrl"];
        value = string.IsNullOrWhiteSpace(value) ? fallback : value;
        // Without the trailing slash, a base ending in "/api" would have a relative path replace
        // "api" instead of going under it.
        return new Uri(value.EndsWith('/') ? value : value + "/");
    }

    /// <summary>
    /// JWT base64url encoding: padding is removed, '+' becomes '-' and '/' becomes '_'.
    /// </summary>
    public static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Builds "header.payload" of a JWT; the caller appends the signature.</summary>
    public static string JwtSigningInput(object header, object payload) =>
        Base64Url(JsonSerializer.SerializeToUtf8Bytes(header)) + "." + Base64Url(JsonSerializer.SerializeToUtf8Bytes(payload));

    public static async Task<JsonNode?> SendAsync(HttpClient client, HttpMethod method, Uri url, string? bearer,
        HttpContent? content, string what, CancellationToken ct)
    {
        // Disposing the request also disposes its content, including any wrapped package stream.
        using var request = new HttpRequestMessage(method, url) { Content = content };
        if (bearer is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        using var response = await client.SendAsync(request, ct);
        // The body is read before the status check so that an error can quote it.
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            // Only the first 300 characters of an error body go into the message.
            var detail = body.Length > 300 ? body[..300] : body;
            throw new StoreConnectorException($"{what} failed: HTTP {(int)response.StatusCode} {detail}".Trim());
        }
        // An empty success body returns null, which is why callers use ?. on the result; a
        // non-JSON body makes Parse throw.
        return string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body);
    }

    public static StringContent Json(object value) =>
        new(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");

    public static async Task<string> PostTokenFormAsync(HttpClient client, Uri tokenUrl, Dictionary<string, string> form, string what, CancellationToken ct)
    {
        var json = await SendAsync(client, HttpMethod.Post, tokenUrl, null, new FormUrlEncodedContent(form), what, ct);
        // GetValue<string> throws if access_token is present but is not a JSON string.
        return json?["access_token"]?.GetValue<string>()
            ?? throw new StoreConnectorException($"{what} returned no access_token.");
    }
}
