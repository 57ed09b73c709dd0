// Stand-in for the Google Play Developer API v3 (https://androidpublisher.googleapis.com/) and Google's OAuth2
// token endpoint, for the calls DeployCenter's GooglePlayConnector makes. State lives in memory and starts empty;
// only calls to /_stub/* (a test's or a person's) register service accounts, add apps and set release statuses.
// POST /token takes the JWT-bearer grant: the RS256 assertion must be signed by the registered key of its iss.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Stubs.GooglePlay;

public sealed class GooglePlayStub
{
    private sealed record Release(string Name, List<long> VersionCodes, string Status);
    private sealed class App
    {
        public int NextVersionCode = 1;
        public Dictionary<string, List<Release>> Tracks = new();
    }
    private sealed class Edit
    {
        public required string Package;
        public Dictionary<string, List<Release>> Staged = new();
        public List<long> Uploaded = [];
    }

    private readonly ConcurrentDictionary<string, string> serviceAccounts = new();
    private readonly ConcurrentDictionary<string, string> tokens = new();
    private readonly ConcurrentDictionary<string, App> apps = new();
    private readonly ConcurrentDictionary<string, Edit> edits = new();
    private readonly object gate = new();

    public void Map(IEndpointRouteBuilder app)
    {
        app.MapPost("/_stub/service-accounts", (JsonObject body) =>
        {
            serviceAccounts[(string)body["clientEmail"]!] = (string)body["publicKeyPem"]!;
            return Results.Ok();
        });
        app.MapPost("/_stub/apps", (JsonObject body) =>
        {
            apps.TryAdd((string)body["packageName"]!, new App());
            return Results.Ok();
        });
        app.MapPost("/_stub/apps/{package}/tracks/{track}/releases/{versionCode:long}", (string package, string track, long versionCode, JsonObject body) =>
        {
            if (!apps.TryGetValue(package, out var item) || !item.Tracks.TryGetValue(track, out var releases)) return Results.NotFound();
            lock (gate)
            {
                var index = releases.FindIndex(r => r.VersionCodes.Contains(versionCode));
                if (index < 0) return Results.NotFound();
                releases[index] = releases[index] with { Status = (string)body["status"]! };
                return Results.Ok(releases[index]);
            }
        });

        app.MapPost("/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["grant_type"] != "urn:ietf:params:oauth:grant-type:jwt-bearer" || !Verify(form["assertion"].ToString(), out var email))
                return Results.Json(new { error = "invalid_grant", error_description = "Invalid JWT Signature." }, statusCode: 400);
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            tokens[token] = email;
            // Issued tokens never expire here: Authorize only checks that the token exists and
            // ignores the 3600-second expires_in, unlike Google, whose access tokens stop working
            // after that time.
            return Results.Ok(new { access_token = token, expires_in = 3600, token_type = "Bearer" });
        });

        var api = app.MapGroup("/androidpublisher/v3/applications/{package}").AddEndpointFilter(Authorize);
        var upload = app.MapGroup("/upload/androidpublisher/v3/applications/{package}").AddEndpointFilter(Authorize);
        api.MapPost("/edits", (string package) =>
        {
            if (!apps.ContainsKey(package)) return Results.NotFound(new { error = new { code = 404, message = "Package not found: " + package } });
            var id = Guid.NewGuid().ToString("N");
            edits[id] = new Edit { Package = package };
            // This expiry is reported but never enforced, so an edit stays open until it is
            // committed or deleted, unlike Google Play, where edits expire.
            return Results.Ok(new { id, expiryTimeSeconds = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds().ToString() });
        });
        api.MapDelete("/edits/{id}", (string package, string id) => edits.TryRemove(id, out _) ? Results.NoContent() : Results.NotFound());
        api.MapPost("/edits/{idAndAction}", (string package, string idAndAction) =>
        {
            var id = idAndAction.Split(':')[0];
            if (!idAndAction.EndsWith(":commit") || !edits.TryRemove(id, out var edit) || edit.Package != package) return Results.NotFound();
            lock (gate)
            {
                foreach (var (track, releases) in edit.Staged) apps[package].Tracks[track] = releases;
            }
            return Results.Ok(new { id });
        });
        api.MapGet("/edits/{id}/tracks/{track}", (string package, string id, string track) =>
        {
            if (!edits.TryGetValue(id, out var edit)) return Results.NotFound();
            lock (gate)
            {
                var releases = edit.Staged.GetValueOrDefault(track) ?? apps[package].Tracks.GetValueOrDefault(track) ?? [];
                return Results.Ok(new { track, releases = releases.Select(ToJson) });
            }
        });
        api.MapPut("/edits/{id}/tracks/{track}", (string package, string id, string track, JsonObject body) =>
        {
            if (!edits.TryGetValue(id, out var edit)) return Results.NotFound();
            var releases = new List<Release>();
            foreach (var r in body["releases"]?.AsArray() ?? [])
            {
                var codes = r!["versionCodes"]!.AsArray().Select(c => long.Parse(c!.ToString())).ToList();
                if (codes.Any(c => !edit.Uploaded.Contains(c) && !apps[package].Tracks.Values.Any(t => t.Any(x => x.VersionCodes.Contains(c)))))
                    return Results.BadRequest(new { error = new { code = 400, message = "Version code not uploaded." } });
                releases.Add(new Release((string?)r["name"] ?? "", codes, (string?)r["status"] ?? "draft"));
            }
            edit.Staged[track] = releases;
            return Results.Ok(new { track, releases = releases.Select(ToJson) });
        });
        upload.MapPost("/edits/{id}/bundles", async (string package, string id, HttpRequest request) =>
        {
            if (!edits.TryGetValue(id, out var edit)) return Results.NotFound();
            using var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            if (buffer.Length == 0) return Results.BadRequest(new { error = new { code = 400, message = "Empty bundle." } });
            long code;
            // Version codes are numbered per app from 1 in upload order and the bundle's contents
            // are ignored, whereas Google Play reads the version code from the bundle itself.
            lock (gate) code = apps[package].NextVersionCode++;
            edit.Uploaded.Add(code);
            return Results.Ok(new { versionCode = code, sha256 = Convert.ToHexString(SHA256.HashData(buffer.ToArray())).ToLowerInvariant() });
        });
    }

    private static object ToJson(Release r) => new { name = r.Name, versionCodes = r.VersionCodes.Select(c => c.ToString()), status = r.Status };

    private async ValueTask<object?> Authorize(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var header = context.HttpContext.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && tokens.ContainsKey(header[7..])
            ? await next(context)
            : Results.Json(new { error = new { code = 401, message = "Request had invalid authentication credentials.", status = "UNAUTHENTICATED" } }, statusCode: 401);
    }

    private bool Verify(string assertion, out string email)
    {
        email = "";
        var parts = assertion.Split('.');
        if (parts.Length != 3) return false;
        try
        {
            var claims = JsonNode.Parse(Decode(parts[1]))!;
            email = (string?)claims["iss"] ?? "";
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Only exp is checked against the clock, with no iat or one-hour lifetime limit. Any
            // aud ending in /token passes, while Google's endpoint requires its own token URL. The
            // scope must equal this single scope exactly, where Google accepts a space-separated
            // list.
            if (!serviceAccounts.TryGetValue(email, out var pem) || (long)claims["exp"]! < now
                || (string?)claims["scope"] != "https://www.googleapis.com/auth/androidpublisher" || !((string?)claims["aud"] ?? "").EndsWith("/token")) return false;
            using var rsa = RSA.Create();
            rsa.ImportFromPem(pem);
            return rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Decode(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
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
