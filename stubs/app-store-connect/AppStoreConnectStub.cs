// Stand-in for the Apple App Store Connect API (https://api.appstoreconnect.apple.com/v1/), for the calls
// DeployCenter's AppleAppStoreConnector makes. State lives in memory and starts empty; only calls to /_stub/*
// (made by a test or a person trying the program) register API keys, add apps and move builds through review.
// Every /v1 call must carry an ES256 JWT signed by a registered key (kid, iss, aud=appstoreconnect-v1, exp <= 20 min).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Stubs.AppStoreConnect;

public sealed class AppStoreConnectStub
{
    private sealed record Key(string IssuerId, string PublicKeyPem);
    private sealed record App(string Id, string Name, string BundleId);
    private sealed class Build
    {
        public required string Id, AppId, Version, ShortVersion;
        public string ProcessingState = "PROCESSING";
        public string? ExternalBuildState;
        public long Size;
        public DateTimeOffset UploadedDate = DateTimeOffset.UtcNow;
    }

    private readonly ConcurrentDictionary<string, Key> keys = new();
    private readonly ConcurrentDictionary<string, App> apps = new();
    private readonly ConcurrentDictionary<string, Build> uploads = new();
    private readonly ConcurrentDictionary<string, Build> builds = new();

    public void Map(IEndpointRouteBuilder app)
    {
        app.MapPost("/_stub/keys", (JsonObject body) =>
        {
            keys[(string)body["keyId"]!] = new Key((string)body["issuerId"]!, (string)body["publicKeyPem"]!);
            return Results.Ok();
        });
        app.MapPost("/_stub/apps", (JsonObject body) =>
        {
            var item = new App((string)body["id"]!, (string)body["name"]!, (string?)body["bundleId"] ?? "");
            apps[item.Id] = item;
            return Results.Ok(item);
        });
        app.MapPost("/_stub/builds/{id}", (string id, JsonObject body) =>
        {
            if (!builds.TryGetValue(id, out var build)) return Results.NotFound();
            build.ProcessingState = (string?)body["processingState"] ?? build.ProcessingState;
            build.ExternalBuildState = (string?)body["externalBuildState"] ?? build.ExternalBuildState;
            return Results.Ok(ToJson(build));
        });

        var v1 = app.MapGroup("/v1").AddEndpointFilter(async (context, next) =>
            Authorized(context.HttpContext.Request) ? await next(context)
                : Results.Json(new { errors = new[] { new { status = "401", code = "NOT_AUTHORIZED", title = "Authentication credentials are missing or invalid." } } }, statusCode: 401));
        v1.MapGet("/apps", (int? limit, int? cursor, HttpRequest request) =>
        {
            var all = apps.Values.OrderBy(a => a.Id).ToList();
            var start = cursor ?? 0;
            var size = Math.Clamp(limit ?? 50, 1, 200);
            var page = all.Skip(start).Take(size).Select(a => new { type = "apps", id = a.Id, attributes = new { name = a.Name, bundleId = a.BundleId } });
            var next = start + size < all.Count ? $"{request.Scheme}://{request.Host}/v1/apps?limit={size}&cursor={start + size}" : null;
            return Results.Ok(new { data = page, links = new { next } });
        });
        v1.MapGet("/builds", (HttpRequest request) =>
        {
            string? appId = request.Query["filter[app]"];
            // Every matching build comes back in one response with no limit or next link, unlike
            // App Store Connect, which pages its lists.
            var items = builds.Values.Where(b => appId is null || b.AppId == appId).OrderByDescending(b => b.UploadedDate).Select(ToJson);
            return Results.Ok(new { data = items });
        });
        v1.MapGet("/builds/{id}", (string id) => builds.TryGetValue(id, out var b) ? Results.Ok(new { data = ToJson(b) }) : Results.NotFound());
        v1.MapPost("/buildUploads", (JsonObject body) =>
        {
            var data = body["data"];
            var appId = (string?)data?["relationships"]?["app"]?["data"]?["id"];
            if (appId is null || !apps.ContainsKey(appId)) return Results.NotFound(new { errors = new[] { new { status = "404", detail = $"App '{appId}' not found." } } });
            var upload = new Build
            {
                Id = Guid.NewGuid().ToString(), AppId = appId,
                Version = (string?)data!["attributes"]?["cfBundleVersion"] ?? "1",
                ShortVersion = (string?)data["attributes"]?["cfBundleShortVersionString"] ?? "1.0",
            };
            uploads[upload.Id] = upload;
            return Results.Created($"/v1/buildUploads/{upload.Id}", new { data = new { type = "buildUploads", id = upload.Id } });
        });
        v1.MapPut("/buildUploads/{id}/file", async (string id, HttpRequest request) =>
        {
            if (!uploads.TryRemove(id, out var build)) return Results.NotFound();
            using var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            if (buffer.Length == 0) return Results.BadRequest(new { errors = new[] { new { status = "400", detail = "Empty build file." } } });
            build.Size = buffer.Length;
            // Any non-empty file makes the build VALID at once here, whereas App Store Connect
            // keeps an uploaded build in processing for a while; only a /_stub/builds call can set
            // PROCESSING again.
            build.ProcessingState = "VALID";
            builds[build.Id] = build;
            return Results.Ok(new { data = ToJson(build) });
        });
        v1.MapPost("/betaAppReviewSubmissions", (JsonObject body) =>
        {
            var buildId = (string?)body["data"]?["relationships"]?["build"]?["data"]?["id"];
            if (buildId is null || !builds.TryGetValue(buildId, out var build)) return Results.NotFound();
            if (build.ProcessingState != "VALID") return Results.Conflict(new { errors = new[] { new { status = "409", detail = "Build is not processed." } } });
            build.ExternalBuildState = "WAITING_FOR_BETA_REVIEW";
            return Results.Created($"/v1/betaAppReviewSubmissions/{buildId}", new { data = new { type = "betaAppReviewSubmissions", id = buildId } });
        });
    }

    private static object ToJson(Build b) => new
    {
        type = "builds", id = b.Id,
        attributes = new { version = b.Version, shortVersion = b.ShortVersion, processingState = b.ProcessingState, externalBuildState = b.ExternalBuildState, uploadedDate = b.UploadedDate, size = b.Size },
        relationships = new { app = new { data = new { type = "apps", id = b.AppId } } },
    };

    private bool Authorized(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return false;
        var parts = header[7..].Split('.');
        if (parts.Length != 3) return false;
        try
        {
            var head = JsonNode.Parse(Decode(parts[0]))!;
            var claims = JsonNode.Parse(Decode(parts[1]))!;
            if ((string?)head["alg"] != "ES256" || !keys.TryGetValue((string?)head["kid"] ?? "", out var key)) return false;
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var exp = (long)claims["exp"]!;
            // Tokens whose exp lies up to 1260 seconds ahead pass this check, a minute more than
            // the 20-minute lifetime App Store Connect accepts.
            if ((string?)claims["iss"] != key.IssuerId || (string?)claims["aud"] != "appstoreconnect-v1" || exp < now || exp > now + 1260) return false;
            using var ec = ECDsa.Create();
            ec.ImportFromPem(key.PublicKeyPem);
            return ec.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Decode(parts[2]), HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or NullReferenceException or InvalidOperationException or CryptographicException or ArgumentException)
        {
            return false;
        }
    }

    private static byte[] Decode(string part)
    {
        var s = part.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
