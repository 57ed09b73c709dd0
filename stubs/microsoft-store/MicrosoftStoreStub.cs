// Stand-in for the Microsoft Store submission API (https://manage.devcenter.microsoft.com/v1.0/my/), its Azure AD
// token endpoint (POST /{tenantId}/oauth2/token) and the upload blob, for the calls DeployCenter's
// MicrosoftStoreConnector makes. State lives in memory and starts empty; only calls to /_stub/* (a test's or a
// person's) register client credentials, add apps and move submissions through certification.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Stubs.MicrosoftStore;

public sealed class MicrosoftStoreStub
{
    private sealed class App
    {
        public required string Id, PrimaryName;
        public string? PendingSubmissionId, LastPublishedSubmissionId;
    }
    private sealed class Submission
    {
        public required string Id, AppId;
        public string Status = "PendingCommit";
        public long UploadedBytes;
        public JsonArray Packages = [];
    }

    private readonly ConcurrentDictionary<string, string> clients = new(); // tenant/client -> secret
    private readonly ConcurrentDictionary<string, string> tokens = new();
    private readonly ConcurrentDictionary<string, App> apps = new();
    private readonly ConcurrentDictionary<string, Submission> submissions = new();

    public void Map(IEndpointRouteBuilder app)
    {
        app.MapPost("/_stub/clients", (JsonObject body) =>
        {
            clients[$"{body["tenantId"]}/{body["clientId"]}"] = (string)body["clientSecret"]!;
            return Results.Ok();
        });
        app.MapPost("/_stub/apps", (JsonObject body) =>
        {
            var item = new App { Id = (string)body["id"]!, PrimaryName = (string)body["primaryName"]! };
            apps[item.Id] = item;
            return Results.Ok(new { item.Id, item.PrimaryName });
        });
        app.MapPost("/_stub/submissions/{id}", (string id, JsonObject body) =>
        {
            if (!submissions.TryGetValue(id, out var submission)) return Results.NotFound();
            submission.Status = (string)body["status"]!;
            if (submission.Status == "Published")
            {
                var item = apps[submission.AppId];
                item.LastPublishedSubmissionId = id;
                if (item.PendingSubmissionId == id) item.PendingSubmissionId = null;
            }
            return Results.Ok(ToJson(submission));
        });

        app.MapPost("/{tenantId}/oauth2/token", async (string tenantId, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["grant_type"] != "client_credentials" || !clients.TryGetValue($"{tenantId}/{form["client_id"]}", out var secret)
                || !CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(secret), System.Text.Encoding.UTF8.GetBytes(form["client_secret"].ToString())))
                return Results.Json(new { error = "invalid_client", error_description = "AADSTS7000215: Invalid client secret provided." }, statusCode: 401);
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            tokens[token] = tenantId;
            // Tokens issued here never expire despite expires_in, and the form's resource
            // parameter is ignored, while Azure AD's v1 token endpoint requires it.
            return Results.Ok(new { token_type = "Bearer", expires_in = "3600", access_token = token });
        });
        app.MapPut("/_blob/{id}", async (string id, HttpRequest request) =>
        {
            // This upload URL needs no SAS signature or other authorization, unlike the Azure Blob
            // Storage URL the real API hands out; a later upload replaces the byte count of an
            // earlier one.
            if (!submissions.TryGetValue(id, out var submission) || request.Headers["x-ms-blob-type"] != "BlockBlob") return Results.BadRequest();
            using var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            submission.UploadedBytes = buffer.Length;
            return Results.Created();
        });

        var api = app.MapGroup("/v1.0/my/applications").AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal) && tokens.ContainsKey(header[7..])
                ? await next(context) : Results.Json(new { code = "Unauthorized", message = "Access token is invalid." }, statusCode: 401);
        });
        api.MapGet("/", (int? top, int? skip) =>
        {
            var all = apps.Values.OrderBy(a => a.Id).ToList();
            return Results.Ok(new { value = all.Skip(skip ?? 0).Take(top ?? 10).Select(ToJson), totalCount = all.Count });
        });
        api.MapGet("/{appId}", (string appId) => apps.TryGetValue(appId, out var item) ? Results.Ok(ToJson(item)) : Results.NotFound());
        api.MapPost("/{appId}/submissions", (string appId, HttpRequest request) =>
        {
            if (!apps.TryGetValue(appId, out var item)) return Results.NotFound();
            if (item.PendingSubmissionId is not null && submissions[item.PendingSubmissionId].Status is not ("Published" or "CommitFailed" or "Canceled"))
                return Results.Conflict(new { code = "InvalidState", message = "There is already a pending submission." });
            // A new submission starts with no packages, whereas the real API fills a new
            // submission with a copy of the last published submission's data.
            var submission = new Submission { Id = Guid.NewGuid().ToString("N")[..16], AppId = appId };
            submissions[submission.Id] = submission;
            item.PendingSubmissionId = submission.Id;
            var json = ToJson(submission);
            json["fileUploadUrl"] = $"{request.Scheme}://{request.Host}/_blob/{submission.Id}";
            return Results.Created($"/v1.0/my/applications/{appId}/submissions/{submission.Id}", json);
        });
        api.MapGet("/{appId}/submissions/{id}", (string appId, string id) =>
            submissions.TryGetValue(id, out var s) && s.AppId == appId ? Results.Ok(ToJson(s)) : Results.NotFound());
        api.MapPut("/{appId}/submissions/{id}", (string appId, string id, JsonObject body) =>
        {
            if (!submissions.TryGetValue(id, out var s) || s.AppId != appId) return Results.NotFound();
            if (s.Status != "PendingCommit") return Results.Conflict(new { code = "InvalidState", message = "Submission is already committed." });
            s.Packages = body["applicationPackages"]?.DeepClone().AsArray() ?? [];
            return Results.Ok(ToJson(s));
        });
        api.MapPost("/{appId}/submissions/{id}/commit", (string appId, string id) =>
        {
            if (!submissions.TryGetValue(id, out var s) || s.AppId != appId) return Results.NotFound();
            if (s.UploadedBytes == 0 || s.Packages.Count == 0) return Results.BadRequest(new { code = "InvalidParameterValue", message = "No package was uploaded." });
            // Commit stops at CommitStarted and only /_stub/submissions moves it on, while the
            // real service advances a submission through processing and certification by itself.
            s.Status = "CommitStarted";
            return Results.Accepted(value: new { status = s.Status });
        });
    }

    private static JsonObject ToJson(App a) => new()
    {
        ["id"] = a.Id, ["primaryName"] = a.PrimaryName,
        ["pendingApplicationSubmission"] = a.PendingSubmissionId is null ? null : new JsonObject { ["id"] = a.PendingSubmissionId },
        ["lastPublishedApplicationSubmission"] = a.LastPublishedSubmissionId is null ? null : new JsonObject { ["id"] = a.LastPublishedSubmissionId },
    };

    private static JsonObject ToJson(Submission s) => new()
    {
        ["id"] = s.Id, ["status"] = s.Status, ["applicationPackages"] = s.Packages.DeepClone(),
    };
}
