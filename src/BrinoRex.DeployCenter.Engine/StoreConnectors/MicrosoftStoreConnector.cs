/*
 * Publishes packages through the Microsoft Store submission API and reads apps and submissions
 * from it. Every public call first obtains a client-credentials token, and every API path sits
 * under "v1.0/my/" of the base URL. A publish creates a submission, uploads the package to the
 * blob URL the store returns, sets the package entry, commits and then re-reads the submission.
 * Releases are the app's pending and last-published submissions.
 */
using System.Text.Json.Nodes;
using BrinoRex.DeployCenter.Application.StoreConnectors;
using BrinoRex.DeployCenter.Domain;
using Microsoft.Extensions.Configuration;
using static BrinoRex.DeployCenter.Engine.StoreConnectors.StoreConnectorHttp;

namespace BrinoRex.DeployCenter.Engine.StoreConnectors;

/// <summary>
/// Microsoft Store submission API (<c>StoreConnectors:MicrosoftStore:BaseUrl</c>, default https://manage.devcenter.microsoft.com/).
/// Tokens come from the Azure AD client-credentials grant at <c>StoreConnectors:MicrosoftStore:TokenUrl</c>
/// ("{tenantId}" is replaced; default https://login.microsoftonline.com/{tenantId}/oauth2/token).
/// </summary>
public sealed class MicrosoftStoreConnector(IHttpClientFactory httpClientFactory, IConfiguration configuration) : IStorePublisherConnector
{
    public StorePlatform Platform => StorePlatform.MicrosoftStore;

    private Uri Api(string path) => new(BaseUrl(configuration, "MicrosoftStore", "https://manage.devcenter.microsoft.com/"), "v1.0/my/" + path);

    private static string App(StoreApp app) => $"applications/{Uri.EscapeDataString(app.ExternalAppId)}";

    public async Task<string> TestConnectionAsync(StoreCredentials credentials, CancellationToken ct = default)
    {
        // top=1 keeps the reply small; only its totalCount is used, shown as 0 when absent.
        var json = await GetAsync(await TokenAsync(credentials, ct), "applications?top=1", ct);
        return $"Connected to the Microsoft Store submission API ({json?["totalCount"] ?? 0} app(s)).";
    }

    public async Task<IReadOnlyList<StoreAppInfo>> ListAppsAsync(StoreCredentials credentials, CancellationToken ct = default)
    {
        var token = await TokenAsync(credentials, ct);
        var result = new List<StoreAppInfo>();
        // Pages of 100 are fetched until a page comes back short. For 230 apps this means three
        // requests (100, 100 and 30). For exactly 200 apps a third, empty page ends the loop.
        for (var skip = 0; ; skip += 100)
        {
            var page = (await GetAsync(token, $"applications?top=100&skip={skip}", ct))?["value"]?.AsArray() ?? [];
            // An app without a primaryName is listed under its id.
            result.AddRange(page.Select(app => new StoreAppInfo((string)app!["id"]!, (string?)app["primaryName"] ?? (string)app["id"]!)));
            if (page.Count < 100) return result;
        }
    }

    public async Task<IReadOnlyList<StoreReleaseInfo>> GetReleasesAsync(StoreCredentials credentials, StoreApp app, CancellationToken ct = default)
    {
        var token = await TokenAsync(credentials, ct);
        var application = await GetAsync(token, App(app), ct);
        // A missing submission is dropped by OfType, and Distinct avoids reading the same
        // submission twice when both names point to one id.
        var ids = new[] { "pendingApplicationSubmission", "lastPublishedApplicationSubmission" }
            .Select(name => (string?)application?[name]?["id"]).OfType<string>().Distinct();
        var releases = new List<StoreReleaseInfo>();
        foreach (var id in ids)
            releases.Add(ToRelease((await GetAsync(token, $"{App(app)}/submissions/{id}", ct))!));
        return releases;
    }

