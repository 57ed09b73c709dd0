/*
 * Integration tests for the store admin API and the brinorex.app publish and verify steps.
 * StoreStandIns starts three in-process stub store servers on free loopback ports, then builds a
 * DeployCenterApp whose store connector URLs point at them. StoreTests talks to DeployCenter
 * through client, and straight to the stubs' /_stub endpoints through stub, to register keys, apps
 * and release statuses that the stubs later report. Helpers create accounts with credentials,
 * queue jobs and poll them until they finish, and build a project whose pipeline has one step to
 * deploy. All tests share the fixture, so names are made unique with Unique.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using static BrinoRex.DeployCenter.Tests.TestApi;

namespace BrinoRex.DeployCenter.Tests;

/// <summary>The three store stand-ins (in-process, free ports) and a DeployCenter pointed at them.</summary>
public sealed class StoreStandIns : IDisposable
{
    /// <summary>
    /// The started stub hosts are kept so Dispose can shut each of them down.
    /// </summary>
    private readonly List<WebApplication> hosts = [];
    /// <summary>
    /// The base URL of each stub, read back after it started listening.
    /// </summary>
    public string Apple { get; }
    public string Google { get; }
    public string Microsoft { get; }
    public DeployCenterApp App { get; }

    /// <summary>
    /// The stubs start first because DeployCenter's configuration needs their URLs. Microsoft's
    /// token URL keeps a {tenantId} placeholder in the path, and the job timings are given in
    /// seconds and may be fractional.
    /// </summary>
    public StoreStandIns()
    {
        Apple = Start(app => new Stubs.AppStoreConnect.AppStoreConnectStub().Map(app));
        Google = Start(app => new Stubs.GooglePlay.GooglePlayStub().Map(app));
        Microsoft = Start(app => new Stubs.MicrosoftStore.MicrosoftStoreStub().Map(app));
        App = new DeployCenterApp(new()
        {
            ["StoreConnectors:AppleAppStore:BaseUrl"] = Apple,
            ["StoreConnectors:GooglePlay:BaseUrl"] = Google,
            ["StoreConnectors:GooglePlay:TokenUrl"] = Google + "/token",
            ["StoreConnectors:MicrosoftStore:BaseUrl"] = Microsoft,
            ["StoreConnectors:MicrosoftStore:TokenUrl"] = Microsoft + "/{tenantId}/oauth2/token",
            ["StoreJobs:PollSeconds"] = "0.2",
            ["StoreJobs:RefreshSeconds"] = "1",
        });
    }

    private string Start(Action<WebApplication> map)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        map(app);
        app.StartAsync().GetAwaiter().GetResult();
        hosts.Add(app);
        return app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }

    /// <summary>
    /// DeployCenter is disposed before the stub servers it calls.
    /// </summary>
    public void Dispose()
    {
        App.Dispose();
        foreach (var host in hosts) host.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}

/// <summary>Store accounts, credentials, apps, jobs, workers and checkpoints, and the BrinoRex app steps, then their rules.</summary>
public class StoreTests(StoreStandIns stores) : IClassFixture<StoreStandIns>
{
    /// <summary>
    /// xUnit creates a new StoreTests for each test, so each test gets new HttpClients while
    /// sharing the same app and stubs.
    /// </summary>
    private readonly HttpClient client = stores.App.CreateClient();
    /// <summary>
    /// A plain HttpClient, because the stub URLs are real loopback addresses outside the app's test
    /// server.
    /// </summary>
    private readonly HttpClient stub = new();



    /// <summary>
    /// The name is made unique because every test adds accounts to the same database.
    /// allowedProjectIds limits which projects may deploy through the account; the new account's id
    /// is returned.
    /// </summary>
    private async Task<string> Account(string platform, params string[] projectIds) =>
        (string)(await client.Post("/api/admin/stores/accounts", new { platform, name = Unique(platform), allowedProjectIds = projectIds }))["id"]!;

    /// <summary>An Apple account whose API key the stand-in knows (or not).</summary>
    private async Task<string> AppleAccount(bool registered = true, params string[] projectIds)
    {
        // With registered set to false, the stub never learns this issuer and key, so calls signed
        // with the key are rejected; Rule_WrongOrMissingCredentialsFailTheJob relies on that.
        var id = await Account("AppleAppStore", projectIds);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var (issuer, keyId) = (Guid.NewGuid().ToString(), Unique("K"));
        if (registered) await stub.Post($"{stores.Apple}/_stub/keys", new { issuerId = issuer, keyId, publicKeyPem = key.ExportSubjectPublicKeyInfoPem() });
        await client.Put($"/api/admin/stores/accounts/{id}/credentials", new { appleIssuerId = issuer, appleKeyId = keyId, applePrivateKeyPem = key.ExportPkcs8PrivateKeyPem() });
        return id;
    }

    private async Task<string> GoogleAccount(params string[] projectIds)
    {
        // The credential is a service-account JSON document whose token_uri points at the stub's
        // /token endpoint, and the same client email is registered with the stub along with the
        // public key.
        var id = await Account("GooglePlay", projectIds);
        using var rsa = RSA.Create(2048);
        var email = Unique("deploy") + "@example.iam.gserviceaccount.com";
        await stub.Post($"{stores.Google}/_stub/service-accounts", new { clientEmail = email, publicKeyPem = rsa.ExportSubjectPublicKeyInfoPem() });
        var json = JsonSerializer.Serialize(new { type = "service_account", client_email = email, private_key = rsa.ExportPkcs8PrivateKeyPem(), token_uri = stores.Google + "/token" });
        await client.Put($"/api/admin/stores/accounts/{id}/credentials", new { googleServiceAccountJson = json });
        return id;
    }

    /// <summary>A Microsoft account whose client the stand-in knows, and an app on both sides.</summary>
    private async Task<(string Account, JsonNode App)> MicrosoftApp(params string[] projectIds)
    {
        // The tenant, client and secret are registered with the stub and saved as the account's
        // credentials. The app is created in DeployCenter first, and its returned externalAppId is
        // then registered with the stub. The first project id is used, or null when none is given.
        var microsoft = await Account("MicrosoftStore", projectIds);
        var (tenant, clientId, secret) = (Unique("tenant"), Unique("client"), Unique("secret"));
        await stub.Post($"{stores.Microsoft}/_stub/clients", new { tenantId = tenant, clientId, clientSecret = secret });
        await client.Put($"/api/admin/stores/accounts/{microsoft}/credentials", new { microsoftTenantId = tenant, microsoftClientId = clientId, microsoftClientSecret = secret });
        var msApp = await client.Post($"/api/admin/stores/accounts/{microsoft}/apps", new { externalAppId = Unique("9N"), displayName = "Desk", projectId = projectIds.FirstOrDefault() });
        await stub.Post($"{stores.Microsoft}/_stub/apps", new { id = (string)msApp["externalAppId"]!, primaryName = "Desk" });
        return (microsoft, msApp);
    }

    private async Task<JsonNode> RunJob(string accountId, string type, string? storeAppId = null)
    {
        // Every newly queued job must report Queued; the loop then polls until the status is
        // Succeeded or Failed and returns that final job JSON.
        var job = await client.Post($"/api/admin/stores/accounts/{accountId}/jobs", new { type, storeAppId });
        Assert.Equal("Queued", (string)job["status"]!);
        JsonNode current = null!;
        await Until(async () => (string)(current = await client.Get($"/api/admin/stores/jobs/{job["id"]}"))["status"]! is "Succeeded" or "Failed", $"{type} job");
        return current;
    }

    private async Task<(string ProjectId, string EnvId)> Project()
    {
        // Each project gets one environment keyed "store", and both ids are returned for Deploy.
        var project = await client.Post("/api/manage/projects", new { key = Unique("app"), name = "Mobile app" });
        var env = await client.Post($"/api/manage/projects/{project["id"]}/environments", new { environmentName = "Store", environmentKey = "store" });
        return ((string)project["id"]!, (string)env["id"]!);
    }

    private async Task<string> Deploy((string ProjectId, string EnvId) project, string handlerType, object config)
    {
        // The pipeline holds a single step at order 1 that runs the given handler with config
        // serialized to JSON. The result is the status, a space, then the steps JSON, for example
        // "Failed [{...}]", so callers test the status with StartsWith and step text with
        // Contains.
        var pipeline = await client.Post($"/api/manage/projects/{project.ProjectId}/pipelines", new { key = Unique("pl"), name = handlerType, targetEnvironmentId = project.EnvId, isEnabled = true });
        await client.Post($"/api/manage/pipelines/{pipeline["id"]}/steps", new { order = 1, name = handlerType, handlerType, handlerConfigJson = JsonSerializer.Serialize(config) });
        var (_, details) = await TestApi.Deploy(client, (string)pipeline["id"]!);
        return Status(details) + " " + details["steps"]!.ToJsonString();
    }

    [Fact]
    public async Task StoreAdminCrud()
    {
        var apple = await AppleAccount();
        var google = await GoogleAccount();
        var microsoft = await Account("MicrosoftStore");
        // Saving credentials answers with has* flags for each kind of credential, not with the
        // values.
        var status = await client.Put($"/api/admin/stores/accounts/{microsoft}/credentials", new { microsoftTenantId = "t1", microsoftClientId = "c1", microsoftClientSecret = "s3cr3t-value" });
        Assert.True((bool)status["hasMicrosoftClientSecret"]!);
        Assert.False((bool)status["hasApplePrivateKey"]!);

        var details = await client.Get($"/api/admin/stores/accounts/{apple}");
        Assert.Equal("AppleAppStore", (string)details["account"]!["platform"]!);
        Assert.True((bool)details["credentials"]!["hasApplePrivateKey"]!);
        Assert.True((bool)(await client.Get($"/api/admin/stores/accounts/{google}"))["credentials"]!["hasGoogleServiceAccount"]!);
        var all = (await client.Get("/api/admin/stores/accounts")).AsArray().Select(a => (string)a!["id"]!).ToList();
        Assert.Contains(microsoft, all);

        var renamed = await client.Put($"/api/admin/stores/accounts/{microsoft}", new { name = "Partner Center" });
        Assert.Equal("Partner Center", (string)renamed["name"]!);

        // The test channel is stored lower-cased: "Beta" comes back as "beta".
        var app = await client.Post($"/api/admin/stores/accounts/{google}/apps", new { externalAppId = "com.example.shop", displayName = "Shop", testChannel = "Beta" });
        Assert.Equal("beta", (string)app["testChannel"]!);
        // A second app with the same externalAppId in one account is refused with 409.
        await client.Post($"/api/admin/stores/accounts/{google}/apps", new { externalAppId = "com.example.shop", displayName = "Again" }, HttpStatusCode.Conflict);
        var edited = await client.Put($"/api/admin/stores/apps/{app["id"]}", new { externalAppId = "com.example.shop", displayName = "Shop 2" });
        Assert.Equal("Shop 2", (string)edited["displayName"]!);
        Assert.Single((await client.Get($"/api/admin/stores/accounts/{google}/apps")).AsArray());
        // After the delete, the account's app list is empty again.
        await client.Delete($"/api/admin/stores/apps/{app["id"]}");
        Assert.Empty((await client.Get($"/api/admin/stores/accounts/{google}/apps")).AsArray());

        // Deleting the account makes a later read of it answer 404.
        await client.Delete($"/api/admin/stores/accounts/{microsoft}");
        await client.Get($"/api/admin/stores/accounts/{microsoft}", HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task JobsRunThroughTheWorker_TestConnectionSyncAppsSyncReleaseStatus()
    {
        var apple = await AppleAccount();
        var appId = Unique("1");
        // The app is registered with the stub first, so the SyncApps job below imports it with its
        // name.
        await stub.Post($"{stores.Apple}/_stub/apps", new { id = appId, name = "Weather", bundleId = "com.example.weather" });

        var test = await RunJob(apple, "TestConnection");
        Assert.Equal("Succeeded", (string)test["status"]!);
        // A job that succeeds on its first run reports attempt 1 and has both start and finish
        // times.
        Assert.Equal(1, (int)test["attempt"]!);
        Assert.NotNull(test["startedAt"]);
        Assert.NotNull(test["finishedAt"]);

        Assert.Equal("Succeeded", (string)(await RunJob(apple, "SyncApps"))["status"]!);
        var app = (await client.Get($"/api/admin/stores/accounts/{apple}/apps")).AsArray().Single(a => (string)a!["externalAppId"]! == appId)!;
        Assert.Equal("Weather", (string)app["displayName"]!);

        var (microsoft, msApp) = await MicrosoftApp();
        Assert.Equal("Succeeded", (string)(await RunJob(microsoft, "TestConnection"))["status"]!);
        // SyncReleaseStatus needs a store app id. The stub has no submissions for this app, so no
        // releases are recorded.
        Assert.Equal("Succeeded", (string)(await RunJob(microsoft, "SyncReleaseStatus", (string)msApp["id"]!))["status"]!);
        Assert.Empty((await client.Get($"/api/admin/stores/apps/{msApp["id"]}/releases")).AsArray());
    }

    [Fact]
    public async Task PublishStepReportsCheckpoint_FollowUpJobMovesRelease_VerificationPasses()
    {
        var project = await Project();
        // The account allows this project, and the app is linked to the project with the
        // "internal" test channel, which the stub's track URL below uses.
        var google = await GoogleAccount(project.ProjectId);
        var package = Unique("com.example.app");
        await stub.Post($"{stores.Google}/_stub/apps", new { packageName = package });
        var app = await client.Post($"/api/admin/stores/accounts/{google}/apps", new { externalAppId = package, displayName = "App", projectId = project.ProjectId, testChannel = "internal" });
        // The package is a small text file in the app's data directory.
        var file = Path.Combine(stores.App.DataDirectory, package + ".aab");
        await File.WriteAllTextAsync(file, "bundle bytes");
        var verify = new { store = "GooglePlay", applicationIdentifier = package, buildNumber = "1" };

        // Publishing succeeds without the store finishing: the release is stored as Submitted with
        // checkpoint metadata, and a BrinoRexGetInformation job is queued for the app.
        var published = await Deploy(project, "brinorex.app.publish", new { store = "GooglePlay", applicationIdentifier = package, package = file, version = "1.0.0", buildNumber = "1" });
        Assert.StartsWith("Succeeded", published);
        var release = (await client.Get($"/api/admin/stores/apps/{app["id"]}/releases")).AsArray().Single()!;
        Assert.Equal("Submitted", (string)release["state"]!);
        Assert.Contains("runner-external-release-checkpoint", (string)release["metadataJson"]!);
        var jobs = (await client.Get($"/api/admin/stores/accounts/{google}/jobs")).AsArray();
        Assert.Contains(jobs, j => (string)j!["type"]! == "BrinoRexGetInformation" && (string?)j["storeAppId"] == (string)app["id"]!);
        // Verify fails while the release is still only Submitted.
        Assert.StartsWith("Failed", await Deploy(project, "brinorex.app.verify", verify));

        // Once the stub reports build 1 on the internal track as completed, the follow-up work
        // moves the release to ReadyForDistribution and verify then passes.
        await stub.Post($"{stores.Google}/_stub/apps/{package}/tracks/internal/releases/1", new { status = "completed" });
        await Until(async () => (string)(await client.Get($"/api/admin/stores/apps/{app["id"]}/releases")).AsArray().Single()!["state"]! == "ReadyForDistribution", "release ready");
        Assert.StartsWith("Succeeded", await Deploy(project, "brinorex.app.verify", verify));

        // Rule: a release never moves down from ReadyForDistribution.
        await stub.Post($"{stores.Google}/_stub/apps/{package}/tracks/internal/releases/1", new { status = "inProgress" });
        // A later sync records the store's new raw status, but the release state stays
        // ReadyForDistribution.
        Assert.Equal("Succeeded", (string)(await RunJob(google, "SyncReleaseStatus", (string)app["id"]!))["status"]!);
        var after = (await client.Get($"/api/admin/stores/apps/{app["id"]}/releases")).AsArray().Single()!;
        Assert.Equal("ReadyForDistribution", (string)after["state"]!);
        Assert.Equal("inProgress", (string)after["rawStatus"]!);

        // Rule: without version or build, verify checks the release created last, though a store re-read stamps the older one last.
        var (microsoft, msApp) = await MicrosoftApp(project.ProjectId);
        // No version or build number is given, so verify has to pick a release on its own.
        var latest = new { store = "MicrosoftStore", applicationIdentifier = (string)msApp["externalAppId"]! };
        // Publishes one build and returns the store's release id, the submission id the stub
        // knows, for the release with that build number.
        async Task<string> Publish(string version, string buildNumber)
        {
            Assert.StartsWith("Succeeded", await Deploy(project, "brinorex.app.publish", new { latest.store, latest.applicationIdentifier, package = file, version, buildNumber }));
            return (string)(await client.Get($"/api/admin/stores/apps/{msApp["id"]}/releases")).AsArray().Single(r => (string?)r!["buildNumber"] == buildNumber)!["externalReleaseId"]!;
        }
        // Marks a submission Published at the stub, syncs release status, then runs verify.
        async Task<string> Settle(string submission)
        {
            await stub.Post($"{stores.Microsoft}/_stub/submissions/{submission}", new { status = "Published" });
            Assert.Equal("Succeeded", (string)(await RunJob(microsoft, "SyncReleaseStatus", (string)msApp["id"]!))["status"]!);
            return await Deploy(project, "brinorex.app.verify", latest);
        }
        // Build 60 is published and settled, so verify passes.
        Assert.StartsWith("Succeeded", await Settle(await Publish("6.0.0", "60")));
        // Build 61 is published and left pending. The sync re-reads both releases, yet verify
        // still checks 61, the release created last, and fails until 61 is settled.
        var newer = await Publish("6.1.0", "61");
        Assert.Equal("Succeeded", (string)(await RunJob(microsoft, "SyncReleaseStatus", (string)msApp["id"]!))["status"]!);
        Assert.StartsWith("Failed", await Deploy(project, "brinorex.app.verify", latest));
        Assert.StartsWith("Succeeded", await Settle(newer));
    }

    [Fact]
    public async Task Rule_StoreAccountProjectScope_PublishOutsideAllowedProjectsFails()
    {
        // The account allows only the first project, while the app is linked to the second.
        // Publishing from the second project fails, and the step output names the missing allowed
        // account.
        var allowed = await Project();
        var other = await Project();
        var google = await GoogleAccount(allowed.ProjectId);
        var package = Unique("com.example.scoped");
        await stub.Post($"{stores.Google}/_stub/apps", new { packageName = package });
        await client.Post($"/api/admin/stores/accounts/{google}/apps", new { externalAppId = package, displayName = "Scoped", projectId = other.ProjectId });
        var result = await Deploy(other, "brinorex.app.publish", new { store = "GooglePlay", applicationIdentifier = package, package = "missing.aab", version = "1", buildNumber = "1" });
        Assert.StartsWith("Failed", result);
        Assert.Contains("No GooglePlay account allowed for this project", result);
    }

    [Fact]
    public async Task Rule_CredentialsAreNeverReturned()
    {
        // The secret is looked for in the credential answer, the account details and the account
        // list.
        var microsoft = await Account("MicrosoftStore");
        const string secret = "very-secret-client-value";
        var status = await client.Put($"/api/admin/stores/accounts/{microsoft}/credentials", new { microsoftTenantId = "t", microsoftClientId = "c", microsoftClientSecret = secret });
        var responses = status.ToJsonString() + (await client.Get($"/api/admin/stores/accounts/{microsoft}")).ToJsonString() + (await client.Get("/api/admin/stores/accounts")).ToJsonString();
        Assert.DoesNotContain(secret, responses);
        // No response may contain the text "Encrypted" either.
        Assert.DoesNotContain("Encrypted", responses);
        // A blank secret keeps the stored one.
        var kept = await client.Put($"/api/admin/stores/accounts/{microsoft}/credentials", new { microsoftTenantId = "t", microsoftClientId = "c", microsoftClientSecret = "" });
        // The blank secret left the stored one in place, so the flag is still true.
        Assert.True((bool)kept["hasMicrosoftClientSecret"]!);
    }

    [Fact]
    public async Task Rule_PlatformSpecificValidation()
    {
        // A platform name the API does not know is rejected with 400.
        await client.Post("/api/admin/stores/accounts", new { platform = "Steam", name = "x" }, HttpStatusCode.BadRequest);
        var apple = await Account("AppleAppStore");
        var google = await Account("GooglePlay");
        var microsoft = await Account("MicrosoftStore");
        // The AppleAppStore platform refuses "beta" as a test channel but accepts "External",
        // stored as "external".
        await client.Post($"/api/admin/stores/accounts/{apple}/apps", new { externalAppId = "1", displayName = "A", testChannel = "beta" }, HttpStatusCode.BadRequest);
        Assert.Equal("external", (string)(await client.Post($"/api/admin/stores/accounts/{apple}/apps", new { externalAppId = "2", displayName = "A", testChannel = "External" }))["testChannel"]!);
        // A GooglePlay test channel with spaces or punctuation is rejected.
        await client.Post($"/api/admin/stores/accounts/{google}/apps", new { externalAppId = "com.x", displayName = "G", testChannel = "no spaces!" }, HttpStatusCode.BadRequest);
        // A MicrosoftStore app created without a test channel gets "public".
        Assert.Equal("public", (string)(await client.Post($"/api/admin/stores/accounts/{microsoft}/apps", new { externalAppId = "9N1", displayName = "M" }))["testChannel"]!);
        // On a GooglePlay account, SyncApps is rejected, and so is SyncReleaseStatus sent without
        // a storeAppId, as is the unknown job type.
        await client.Post($"/api/admin/stores/accounts/{google}/jobs", new { type = "SyncApps" }, HttpStatusCode.BadRequest);
        await client.Post($"/api/admin/stores/accounts/{google}/jobs", new { type = "SyncReleaseStatus" }, HttpStatusCode.BadRequest);
        await client.Post($"/api/admin/stores/accounts/{google}/jobs", new { type = "Explode" }, HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task Rule_WrongOrMissingCredentialsFailTheJob()
    {
        // The key was never registered with the stub, so the job fails with 401 in its error. The
        // same text is also saved as the account's lastSyncError.
        var unknownKey = await AppleAccount(registered: false);
        var failed = await RunJob(unknownKey, "TestConnection");
        Assert.Equal("Failed", (string)failed["status"]!);
        Assert.Contains("401", (string)failed["error"]!);
        Assert.Contains("401", (string)(await client.Get($"/api/admin/stores/accounts/{unknownKey}"))["account"]!["lastSyncError"]!);

        var microsoft = await Account("MicrosoftStore");
        // A client secret the stub does not know also makes the connection test fail.
        await client.Put($"/api/admin/stores/accounts/{microsoft}/credentials", new { microsoftTenantId = "t", microsoftClientId = "c", microsoftClientSecret = "wrong" });
        Assert.Equal("Failed", (string)(await RunJob(microsoft, "TestConnection"))["status"]!);

        // An account with no credentials at all fails the job with a "not configured" error.
        var bare = await Account("GooglePlay");
        var missing = await RunJob(bare, "TestConnection");
        Assert.Equal("Failed", (string)missing["status"]!);
        Assert.Contains("not configured", (string)missing["error"]!);
    }
}
