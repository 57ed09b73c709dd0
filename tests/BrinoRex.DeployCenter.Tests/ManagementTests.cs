/*
 * Drives the deploy center's management API end to end through one shared test host, then calls
 * the graph validator and YAML serializer directly. The HTTP tests create their own projects,
 * pipelines, publishers and templates, and read them back to check the stored state. Each test
 * calls the endpoints in a fixed order, because later asserts depend on earlier writes. All tests
 * in the class share one app instance and its data. So lists are checked with Contains and counts
 * with before/after deltas, never exact totals. The last two tests check the rules behind the HTTP
 * errors without going through HTTP.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine.Scheduling;
using BrinoRex.DeployCenter.Web;

using static BrinoRex.DeployCenter.Tests.TestApi;

namespace BrinoRex.DeployCenter.Tests;

/// <summary>Projects, environments, secrets, pipelines and steps, the job graph, YAML, step templates, the dashboard, publishers, export blacklists and the file browser through the real program, then the rules they rest on.</summary>
public class ManagementTests(DeployCenterApp app) : IClassFixture<DeployCenterApp>
{
    /// <summary>
    /// IClassFixture gives every test in this class the same DeployCenterApp, so this client sees
    /// rows written by other tests.
    /// </summary>
    private readonly HttpClient client = app.CreateClient();



    /// <summary>
    /// Builds the shared setup that the secrets, pipeline, graph and YAML tests start from: a
    /// project, a "prod" environment, and an enabled pipeline targeting it. It adds three
    /// manual.approval steps ordered 1, 2, 3. The step ids come back in that order, so StepIds[0]
    /// is "build" and StepIds[2] is "ship".
    /// </summary>
    private async Task<(string ProjectId, string EnvId, string PipelineId, string[] StepIds)> PipelineWithThreeSteps()
    {
        // Keys go through Unique because the app is shared and a reused project key is refused, as
        // ProjectsAndEnvironments asserts.
        var project = await client.Post("/api/manage/projects", new { key = Unique("p"), name = "Pipeline project" });
        var projectId = (string)project["id"]!;
        var env = await client.Post($"/api/manage/projects/{projectId}/environments", new { environmentName = "Prod", environmentKey = "prod", settingsJson = "{\"region\":\"eu\"}" });
        // The environment must exist first, since the pipeline stores its id as
        // targetEnvironmentId.
        var pipeline = await client.Post($"/api/manage/projects/{projectId}/pipelines", new { key = Unique("pl"), name = "Web", targetEnvironmentId = (string)env["id"]!, isEnabled = true });
        var pipelineId = (string)pipeline["id"]!;
        var steps = new List<string>();
        foreach (var (order, name) in new[] { (1, "build"), (2, "approve"), (3, "ship") })
        {
            // Each step's config embeds its order, e.g. {"n":2} for "approve", so the three
            // configs differ.
            var step = await client.Post($"/api/manage/pipelines/{pipelineId}/steps", new { order, name, handlerType = "manual.approval", handlerConfigJson = "{\"n\":" + order + "}" });
            steps.Add((string)step["id"]!);
        }
        return (projectId, (string)env["id"]!, pipelineId, steps.ToArray());
    }

    [Fact]
    public async Task ProjectsAndEnvironments()
    {
        var key = Unique("shop");
        // Only this project sets projectType; the update below relies on it being "Web".
        var a = await client.Post("/api/manage/projects", new { key, name = "Shop", projectType = "Web" });
        var b = await client.Post("/api/manage/projects", new { key = Unique("blog"), name = "Blog" });
        var id = (string)a["id"]!;
        // Other tests' projects are also in this list, so only membership is checked.
        var list = (await client.Get("/api/manage/projects")).AsArray().Select(p => (string)p!["id"]!).ToList();
        Assert.Contains(id, list);
        Assert.Contains((string)b["id"]!, list);
        Assert.Equal("Shop", (string)(await client.Get($"/api/manage/projects/{id}"))["name"]!);
        // The update sends an empty projectType, yet the response still reports "Web". An empty
        // value leaves the stored type unchanged.
        var updated = await client.Put($"/api/manage/projects/{id}", new { name = "Shop 2", key, projectType = "", description = "d" });
        Assert.Equal("Web", (string)updated["projectType"]!);
        // An empty name and a key already used by "Shop" are both rejected with BadRequest.
        await client.Post("/api/manage/projects", new { key = Unique("x"), name = "" }, HttpStatusCode.BadRequest);
        await client.Post("/api/manage/projects", new { key, name = "dup" }, HttpStatusCode.BadRequest);

        var env = await client.Post($"/api/manage/projects/{id}/environments", new { environmentName = "Staging", environmentKey = "stg", settingsJson = "{\"url\":\"http://x\"}" });
        var envId = (string)env["id"]!;
        // settingsJson must parse as JSON; "{not json" is refused.
        await client.Post($"/api/manage/projects/{id}/environments", new { environmentName = "Bad", environmentKey = "bad", settingsJson = "{not json" }, HttpStatusCode.BadRequest);
        await client.Put($"/api/manage/projects/{id}/environments/{envId}", new { environmentName = "Staging", environmentKey = "stg", settingsJson = "{\"url\":\"http://y\"}" });
        var envs = (await client.Get($"/api/manage/projects/{id}/environments")).AsArray();
        // After the PUT, the single environment carries the new settings text exactly as sent.
        Assert.Equal("{\"url\":\"http://y\"}", (string)envs.Single()!["settingsJson"]!);
        await client.Delete($"/api/manage/projects/{id}/environments/{envId}");
        Assert.Empty((await client.Get($"/api/manage/projects/{id}/environments")).AsArray());

        // Archiving hides the project from the default list; includeArchived=true brings it back.
        await client.Post($"/api/manage/projects/{id}/archive", null);
        Assert.DoesNotContain(id, (await client.Get("/api/manage/projects")).AsArray().Select(p => (string)p!["id"]!));
        Assert.Contains(id, (await client.Get("/api/manage/projects?includeArchived=true")).AsArray().Select(p => (string)p!["id"]!));
    }

    [Fact]
    public async Task EnvironmentSecrets_ValueNeverReturned()
    {
        var (_, envId, _, _) = await PipelineWithThreeSteps();
        var url = $"/api/manage/environments/{envId}/secrets";
        // Writing DB_PASSWORD twice must still leave one entry, which the name list below
        // confirms.
        await client.Put($"{url}/DB_PASSWORD", new { value = "s3cr3t-value-1" }, HttpStatusCode.NoContent);
        await client.Put($"{url}/api.key", new { value = "s3cr3t-value-2" }, HttpStatusCode.NoContent);
        await client.Put($"{url}/DB_PASSWORD", new { value = "s3cr3t-value-3" }, HttpStatusCode.NoContent);
        // A name containing a space is refused, and so is an empty value. Dots are allowed, as
        // "api.key" shows.
        await client.Put($"{url}/bad name", new { value = "x" }, HttpStatusCode.BadRequest);
        await client.Put($"{url}/EMPTY", new { value = "" }, HttpStatusCode.BadRequest);

        // The raw response text is checked rather than parsed nodes, so no value fragment or
        // cipher field appears anywhere in the payload.
        var listed = await client.GetStringAsync(url);
        Assert.DoesNotContain("s3cr3t", listed);
        Assert.DoesNotContain("cipher", listed, StringComparison.OrdinalIgnoreCase);
        var names = JsonNode.Parse(listed)!.AsArray().Select(s => (string)s!["name"]!).ToList();
        // Two names remain from three successful writes, in this order.
        Assert.Equal(["DB_PASSWORD", "api.key"], names);

        // Deleting one secret leaves exactly the DB_PASSWORD entry.
        await client.Delete($"{url}/api.key", expect: HttpStatusCode.NoContent);
        Assert.Single((await client.Get(url)).AsArray());
    }

    [Fact]
    public async Task PipelinesAndSteps()
    {
        var (projectId, envId, pipelineId, stepIds) = await PipelineWithThreeSteps();
        // A full update both renames and disables the pipeline; the GET that follows reads both
        // changes back.
        await client.Put($"/api/manage/pipelines/{pipelineId}", new { name = "Web renamed", key = Unique("pl"), targetEnvironmentId = envId, isEnabled = false });
        var pipeline = await client.Get($"/api/manage/pipelines/{pipelineId}");
        Assert.Equal("Web renamed", (string)pipeline["name"]!);
        Assert.False((bool)pipeline["isEnabled"]!);
        Assert.Single((await client.Get($"/api/manage/projects/{projectId}/pipelines")).AsArray());

        // Moving "build" to order 9 puts it after the others. The list below is sorted by order,
        // not by creation.
        await client.Put($"/api/manage/pipelines/{pipelineId}/steps/{stepIds[0]}", new { order = 9, name = "build-last", handlerType = "manual.approval" });
        var names = (await client.Get($"/api/manage/pipelines/{pipelineId}/steps")).AsArray().Select(s => (string)s!["name"]!).ToList();
        Assert.Equal(["approve", "ship", "build-last"], names);
        await client.Delete($"/api/manage/pipelines/{pipelineId}/steps/{stepIds[1]}");
        // After deleting "approve", two steps remain.
        Assert.Equal(2, (await client.Get($"/api/manage/pipelines/{pipelineId}/steps")).AsArray().Count);

        // The environment is still the pipeline's target, so deleting it is refused. It succeeds
        // in ProjectsAndEnvironments, where nothing targets it.
        await client.Delete($"/api/manage/projects/{projectId}/environments/{envId}", expect: HttpStatusCode.BadRequest);
        await client.Delete($"/api/manage/projects/{projectId}/pipelines/{pipelineId}");
        await client.Get($"/api/manage/pipelines/{pipelineId}", HttpStatusCode.NotFound);
        // Once the pipeline is deleted, its steps list comes back empty instead of failing.
        Assert.Empty((await client.Get($"/api/manage/pipelines/{pipelineId}/steps")).AsArray());
    }

    [Fact]
    public async Task JobGraph()
    {
        var (_, _, pipelineId, s) = await PipelineWithThreeSteps();
        var url = $"/api/manage/pipelines/{pipelineId}/graph";
        // Before any graph is saved, the endpoint reports a legacy default graph with a single job
        // keyed "default".
        var legacy = await client.Get(url);
        Assert.True((bool)legacy["isLegacyDefault"]!);
        Assert.Equal("default", (string)legacy["jobs"]![0]!["key"]!);

        // Builds one job body: "build" gets order 1 and any other key gets 2. Every job requires
        // os eq linux, a 15 minute timeout and retry on runner loss.
        object Node(string key, string[] dependsOn, object[]? inputs = null) => new
        {
            key, name = key, order = key == "build" ? 1 : 2, dependsOn, requirements = new[] { new { key = "os", op = "eq", value = "linux" } },
            artifactInputs = inputs ?? [], timeoutMinutes = 15, retryOnRunnerLoss = true,
        };
        // "deploy" depends on "build" and takes app.zip from it. Step 1 is assigned to build and
        // steps 2 and 3 to deploy.
        var body = new
        {
            jobs = new[] { Node("build", []), Node("deploy", ["build"], [new { fromJob = "build", name = "app.zip" }]) },
            stepAssignments = new Dictionary<string, string> { [s[0]] = "build", [s[1]] = "deploy", [s[2]] = "deploy" },
        };
        // Saving a graph switches isLegacyDefault off.
        var saved = await client.Put(url, body);
        Assert.False((bool)saved["isLegacyDefault"]!);
        var read = await client.Get(url);
        var deploy = read["jobs"]!.AsArray().Single(j => (string)j!["key"]! == "deploy")!;
        Assert.Equal("build", (string)deploy["dependsOn"]![0]!);
        Assert.Equal("app.zip", (string)deploy["artifactInputs"]![0]!["name"]!);
        Assert.Equal("deploy", (string)read["stepAssignments"]![s[2]]!);

        // Each job depends on the other, and the step assignments are reused, so the cycle is the
        // only fault in the body.
        var cyclic = new { jobs = new[] { Node("build", ["deploy"]), Node("deploy", ["build"]) }, body.stepAssignments };
        var problem = await client.Put(url, cyclic, HttpStatusCode.BadRequest);
        Assert.Contains("cycle", problem["errors"]!.ToJsonString());
        // The refused PUT must leave the saved graph byte-for-byte as it was read back.
        Assert.Equal(read.ToJsonString(), (await client.Get(url)).ToJsonString());
    }

    [Fact]
    public async Task YamlExportImport()
    {
        var (_, _, pipelineId, _) = await PipelineWithThreeSteps();
        var url = $"/api/manage/pipelines/{pipelineId}/yaml";
        // The export lists steps by name, so the middle step appears as "name: approve".
        var yaml = await client.GetStringAsync(url);
        Assert.Contains("name: approve", yaml);

        // Importing the exported text unchanged must return that same text.
        var unchanged = await client.PutAsync(url, new StringContent(yaml, Encoding.UTF8, "text/yaml"));
        Assert.Equal(yaml, await unchanged.Content.ReadAsStringAsync());

        // Renaming one step through YAML must change both the stored steps and the next export.
        // The GET must return exactly the edited text.
        var changed = yaml.Replace("name: approve", "name: approve-prod");
        var put = await client.PutAsync(url, new StringContent(changed, Encoding.UTF8, "text/yaml"));
        Assert.Equal(HttpStatusCode.OK, put.StatusCode);
        Assert.Equal(changed, await client.GetStringAsync(url));
        Assert.Contains("approve-prod", (await client.Get($"/api/manage/pipelines/{pipelineId}/steps")).ToJsonString());

        // An unknown handler type makes the import fail with BadRequest.
        var bad = await client.PutAsync(url, new StringContent(changed.Replace("handler: manual.approval", "handler: no.such.handler"), Encoding.UTF8, "text/yaml"));
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
    }

    [Fact]
    public async Task StepTemplates()
    {
        var key = Unique("tpl");
        // Creating a template also creates version 1, returned alongside it as firstVersion.
        var created = await client.Post("/api/manage/step-templates/", new { key, name = "Approve", handlerType = "manual.approval", defaultStepName = "approve", handlerConfigJson = "{}", timeoutMinutes = 5 });
        var templateId = (string)created["template"]!["id"]!;
        Assert.Equal(1, (int)created["firstVersion"]!["version"]!);
        // Each added version gets the next number; a config that is not JSON is refused and
        // creates no version.
        var v2 = await client.Post($"/api/manage/step-templates/{templateId}/versions", new { defaultStepName = "approve-2", handlerConfigJson = "{\"a\":1}" });
        Assert.Equal(2, (int)v2["version"]!);
        await client.Post($"/api/manage/step-templates/{templateId}/versions", new { defaultStepName = "x", handlerConfigJson = "{bad" }, HttpStatusCode.BadRequest);
        // Template keys are unique; reusing the key is refused even with a different name.
        await client.Post("/api/manage/step-templates/", new { key, name = "Dup", handlerType = "manual.approval", defaultStepName = "d", handlerConfigJson = "{}" }, HttpStatusCode.BadRequest);

        Assert.Equal(templateId, (string)(await client.Get($"/api/manage/step-templates/by-key/{key}"))["id"]!);
        var latest = await client.Get($"/api/manage/step-templates/by-key/{key}/latest");
        // "latest" resolves to version 2, whose defaultStepName is "approve-2".
        Assert.Equal("approve-2", (string)latest["version"]!["defaultStepName"]!);
        Assert.Equal(2, (int)(await client.Get($"/api/manage/step-templates/{templateId}/versions/latest"))["version"]!);
        // Versions are listed newest first: [2, 1].
        Assert.Equal([2, 1], (await client.Get($"/api/manage/step-templates/{templateId}/versions")).AsArray().Select(v => (int)v!["version"]!));
        Assert.Contains(key, (await client.Get("/api/manage/step-templates")).ToJsonString());
    }

    [Fact]
    public async Task DashboardSummaryCounts()
    {
        // Other tests may add projects too, so the check is a delta of one across this single
        // create.
        var before = await client.Get("/api/dashboard/summary");
        await client.Post("/api/manage/projects", new { key = Unique("dash"), name = "Dash" });
        var after = await client.Get("/api/dashboard/summary");
        Assert.Equal("ready", (string)after["status"]!);
        Assert.Equal((int)before["projects"]! + 1, (int)after["projects"]!);
    }

    [Fact]
    public async Task Publishers()
    {
        var shortName = Unique("pub");
        // Builds a publisher body. pass goes in miFtpPass and may be null, and isActive is left
        // null unless given.
        object Body(string s, string? pass, bool? isActive = null) => new { fullName = "Publisher " + s, shortName = s, miFtpHost = "127.0.0.1", miFtpUser = "ftp", miFtpPass = pass, groupId = 1, groupLevel = 2, isActive };
        var created = await client.Post("/api/manage/publishers/", Body(shortName, "pw-1"));
        var id = (string)created["id"]!;
        // The response only says whether a password is stored; the password itself must not appear
        // in it.
        Assert.True((bool)created["hasMiFtpPass"]!);
        Assert.DoesNotContain("pw-1", created.ToJsonString());
        // A publisher without a password is accepted; a second publisher with the same shortName
        // is refused.
        await client.Post("/api/manage/publishers/", Body(Unique("pub2"), null));
        await client.Post("/api/manage/publishers/", Body(shortName, "x"), HttpStatusCode.BadRequest);

        // An empty password on update keeps the stored one, so hasMiFtpPass stays true. A new
        // value replaces it.
        await client.Put($"/api/manage/publishers/{id}", Body(shortName, ""));
        Assert.True((bool)(await client.Get($"/api/manage/publishers/{id}"))["hasMiFtpPass"]!);
        await client.Put($"/api/manage/publishers/{id}", Body(shortName, "pw-2"));
        Assert.True((bool)(await client.Get($"/api/manage/publishers/{id}"))["hasMiFtpPass"]!);

        // Archiving works as it does for projects: the publisher is hidden by default and listed
        // with includeArchived=true.
        await client.Post($"/api/manage/publishers/{id}/archive", null);
        Assert.DoesNotContain(id, (await client.Get("/api/manage/publishers/")).ToJsonString());
        Assert.Contains(id, (await client.Get("/api/manage/publishers/?includeArchived=true")).ToJsonString());
    }

    [Fact]
    public async Task ExportBlacklists()
    {
        // Creates a minimal publisher with no password and returns only its id. It is called
        // twice, once for the owner and once for an unrelated publisher.
        async Task<string> NewPublisher() => (string)(await client.Post("/api/manage/publishers/", new { fullName = "F", shortName = Unique("bl"), miFtpHost = "h", miFtpUser = "u" }))["id"]!;
        var pub = await NewPublisher();
        var other = await NewPublisher();
        var url = $"/api/manage/publishers/{pub}/blacklists";
        var entry = await client.Post(url + "/", new { pathPattern = "  logs\\*.log ", description = "logs" });
        Assert.Equal("logs/*.log", (string)entry["pathPattern"]!);
        await client.Post(url + "/", new { pathPattern = " " }, HttpStatusCode.BadRequest);

        // Replacing the whole list normalizes each path and drops blanks and repeats. Here four
        // inputs give "a/b" and "c/d" in input order.
        var replaced = (await client.Put(url + "/", new { paths = new[] { "a/b", "c\\d", " ", "a/b" } })).AsArray();
        Assert.Equal(["a/b", "c/d"], replaced.Select(e => (string)e!["pathPattern"]!));
        var id = (string)replaced[0]!["id"]!;
        // New entries start active, so the first toggle returns isActive false.
        Assert.False((bool)(await client.Post($"{url}/{id}/toggle", null))["isActive"]!);
        var updated = await client.Put($"{url}/{id}", new { pathPattern = "x/y", description = "why", isActive = true });
        Assert.True((bool)updated["isActive"]!);
        // An entry id under the wrong publisher is refused for update, toggle and delete alike.
        await client.Put($"/api/manage/publishers/{other}/blacklists/{id}", new { pathPattern = "z" }, HttpStatusCode.BadRequest);
        await client.Post($"/api/manage/publishers/{other}/blacklists/{id}/toggle", null, HttpStatusCode.BadRequest);
        await client.Delete($"/api/manage/publishers/{other}/blacklists/{id}", expect: HttpStatusCode.BadRequest);
        await client.Delete($"{url}/{id}");
        // One of the two replaced entries remains after the delete.
        Assert.Single((await client.Get(url + "/")).AsArray());
        // Replacing with an empty list clears all entries.
        Assert.Empty((await client.Put(url + "/", new { paths = Array.Empty<string>() })).AsArray());
    }

    [Fact]
    public async Task FileBrowser_ConfiguredRootsOnly()
    {
        // The temp folder holds one subdirectory and one file, so the listing has exactly two
        // items.
        var root = Directory.CreateTempSubdirectory("fb-root").FullName;
        Directory.CreateDirectory(Path.Combine(root, "specs"));
        File.WriteAllText(Path.Combine(root, "pipeline.yaml"), "key: demo\n");
        try
        {
            // A separate app is configured with this folder as its only allowed root, so the
            // shared fixture's settings are untouched. The using scope disposes it before finally
            // deletes the folder.
            using var browserApp = new DeployCenterApp(new() { ["FileBrowser:AllowedRoots:0"] = root });
            var browser = browserApp.CreateClient();
            // With no path given, the listing starts at the configured root.
            var listing = JsonNode.Parse(await browser.GetStringAsync("/api/filebrowser/list"))!;
            Assert.Equal(root, (string)listing["currentPath"]!);
            // The directory "specs" is listed ahead of the file, even though it sorts after it by
            // name.
            Assert.Equal(["specs", "pipeline.yaml"], listing["items"]!.AsArray().Select(i => (string)i!["name"]!));
            var content = JsonNode.Parse(await browser.GetStringAsync("/api/filebrowser/content?path=" + Uri.EscapeDataString(Path.Combine(root, "pipeline.yaml"))))!;
            Assert.Equal("key: demo\n", (string)content["content"]!);

            // Rejected: a path outside the root, and ".." climbing out of the root after escaping.
            // Reading a file outside the root is rejected too.
            Assert.Equal(HttpStatusCode.BadRequest, (await browser.GetAsync("/api/filebrowser/list?path=/etc")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await browser.GetAsync("/api/filebrowser/list?path=" + Uri.EscapeDataString(root + "/.."))).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await browser.GetAsync("/api/filebrowser/content?path=/etc/hostname")).StatusCode);
        }
        finally { Directory.Delete(root, true); }
    }

    // ---- rules ----

    private static GraphJobDefinition Job(string key, string[]? dependsOn = null, string[]? inputs = null, RequirementDefinition[]? requirements = null) =>
        new(key, dependsOn ?? [], inputs ?? [], ["manual.approval"], [null], requirements);

    /// <summary>
    /// These checks call PipelineGraphValidator directly with graphs that never reach the database.
    /// </summary>
    [Fact]
    public void GraphValidator_RejectsBadGraphs()
    {
        // Joins each error as "Field:Message" with "|" between them, so an empty string means the
        // graph is valid.
        string Errors(params GraphJobDefinition[] jobs) => string.Join("|", PipelineGraphValidator.Validate(jobs).Select(e => e.Field + ":" + e.Message));

        // c may take an artifact from a because it depends on b, which depends on a. Indirect
        // dependence is enough, unlike the case where b takes from a without depending on it.
        Assert.Empty(Errors(Job("a"), Job("b", ["a"]), Job("c", ["b"], ["a"])));
        // An empty job key is reported under the "jobs" field.
        Assert.Contains("jobs:", Errors(Job(""), Job("a")));
        Assert.Contains("more than once", Errors(Job("a"), Job("a")));
        Assert.Contains("unknown job 'x'", Errors(Job("a", ["x"])));
        Assert.Contains("itself", Errors(Job("a", ["a"])));
        // Listing the same dependency twice counts as a duplicate, like two jobs sharing a key.
        Assert.Contains("more than once", Errors(Job("a"), Job("b", ["a", "a"])));
        // a needs c, c needs b and b needs a, which closes a three-job cycle.
        Assert.Contains("cycle", Errors(Job("a", ["c"]), Job("b", ["a"]), Job("c", ["b"])));
        Assert.Contains("does not depend on", Errors(Job("a"), Job("b", inputs: ["a"])));
        Assert.Contains("unknown job", Errors(Job("a", inputs: ["zz"])));
        // The requirement op must be known, and "eq" needs a value. "exists" passes with a null
        // value.
        Assert.Contains("unknown op", Errors(Job("a", requirements: [new("os", "like", "x")])));
        Assert.Contains("needs a value", Errors(Job("a", requirements: [new("os", "eq", null)])));
        Assert.Empty(Errors(Job("a", requirements: [new("label:embedded", "exists", null)])));
    }

    [Fact]
    public void Yaml_RoundTripsAndReportsErrors()
    {
        // The pipeline name contains a colon followed by a space, which YAML treats as a mapping
        // separator, so the round trip must keep it intact.
        var pipeline = new Pipeline { Id = Guid.NewGuid(), Key = "web", Name = "Web: prod", TargetEnvironmentId = Guid.NewGuid(), IsEnabled = false };
        var build = new PipelineJob { Id = Guid.NewGuid(), Key = "build", Name = "Build", Order = 1, RequirementsJson = JobGraphJson.SerializeRequirements([new("os", "eq", "linux")]) };
        var deploy = new PipelineJob
        {
            Id = Guid.NewGuid(), Key = "deploy", Name = "deploy", Order = 2, Priority = 5, RetryOnRunnerLoss = true,
            DependsOnJson = JobGraphJson.SerializeDependsOn(["build"]), ArtifactInputsJson = JobGraphJson.SerializeArtifactInputs([new("build", "app.zip")]),
        };
        var steps = new List<PipelineStep>
        {
            new() { Id = Guid.NewGuid(), Order = 1, Name = "compile", HandlerType = "manual.approval", HandlerConfigJson = "{\"command\":\"./b.sh\",\"port\":8080,\"flag\":false,\"text\":\"a: b\"}" },
            new() { Id = Guid.NewGuid(), Order = 2, Name = "copy", HandlerType = "manual.approval", HandlerConfigJson = "not json", AssertionsJson = "[{\"type\":\"http\"}]", TimeoutMinutes = 3 },
        };
        // Maps each step to its job key, which is how Export groups steps under jobs.
        var assignments = new Dictionary<Guid, string> { [steps[0].Id] = "build", [steps[1].Id] = "deploy" };
        // The steps carry non-JSON config, assertions, a timeout and mixed config value types, and
        // all of them must survive the round trip.
        var yaml = PipelineYamlSerializer.Export(pipeline, [build, deploy], steps, assignments);
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "manual.approval" };

        // Only "manual.approval" is passed as a known handler, matching what both steps use.
        var (doc, errors) = PipelineYamlSerializer.Import(yaml, known);
        Assert.Empty(errors);
        // Rebuilds job rows from the imported document and fills the same defaults as the fields a
        // job omits: order 0, priority 0, no retry, empty lists.
        var jobs = doc!.Jobs.Select(j => new PipelineJob
        {
            Id = Guid.NewGuid(), Key = j.Key!, Name = j.Name ?? j.Key!, Order = j.Order ?? 0, Priority = j.Priority ?? 0, RetryOnRunnerLoss = j.RetryOnRunnerLoss ?? false,
            DependsOnJson = JobGraphJson.SerializeDependsOn(j.DependsOn ?? []), RequirementsJson = JobGraphJson.SerializeRequirements(j.Requirements ?? []),
            ArtifactInputsJson = JobGraphJson.SerializeArtifactInputs(j.ArtifactInputs ?? []),
        }).ToList();
        // Each step is paired with its job key, so the pairs can become the assignment map for the
        // second export.
        var reSteps = doc.Jobs.SelectMany(j => j.Steps.Select(s => (j.Key!, new PipelineStep
        {
            Id = Guid.NewGuid(), Order = s.Order ?? 0, Name = s.Name!, HandlerType = s.Handler!, HandlerConfigJson = s.Config?.ToJsonString(),
            AssertionsJson = s.Assertions?.ToJsonString(), TimeoutMinutes = s.TimeoutMinutes,
        }))).ToList();
        // Exporting the re-imported data must reproduce the first YAML exactly.
        var again = PipelineYamlSerializer.Export(pipeline, jobs, reSteps.Select(x => x.Item2).ToList(), reSteps.ToDictionary(x => x.Item2.Id, x => x.Item1));
        Assert.Equal(yaml, again);

        // Unparsable YAML is reported under "yaml", and a document without jobs under "jobs".
        Assert.Contains("yaml", PipelineYamlSerializer.Import("key: [unclosed", known).Errors.Keys);
        Assert.Contains("jobs", PipelineYamlSerializer.Import("key: x\n", known).Errors.Keys);
        // A dependency cycle in YAML yields a null Document plus a "cycle" message, the same rule
        // the HTTP graph endpoint enforces.
        var cyclic = PipelineYamlSerializer.Import("jobs:\n- key: a\n  dependsOn: [b]\n  steps: []\n- key: b\n  dependsOn: [a]\n  steps: []\n", known);
        Assert.Null(cyclic.Document);
        Assert.Contains("cycle", string.Join(" ", cyclic.Errors.Values.SelectMany(v => v)));
    }
}