    public async Task<StoreReleaseInfo> PublishAsync(StoreCredentials credentials, StoreApp app, string version, string buildNumber, Stream package, CancellationToken ct = default)
    {
        var token = await TokenAsync(credentials, ct);
        var client = CreateClient(httpClientFactory);
        var created = await SendAsync(client, HttpMethod.Post, Api($"{App(app)}/submissions"), token, null, "Microsoft Store submission create", ct);
        var id = (string?)created?["id"] ?? throw new StoreConnectorException("Microsoft Store returned no submission id.");
        // Both the submission id and the upload URL are required before anything is uploaded.
        var uploadUrl = (string?)created?["fileUploadUrl"] ?? throw new StoreConnectorException("Microsoft Store returned no upload URL.");
        var file = new StreamContent(package);
        // Azure Blob storage requires the BlockBlob type header on a single-request put.
        file.Headers.Add("x-ms-blob-type", "BlockBlob");
        // No bearer is passed, so no Authorization header is sent and the returned upload URL is
        // used as given.
        await SendAsync(client, HttpMethod.Put, new Uri(uploadUrl), null, file, "Microsoft Store package upload", ct);
        await SendAsync(client, HttpMethod.Put, Api($"{App(app)}/submissions/{id}"), token, Json(new
        {
            applicationPackages = new[] { new { fileName = $"{app.ExternalAppId}_{version}.msixupload", fileStatus = "PendingUpload", version, buildNumber } },
        }), "Microsoft Store submission update", ct);
        await SendAsync(client, HttpMethod.Post, Api($"{App(app)}/submissions/{id}/commit"), token, null, "Microsoft Store submission commit", ct);
        // The submission is re-read after the commit so the returned status reflects the store's
        // state.
        return ToRelease((await GetAsync(token, $"{App(app)}/submissions/{id}", ct))!);
    }

    private static StoreReleaseInfo ToRelease(JsonNode submission)
    {
        var status = (string?)submission["status"] ?? "PendingCommit";
        // A missing status is treated as PendingCommit (Uploaded). "CommitFailed" or "Canceled"
        // map to Rejected, and any other status, such as "PreProcessing", maps to Submitted.
        var state = status switch
        {
            "PendingCommit" => StoreReleaseState.Uploaded,
            "Publishing" or "Published" => StoreReleaseState.ReadyForDistribution,
            _ when status.EndsWith("Failed", StringComparison.Ordinal) || status == "Canceled" => StoreReleaseState.Rejected,
            _ => StoreReleaseState.Submitted,
        };
        // Only the first package supplies version and build; with no packages both are null.
        var package = submission["applicationPackages"]?.AsArray().FirstOrDefault();
        return new StoreReleaseInfo((string)submission["id"]!, (string?)package?["version"], (string?)package?["buildNumber"], status, state);
    }

    /// <summary>
    /// Each GET takes a client from the factory and uses the shared error handling of SendAsync.
    /// </summary>
    private async Task<JsonNode?> GetAsync(string token, string path, CancellationToken ct) =>
        await SendAsync(CreateClient(httpClientFactory), HttpMethod.Get, Api(path), token, null, "Microsoft Store request", ct);

    private async Task<string> TokenAsync(StoreCredentials credentials, CancellationToken ct)
    {
        var ms = credentials.Microsoft;
        // All three values must be present before any network call is made.
        if (ms is null || string.IsNullOrWhiteSpace(ms.TenantId) || string.IsNullOrWhiteSpace(ms.ClientId) || string.IsNullOrWhiteSpace(ms.ClientSecret))
            throw new StoreConnectorException("Microsoft Store credentials need a tenant id, a client id and a client secret.");
        var template = configuration["StoreConnectors:MicrosoftStore:TokenUrl"];
        template = string.IsNullOrWhiteSpace(template) ? "https://login.microsoftonline.com/{tenantId}/oauth2/token" : template;
        // The tenant id is escaped and then substituted into the template. The "resource"
        // parameter names the audience of the requested token.
        return await PostTokenFormAsync(CreateClient(httpClientFactory), new Uri(template.Replace("{tenantId}", Uri.EscapeDataString(ms.TenantId))), new()
        {
            ["grant_type"] = "client_credentials",
            ["client_id"] = ms.ClientId,
            ["client_secret"] = ms.ClientSecret,
            ["resource"] = "https://manage.devcenter.microsoft.com",
        }, "Microsoft Azure AD token request", ct);
    }
}
