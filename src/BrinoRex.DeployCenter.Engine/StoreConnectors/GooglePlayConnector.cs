/*
 * Publishes Android app bundles to Google Play and reads the releases of one track, doing all work
 * inside a Play "edit". Each public call first trades a JWT, signed with the service-account key,
 * for an access token. It then opens an edit and works inside it. A read deletes the edit after
 * fetching the track, and a publish uploads the bundle, points the track at the new version code
 * and commits. The track used is always the app's TestChannel. Listing apps is not supported and
 * throws.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.DeployCenter.Application.StoreConnectors;
using BrinoRex.DeployCenter.Domain;
using Microsoft.Extensions.Configuration;
using static BrinoRex.DeployCenter.Engine.StoreConnectors.StoreConnectorHttp;

namespace BrinoRex.DeployCenter.Engine.StoreConnectors;

/// <summary>
/// Google Play Developer API v3 (<c>StoreConnectors:GooglePlay:BaseUrl</c>, default https://androidpublisher.googleapis.com/).
/// Access tokens come from the service-account JWT-bearer grant posted to <c>StoreConnectors:GooglePlay:TokenUrl</c>
/// (else the key file's token_uri). Play has no "list apps" call; releases are read from the app's track.
/// </summary>
public sealed class GooglePlayConnector(IHttpClientFactory httpClientFactory, IConfiguration configuration) : IStorePublisherConnector
{
    /// <summary>
    /// Sent as the scope claim of the signed assertion, so the access token is requested for this
    /// scope alone.
    /// </summary>
    private const string Scope = "https://www.googleapis.com/auth/androidpublisher";

    public StorePlatform Platform => StorePlatform.GooglePlay;

    /// <summary>
    /// BaseUrl always ends with '/', so a relative path is appended under the base path instead of
    /// replacing its last segment.
    /// </summary>
    private Uri Api(string path) => new(BaseUrl(configuration, "GooglePlay", "https://androidpublisher.googleapis.com/"), path);

    /// <summary>
    /// Escaping the external id keeps characters such as '/' from splitting the path.
    /// </summary>
    private static string App(StoreApp app) => $"androidpublisher/v3/applications/{Uri.EscapeDataString(app.ExternalAppId)}";

    public async Task<string> TestConnectionAsync(StoreCredentials credentials, CancellationToken ct = default)
    {
        // A successful token exchange is the whole test; no Play API request is made, and the
        // reported email is the key file's client_email.
        var (email, _) = await TokenAsync(credentials, ct);
        return $"Authorized as service account {email} for the Google Play Developer API.";
    }

    /// <summary>
    /// This is not an async method, so it throws when called rather than returning a faulted task.
    /// </summary>
    public Task<IReadOnlyList<StoreAppInfo>> ListAppsAsync(StoreCredentials credentials, CancellationToken ct = default) =>
        throw new StoreConnectorException("Google Play has no API to list apps. Add apps manually instead.");

    public async Task<IReadOnlyList<StoreReleaseInfo>> GetReleasesAsync(StoreCredentials credentials, StoreApp app, CancellationToken ct = default)
    {
        var (_, token) = await TokenAsync(credentials, ct);
        var client = CreateClient(httpClientFactory);
        // A fresh edit gives a snapshot of the track, and it is deleted after the read so nothing
        // is committed.
        var editId = await OpenEditAsync(client, token, app, ct);
        var track = await SendAsync(client, HttpMethod.Get, Api($"{App(app)}/edits/{editId}/tracks/{app.TestChannel}"), token, null, "Google Play track read", ct);
        await SendAsync(client, HttpMethod.Delete, Api($"{App(app)}/edits/{editId}"), token, null, "Google Play edit delete", ct);
        // A release listing several version codes yields one entry per code. A track with no
        // releases gives an empty list.
        return (track?["releases"]?.AsArray() ?? []).SelectMany(release => ToReleases(release!)).ToList();
    }

    public async Task<StoreReleaseInfo> PublishAsync(StoreCredentials credentials, StoreApp app, string version, string buildNumber, Stream package, CancellationToken ct = default)
    {
        var (_, token) = await TokenAsync(credentials, ct);
        var client = CreateClient(httpClientFactory);
        var editId = await OpenEditAsync(client, token, app, ct);
        var file = new StreamContent(package);
        file.Headers.ContentType = new("application/octet-stream");
        // The "upload/" prefix selects the media-upload endpoint, and the raw stream is sent as
        // the request body.
        var bundle = await SendAsync(client, HttpMethod.Post, Api($"upload/{App(app)}/edits/{editId}/bundles?uploadType=media"), token, file, "Google Play bundle upload", ct);
        // The version code is taken from Play's reply to the upload, and the track release points
        // at that code.
        var versionCode = bundle?["versionCode"]?.ToString() ?? throw new StoreConnectorException("Google Play returned no versionCode.");
        // The "inProgress" status maps to Submitted in ToReleases.
        var release = new { name = version, versionCodes = new[] { versionCode }, status = "inProgress" };
        // PUT replaces the track's release list with this single release.
        await SendAsync(client, HttpMethod.Put, Api($"{App(app)}/edits/{editId}/tracks/{app.TestChannel}"), token,
            Json(new { track = app.TestChannel, releases = new[] { release } }), "Google Play track update", ct);
        // The upload and the track change take effect only with this commit; an uncommitted edit
        // publishes nothing.
        await SendAsync(client, HttpMethod.Post, Api($"{App(app)}/edits/{editId}:commit"), token, null, "Google Play edit commit", ct);
        // The reply is built by serializing the release object and reusing ToReleases. With one
        // version code, Single holds. For example, name "1.2.0" with code "42" gives id "42",
        // version "1.2.0", build "42", status "inProgress" and state Submitted.
        return ToReleases(JsonSerializer.SerializeToNode(release)!).Single();
    }

    private async Task<string> OpenEditAsync(HttpClient client, string token, StoreApp app, CancellationToken ct)
    {
        var edit = await SendAsync(client, HttpMethod.Post, Api($"{App(app)}/edits"), token, null, "Google Play edit insert", ct);
        // A missing id ends the operation here, before any upload.
        return (string?)edit?["id"] ?? throw new StoreConnectorException("Google Play returned no edit id.");
    }

    private static IEnumerable<StoreReleaseInfo> ToReleases(JsonNode release)
    {
        // A release without a status is treated as "draft", which falls to Uploaded.
        var status = (string?)release["status"] ?? "draft";
        var state = status switch
        {
            "completed" => StoreReleaseState.ReadyForDistribution,
            "inProgress" => StoreReleaseState.Submitted,
            "halted" => StoreReleaseState.Rejected,
            _ => StoreReleaseState.Uploaded,
        };
        // The version code serves as both the release id and the build number. A missing
        // versionCodes array yields nothing.
        foreach (var code in release["versionCodes"]?.AsArray() ?? [])
            yield return new StoreReleaseInfo(code!.ToString(), (string?)release["name"], code.ToString(), status, state);
    }

    /// <summary>RS256 assertion signed with the key file's private_key, exchanged for an access token.</summary>
    private async Task<(string Email, string Token)> TokenAsync(StoreCredentials credentials, CancellationToken ct)
    {
        JsonNode? key;
        // Malformed JSON is treated like absent fields, so both cases end in the same error below.
        try { key = JsonNode.Parse(credentials.GooglePlay?.ServiceAccountJson ?? ""); }
        catch (JsonException) { key = null; }
        var email = (string?)key?["client_email"];
        var pem = (string?)key?["private_key"];
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(pem))
            throw new StoreConnectorException("The Google service-account JSON needs client_email and private_key.");
        var tokenUrl = configuration["StoreConnectors:GooglePlay:TokenUrl"];
        // Precedence is the configured TokenUrl, then the key file's token_uri, then the default.
        // The key is non-null here because email passed the check.
        tokenUrl = !string.IsNullOrWhiteSpace(tokenUrl) ? tokenUrl : (string?)key!["token_uri"] ?? "https://oauth2.googleapis.com/token";
        using var rsa = RSA.Create();
        // Parse errors from a bad PEM are rethrown as the connector's own exception type.
        try { rsa.ImportFromPem(pem); }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException)
        {
            throw new StoreConnectorException("The Google service-account private_key is not a valid RSA PEM key.");
        }
        // iat is the current Unix second and exp is one hour later.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // kid comes from private_key_id and is serialized as null when the key file lacks it.
        var input = JwtSigningInput(new { alg = "RS256", typ = "JWT", kid = (string?)key!["private_key_id"] },
            new { iss = email, scope = Scope, aud = tokenUrl, iat = now, exp = now + 3600 });
        // RS256 means SHA-256 with PKCS#1 v1.5 padding, signed over the ASCII bytes of
        // "header.payload" and appended in base64url.
        var assertion = input + "." + Base64Url(rsa.SignData(Encoding.ASCII.GetBytes(input), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // Each call signs a new assertion and performs a new token exchange.
        var token = await PostTokenFormAsync(CreateClient(httpClientFactory), new Uri(tokenUrl), new()
        {
            ["grant_type"] = "urn:ietf:params:oauth:grant-type:jwt-bearer",
            ["assertion"] = assertion,
        }, "Google service-account token request", ct);
        return (email, token);
    }
}
