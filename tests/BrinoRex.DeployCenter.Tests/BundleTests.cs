/*
 * Exports a project's configuration bundle from the shared app and imports it into a fresh
 * DeployCenterApp through the real HTTP endpoints. The tests check that secret values never appear
 * in the bundle and that the bundle names the secrets it needs, which are supplied at import. They
 * also check that re-importing updates by key rather than duplicating, that literal secrets are
 * refused on both export and import, and that a bad runner-provisioning section rolls back the
 * whole import. SourceProject builds one project touching every exported area, and Comparable
 * trims exports so that two servers' bundles can be compared as JSON text.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.DeployCenter.Application;
using Microsoft.Extensions.DependencyInjection;

using static BrinoRex.DeployCenter.Tests.TestApi;

namespace BrinoRex.DeployCenter.Tests;

/// <summary>Configuration bundle export and import through the real program, then its rules.</summary>
public class BundleTests(DeployCenterApp app) : IClassFixture<DeployCenterApp>
{
    /// <summary>
    /// xUnit makes a new class instance per test, so each test gets its own client (and cookie
    /// container) against the one shared app.
    /// </summary>
    private readonly HttpClient client = app.CreateClient();


    /// <summary>
    /// Posts the bundle together with the optional secret maps; a map left out is sent as JSON
    /// null.
    /// </summary>
    private static Task<JsonNode> Import(HttpClient http, JsonNode bundle, object? environmentSecrets = null, object? integrationSecrets = null, HttpStatusCode expect = HttpStatusCode.OK) =>
        http.Post("/api/manage/bundles/import", new { bundle, environmentSecrets, integrationSecrets }, expect);

    /// <summary>A project with an environment (settings, a secret), a two-job pipeline with a signed webhook trigger, a store
    /// account with an app, a monitor, a notification channel, a runner bound to the pipeline and a step template.</summary>
    private async Task<(string ProjectId, string PipelineKey, string AccountName, string ChannelName, string Template)> SourceProject()
    {
        // Keys and names come from Unique, so repeated calls against the shared app never collide.
        var project = await client.Post("/api/manage/projects", new { key = Unique("shop"), name = "Shop", projectType = "Web", description = "web shop" });
        var projectId = (string)project["id"]!;
        var env = await client.Post($"/api/manage/projects/{projectId}/environments", new
        {
            environmentName = "Production", environmentKey = "prod",
            settingsJson = """{"region":"eu","db":"Server=db;Password={{ secret:DB_PASSWORD }}"}""",
        });
        // The settings refer to DB_PASSWORD through a secret placeholder, so export accepts them;
        // the value set here must not show up in the bundle.
        await client.Put($"/api/manage/environments/{env["id"]}/secrets/DB_PASSWORD", new { value = "s3cr3t-db" }, HttpStatusCode.NoContent);
        var pipelineKey = Unique("web");
        var pipeline = await client.Post($"/api/manage/projects/{projectId}/pipelines", new { key = pipelineKey, name = "Web", targetEnvironmentId = (string)env["id"]!, isEnabled = true });
        var pipelineId = (string)pipeline["id"]!;
        // Steps get their job through stepAssignments, keyed by the ids these calls return.
        var build = await client.Post($"/api/manage/pipelines/{pipelineId}/steps", new { order = 1, name = "build", handlerType = "mock", handlerConfigJson = """{"message":"{{ setting:region }}"}""" });
        var ship = await client.Post($"/api/manage/pipelines/{pipelineId}/steps", new { order = 2, name = "ship", handlerType = "manual.approval", handlerConfigJson = "{}" });
        object Job(string key, int order, string[] dependsOn) => new { key, name = key, order, dependsOn, requirements = Array.Empty<object>(), artifactInputs = Array.Empty<object>(), timeoutMinutes = 10, retryOnRunnerLoss = false };
        await client.Put($"/api/manage/pipelines/{pipelineId}/graph", new
        {
            jobs = new[] { Job("build", 1, []), Job("ship", 2, ["build"]) },
            stepAssignments = new Dictionary<string, string> { [(string)build["id"]!] = "build", [(string)ship["id"]!] = "ship" },
        });
        // This is the pipeline's first trigger, which matches the integration key
        // trigger.<pipelineKey>.1.hmac expected in the export.
        await client.Post($"/api/manage/pipelines/{pipelineId}/triggers", new { kind = "webhook", secret = "hook-secret", description = "push" });

        var accountName = Unique("Play Account");
        // The account is limited to this project; the credentials JSON contains private_key, which
        // the export must leave out.
        var account = await client.Post("/api/admin/stores/accounts", new { platform = "GooglePlay", name = accountName, allowedProjectIds = new[] { projectId } });
        await client.Put($"/api/admin/stores/accounts/{account["id"]}/credentials", new { googleServiceAccountJson = """{"client_email":"a@b","private_key":"x"}""" });
        await client.Post($"/api/admin/stores/accounts/{account["id"]}/apps", new { externalAppId = Unique("com.example"), displayName = "Shop app", projectId, testChannel = "beta" });
        await client.Post("/api/manage/monitors", new { name = Unique("health"), probesJson = $$"""{"probes":[{"name":"web","url":"http://127.0.0.1:9/health","pipelineId":"{{pipelineId}}"}]}""" });
        var channelName = Unique("ops");
        await client.Post("/api/manage/notification-channels", new { name = channelName, kind = "Webhook", configJson = """{"url":"http://127.0.0.1:9/notify"}""", secret = "sign-me", events = new[] { "Failed" }, projectId });
        // The token is limited to this pipeline, and its plain value is used at once to register a
        // runner, which answers 201.
        var token = await client.Post("/api/manage/runner-tokens", new { name = Unique("tok"), allowedPipelineIds = new[] { pipelineId } });
        await client.Post("/api/runner/register", new { registrationToken = (string)token["plainToken"]!, name = Unique("runner"), capabilities = new Dictionary<string, string> { ["label:linux"] = "yes" }, slots = 2, version = "1.0" }, HttpStatusCode.Created);
        var template = Unique("approve");
        await client.Post("/api/manage/step-templates/", new { key = template, name = "Approve", handlerType = "manual.approval", defaultStepName = "approve", handlerConfigJson = "{}" });
        return (projectId, pipelineKey, accountName, channelName, template);
    }

    /// <summary>
    /// Clones before editing: a System.Text.Json node that already has a parent cannot be added to
    /// another array, and the caller's bundle must stay unchanged.
    /// </summary>
    private static JsonObject Comparable(JsonNode bundle)
    {
        var copy = bundle.DeepClone().AsObject();
        // exportedAt and runnerProvisioning are dropped; provisioner-role runner profiles and
        // builtin.* step templates are filtered out, so only the remaining sections are compared.
        foreach (var volatileField in new[] { "exportedAt", "runnerProvisioning" }) copy.Remove(volatileField);
        copy["runnerProfiles"] = new JsonArray(copy["runnerProfiles"]!.AsArray().Select(p => p!.DeepClone()).Where(p => (string?)p!["role"] != "provisioner").ToArray());
        copy["stepTemplates"] = new JsonArray(copy["stepTemplates"]!.AsArray().Where(t => !((string)t!["key"]!).StartsWith("builtin.")).Select(t => t!.DeepClone()).ToArray());
        return copy;
    }

    [Fact]
    public async Task ExportImportIntoFreshServer_SameConfigurationBack()
    {
        var source = await SourceProject();
        var bundle = await client.Get($"/api/manage/projects/{source.ProjectId}/bundle");
        var text = bundle.ToJsonString();
        Assert.Equal("brinorex.deploycenter/bundle/v1", (string)bundle["schema"]!);
        // Neither any secret value nor the private_key field of the store credentials may appear
        // anywhere in the exported text.
        Assert.DoesNotContain("s3cr3t-db", text);
        Assert.DoesNotContain("hook-secret", text);
        Assert.DoesNotContain("sign-me", text);
        Assert.DoesNotContain("private_key", text);
        Assert.Contains("DB_PASSWORD", (string)bundle["environments"]![0]!["secretNames"]![0]!);
        // The store credentials key uses the account name lowercased with spaces turned into
        // dashes, e.g. "Play Account-1a2b3c4d" becomes "play-account-1a2b3c4d".
        var slug = source.AccountName.ToLowerInvariant().Replace(' ', '-');
        var integration = new Dictionary<string, string>
        {
            [$"trigger.{source.PipelineKey}.1.hmac"] = "hook-secret",
            [$"store.{slug}.credentials"] = """{"client_email":"a@b","private_key":"y"}""",
            [$"notification.{source.ChannelName}.secret"] = "sign-me",
        };
        // Every integration key must be named in the export, so the importer can tell which
        // secrets to supply.
        Assert.All(integration.Keys, key => Assert.Contains(key, text));

        using var fresh = new DeployCenterApp();
        var target = fresh.CreateClient();
        // Environment secrets are keyed by environment key and then secret name; the store
        // credentials supplied need not match the exported ones.
        var result = await Import(target, bundle, new Dictionary<string, Dictionary<string, string>> { ["prod"] = new() { ["DB_PASSWORD"] = "s3cr3t-db" } }, integration);
        Assert.Equal("[]", result["missingSecrets"]!.ToJsonString());
        var projectId = (string)result["projectId"]!;
        var again = await target.Get($"/api/manage/projects/{projectId}/bundle");
        // Exporting again from the fresh server must give the same JSON once Comparable has
        // removed the fields that are not compared.
        Assert.Equal(Comparable(bundle).ToJsonString(), Comparable(again).ToJsonString());

        // The webhook trigger came back with a working token and its secret.
        var pipeline = (await fresh.Services.GetRequiredService<IPipelineRepository>().GetByKeyAsync(source.PipelineKey))!;
        // The trigger is read through the repository because its token is needed to build the hook
        // URL.
        var trigger = Assert.Single(await fresh.Services.GetRequiredService<IPipelineTriggerRepository>().GetByPipelineAsync(pipeline.Id));
        Assert.True(trigger.IsEnabled);
        using var hook = new HttpRequestMessage(HttpMethod.Post, "/api/hooks/" + trigger.Token) { Content = new StringContent("{}", Encoding.UTF8, "application/json") };
        // The signature is the lowercase hex HMAC-SHA256 of the body, made with the imported
        // trigger secret, so 202 shows that secret was stored.
        hook.Headers.Add("X-DeployCenter-Signature", Hmac("hook-secret", "{}"));
        Assert.Equal(HttpStatusCode.Accepted, (await target.SendAsync(hook)).StatusCode);
        var account = (await target.Get("/api/admin/stores/accounts")).AsArray().Single()!;
        Assert.True((bool)(await target.Get($"/api/admin/stores/accounts/{account["id"]}"))["credentials"]!["hasGoogleServiceAccount"]!);
    }

    [Fact]
    public async Task Rules_MissingSecretsListed_ReimportUpdatesInsteadOfDuplicating()
    {
        var source = await SourceProject();
        var bundle = await client.Get($"/api/manage/projects/{source.ProjectId}/bundle");
        using var fresh = new DeployCenterApp();
        var target = fresh.CreateClient();

        // Importing with no secrets still succeeds but reports each gap, as "<environment
        // key>:<name>" or "project:<integration key>".
        var first = await Import(target, bundle);
        var missing = first["missingSecrets"]!.AsArray().Select(n => (string)n!).ToList();
        Assert.Contains("prod:DB_PASSWORD", missing);
        Assert.Contains($"project:trigger.{source.PipelineKey}.1.hmac", missing);
        var trigger = Assert.Single((await target.Get("/api/manage/triggers")).AsArray())!;
        // The webhook trigger is imported disabled while its secret is missing.
        Assert.False((bool)trigger["isEnabled"]!);

        // Only the name changes, so a second import must find the project by key, keep its id and
        // update it.
        bundle["project"]!["name"] = "Shop renamed";
        var second = await Import(target, bundle);
        Assert.Equal((string)first["projectId"]!, (string)second["projectId"]!);
        var projects = (await target.Get("/api/manage/projects")).AsArray();
        Assert.Equal("Shop renamed", (string)Assert.Single(projects)!["name"]!);
        // Triggers, store accounts, pipelines, environments and apps each stay single after the
        // second import, so nothing was duplicated.
        Assert.Single((await target.Get("/api/manage/triggers")).AsArray());
        Assert.Single((await target.Get("/api/admin/stores/accounts")).AsArray());
        var again = await target.Get($"/api/manage/projects/{first["projectId"]}/bundle");
        Assert.Single(again["pipelines"]!.AsArray());
        Assert.Single(again["environments"]!.AsArray());
        Assert.Single(again["stores"]![0]!["apps"]!.AsArray());
    }

    [Fact]
    public async Task Rules_LiteralSecretsRefused()
    {
        var project = await client.Post("/api/manage/projects", new { key = Unique("leaky"), name = "Leaky" });
        var env = await client.Post($"/api/manage/projects/{project["id"]}/environments", new { environmentName = "Prod", environmentKey = "prod", settingsJson = """{"apiToken":"plain-value"}""" });
        // A setting whose value is plain text under a secret-like key blocks export with 400, and
        // errors.secrets names the key.
        var refused = await client.Get($"/api/manage/projects/{project["id"]}/bundle", expect: HttpStatusCode.BadRequest);
        Assert.Contains("apiToken", refused["errors"]!["secrets"]!.ToJsonString());

        // Replacing the value with a secret placeholder makes the same project exportable.
        await client.Put($"/api/manage/projects/{project["id"]}/environments/{env["id"]}", new { environmentName = "Prod", environmentKey = "prod", settingsJson = """{"apiToken":"{{ secret:API_TOKEN }}"}""" });
        var bundle = await client.Get($"/api/manage/projects/{project["id"]}/bundle");
        // A new project key makes this import a new project, and the plain-text password setting
        // must make it fail with 400.
        bundle["project"]!["key"] = Unique("leaky-copy");
        bundle["environments"]![0]!["settings"]!["password"] = "hunter2";
        var problem = await Import(client, bundle, expect: HttpStatusCode.BadRequest);
        Assert.Contains("password", problem["errors"]!["secrets"]!.ToJsonString());
        // No project with the new key exists, so the refused import stored nothing.
        Assert.DoesNotContain((await client.Get("/api/manage/projects")).AsArray(), p => (string)p!["key"]! == (string)bundle["project"]!["key"]!);
    }

    [Fact]
    public async Task Rules_RunnerProvisioningStagedAndCommittedWithTheDatabase()
    {
        var source = await SourceProject();
        var bundle = await client.Get($"/api/manage/projects/{source.ProjectId}/bundle");
        using var fresh = new DeployCenterApp();
        var target = fresh.CreateClient();
        object Target(string pipelineKey) => new
        {
            vmName = "mac-builder", runnerName = "mac-runner", operatingSystem = "macos", slots = 1, description = "mac", labels = new Dictionary<string, string>(),
            workRoot = "/Users/ci/work", allowedPipelineKeys = new[] { pipelineKey },
        };
        // The target allows an unknown pipeline key; the 400 with neither a project nor a target
        // stored shows validation and commit happen together.
        bundle["runnerProvisioning"] = JsonSerializer.SerializeToNode(new { remoteProvisionerName = "mac-provisioner", allowedRemoteVmNames = Array.Empty<string>(), targets = new[] { Target("no-such-pipeline") } });
        await Import(target, bundle, expect: HttpStatusCode.BadRequest);
        Assert.Empty((await target.Get("/api/manage/projects")).AsArray());
        Assert.Empty((await target.Get("/api/manage/runner-provisioning/configuration"))["targets"]!.AsArray());

        // With the real pipeline key the import succeeds and the staged target holds the imported
        // pipeline's id in place of the key.
        bundle["runnerProvisioning"] = JsonSerializer.SerializeToNode(new { remoteProvisionerName = "mac-provisioner", allowedRemoteVmNames = Array.Empty<string>(), targets = new[] { Target(source.PipelineKey) } });
        var result = await Import(target, bundle);
        var pipeline = (await fresh.Services.GetRequiredService<IPipelineRepository>().GetByKeyAsync(source.PipelineKey))!;
        var staged = Assert.Single((await target.Get("/api/manage/runner-provisioning/configuration"))["targets"]!.AsArray())!;
        Assert.Equal("mac-runner", (string)staged["runnerName"]!);
        Assert.Equal(pipeline.Id.ToString(), (string)staged["allowedPipelineIds"]![0]!);
        Assert.Equal(pipeline.ProjectId.ToString(), (string)result["projectId"]!);
        var exported = await target.Get($"/api/manage/projects/{result["projectId"]}/bundle");
        // Export turns the stored pipeline id back into its key.
        Assert.Equal(source.PipelineKey, (string)exported["runnerProvisioning"]!["targets"]![0]!["allowedPipelineKeys"]![0]!);
    }
}
