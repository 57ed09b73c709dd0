/*
 * Implements the store publisher connector against the App Store Connect REST API. Each request
 * builds its URI from the configured base URL and a relative path, and carries a newly signed
 * ES256 JWT made from the account's API key. Listing follows links.next until it is absent, and
 * releases are read from builds. Publishing runs three calls in order: it creates a build upload,
 * PUTs the package to it, and submits the resulting build for beta review. It then reads the build
 * again, so the returned state is mapped the same way as for listed releases.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using BrinoRex.DeployCenter.Application.StoreConnectors;
using BrinoRex.DeployCenter.Domain;
using Microsoft.Extensions.Configuration;
using static BrinoRex.DeployCenter.Engine.StoreConnectors.StoreConnectorHttp;

namespace BrinoRex.DeployCenter.Engine.StoreConnectors;

/// <summary>
/// App Store Connect API (<c>StoreConnectors:AppleAppStore:BaseUrl</c>, default https://api.appstoreconnect.apple.com/):
/// every call carries a self-signed ES256 JWT made from the account's API key.
/// </summary>
public sealed class AppleAppStoreConnector(IHttpClientFactory httpClientFactory, IConfiguration configuration) : IStorePublisherConnector
{
    public StorePlatform Platform => StorePlatform.AppleAppStore;

    /// <summary>
    /// Paths are resolved relative to the base Uri. The base needs a trailing slash, or the path
    /// replaces the base's last segment instead of being appended.
    /// </summary>
    private Uri Api(string path) => new(BaseUrl(configuration, "AppleAppStore", "https://api.appstoreconnect.apple.com/"), path);

    public async Task<string> TestConnectionAsync(StoreCredentials credentials, CancellationToken ct = default)
    {
        var json = await GetAsync(credentials, "v1/apps?limit=1", ct);
        // With limit=1 the count is always 0 or 1. The call shows that the credentials work, not
        // how many apps there are.
        return $"Connected to App Store Connect ({json?["data"]?.AsArray().Count ?? 0} app(s) on the first page).";
    }

    public async Task<IReadOnlyList<StoreAppInfo>> ListAppsAsync(StoreCredentials credentials, CancellationToken ct = default)
    {
        var result = new List<StoreAppInfo>();
        // Each page holds up to 200 apps. The next link goes to Api unchanged; an absolute URI
        // resolved against the base stays that URI.
        string? next = "v1/apps?limit=200";
        while (next is not null)
        {
            var json = await GetAsync(credentials, next, ct);
            foreach (var app in json?["data"]?.AsArray() ?? [])
                result.Add(new StoreAppInfo((string)app!["id"]!, (string?)app["attributes"]?["name"] ?? (string)app["id"]!));
            next = (string?)json?["links"]?["next"];
        }
        return result;
    }

    public async Task<IReadOnlyList<StoreReleaseInfo>> GetReleasesAsync(StoreCredentials credentials, StoreApp app, CancellationToken ct = default)
    {
        // Fetches the newest 50 builds, sorted by upload date. The app id is escaped as query
        // data.
        var json = await GetAsync(credentials, $"v1/builds?filter[app]={Uri.EscapeDataString(app.ExternalAppId)}&sort=-uploadedDate&limit=50", ct);
        return (json?["data"]?.AsArray() ?? []).Select(build => ToRelease(build!)).ToList();
    }

    public async Task<StoreReleaseInfo> PublishAsync(StoreCredentials credentials, StoreApp app, string version, string buildNumber, Stream package, CancellationToken ct = default)
    {
        // One client serves the three write calls. Each call still gets its own token.
        var client = CreateClient(httpClientFactory);
        var upload = await SendAsync(client, HttpMethod.Post, Api("v1/buildUploads"), Token(credentials), Json(new
        {
            data = new
            {
                type = "buildUploads",
                attributes = new { cfBundleShortVersionString = version, cfBundleVersion = buildNumber },
                relationships = new { app = new { data = new { type = "apps", id = app.ExternalAppId } } },
            },
        }), "App Store Connect build upload", ct);
        var uploadId = (string?)upload?["data"]?["id"] ?? throw new StoreConnectorException("App Store Connect returned no build upload id.");
        // The caller's stream is sent as the body from its current position. It must stay readable
        // until the PUT completes.
        var file = new StreamContent(package);
        file.Headers.ContentType = new("application/octet-stream");
        var build = await SendAsync(client, HttpMethod.Put, Api($"v1/buildUploads/{uploadId}/file"), Token(credentials), file, "App Store Connect file upload", ct);
        // The PUT response must carry the build's id. That id, not the upload id, is what the
        // review submission and the final read use.
        var buildId = (string?)build?["data"]?["id"] ?? throw new StoreConnectorException("App Store Connect returned no build id.");
        await SendAsync(client, HttpMethod.Post, Api("v1/betaAppReviewSubmissions"), Token(credentials), Json(new
        {
            data = new
            {
                type = "betaAppReviewSubmissions",
                attributes = new { testChannel = app.TestChannel },
                relationships = new { build = new { data = new { type = "builds", id = buildId } } },
            },
        }), "App Store Connect beta review submission", ct);
        // The build is read again after the submission, so the returned state reflects it.
        var current = await GetAsync(credentials, $"v1/builds/{buildId}", ct);
        return ToRelease(current?["data"] ?? throw new StoreConnectorException("App Store Connect lost the uploaded build."));
    }

    private static StoreReleaseInfo ToRelease(JsonNode build)
    {
        var attributes = build["attributes"];
        // A missing processingState counts as PROCESSING. Such a build maps to Uploaded unless its
        // beta state is BETA_REJECTED.
        var processing = (string?)attributes?["processingState"] ?? "PROCESSING";
        var testFlight = (string?)attributes?["externalBuildState"];
        // The arms are tried in order, so rejection wins over everything else. ("VALID",
        // "IN_BETA_REVIEW") passes the first three arms and maps to Submitted. ("PROCESSING",
        // "IN_BETA_TESTING") stops at the second arm as Uploaded.
        var state = (processing, testFlight) switch
        {
            ("FAILED" or "INVALID", _) or (_, "BETA_REJECTED") => StoreReleaseState.Rejected,
            ("PROCESSING", _) => StoreReleaseState.Uploaded,
            (_, "READY_FOR_BETA_TESTING" or "IN_BETA_TESTING") => StoreReleaseState.ReadyForDistribution,
            (_, "WAITING_FOR_BETA_REVIEW" or "IN_BETA_REVIEW") => StoreReleaseState.Submitted,
            _ => StoreReleaseState.Uploaded,
        };
        // The status text joins both states, for example 'VALID/IN_BETA_REVIEW'. It is just the
        // processing state when the build has no beta state.
        return new StoreReleaseInfo((string)build["id"]!, (string?)attributes?["shortVersion"], (string?)attributes?["version"],
            testFlight is null ? processing : $"{processing}/{testFlight}", state);
    }

    /// <summary>
    /// Every GET uses a new client from the factory and a new token.
    /// </summary>
    private async Task<JsonNode?> GetAsync(StoreCredentials credentials, string path, CancellationToken ct) =>
        await SendAsync(CreateClient(httpClientFactory), HttpMethod.Get, Api(path), Token(credentials), null, "App Store Connect request", ct);

    /// <summary>ES256 JWT: kid = key id, iss = issuer id, aud = appstoreconnect-v1, valid 20 minutes.</summary>
    private static string Token(StoreCredentials credentials)
    {
        var apple = credentials.Apple;
        // All three fields must be present before the key is parsed. A missing field fails with a
        // connector error, not a crypto error.
        if (apple is null || string.IsNullOrWhiteSpace(apple.IssuerId) || string.IsNullOrWhiteSpace(apple.KeyId) || string.IsNullOrWhiteSpace(apple.PrivateKeyPem))
            throw new StoreConnectorException("Apple credentials need an issuer id, a key id and a private key.");
        using var key = ECDsa.Create();
        // PEM parse failures become a StoreConnectorException, so callers handle a single error
        // type.
        try { key.ImportFromPem(apple.PrivateKeyPem); }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException)
        {
            throw new StoreConnectorException("The Apple private key is not a valid .p8 (EC) PEM key.");
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // iat and exp come from one Unix-seconds clock read. Each request builds its own token, so
        // a long paging loop does not keep reusing a token made at its start.
        var input = JwtSigningInput(new { alg = "ES256", kid = apple.KeyId, typ = "JWT" },
            new { iss = apple.IssuerId, iat = now, exp = now + 1200, aud = "appstoreconnect-v1" });
        // The signature covers the ASCII bytes of the signing input, hashed with SHA-256. The
        // result is base64url-encoded and appended as the token's third segment.
        return input + "." + Base64Url(key.SignData(Encoding.ASCII.GetBytes(input), HashAlgorithmName.SHA256));
    }
}
