/*
 * Tests that play a remote runner over HTTP against one shared app with real registration and
 * runner tokens. RemotePipeline builds a project with a secret-holding environment and two jobs,
 * build and ship, that need the capability label:remote. CreateToken and Register enrol a runner,
 * and Runner returns a client carrying its bearer token. A job then goes Claim, RunStep (Running,
 * a log chunk, a final status), artifact upload and Complete, while Heartbeat reports active jobs
 * and returns the disabled flag and jobs to cancel. Two tests reach into the app's services
 * directly, one to insert a prepared token and one to expire a job lease without waiting.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

using static BrinoRex.DeployCenter.Tests.TestApi;

namespace BrinoRex.DeployCenter.Tests;

/// <summary>Remote runners, runner admin, tokens and the lease monitor: the test plays the runner over HTTP with real tokens.</summary>
public class RunnerTests(DeployCenterApp app) : IClassFixture<DeployCenterApp>
{
    /// <summary>
    /// Stored as an environment secret and then written into a step log, so the test can check the
    /// stored log hides it.
    /// </summary>
    private const string Secret = "hunter2-very-secret";
    private readonly HttpClient admin = app.CreateClient();


    /// <summary>A pipeline whose target environment holds a secret, with jobs "build" and "ship" (ship needs build's out.txt);
    /// both require the capability <c>label:remote</c>, so the embedded runner leaves them to remote runners.</summary>
    private async Task<string> RemotePipeline(bool retryOnRunnerLoss = false)
    {
        // Unique keys let many pipelines coexist in the shared app.
        var projectId = (string)(await admin.Post("/api/manage/projects", new { key = Unique("rp"), name = "Remote" }))["id"]!;
        var envId = (string)(await admin.Post($"/api/manage/projects/{projectId}/environments", new { environmentName = "Prod", environmentKey = "prod" }))["id"]!;
        await admin.Put($"/api/manage/environments/{envId}/secrets/API_KEY", new { value = Secret }, HttpStatusCode.NoContent);
        var pipelineId = (string)(await admin.Post($"/api/manage/projects/{projectId}/pipelines",
            new { key = Unique("pl"), name = "Remote pipeline", targetEnvironmentId = envId, isEnabled = true }))["id"]!;
        var assignments = new Dictionary<string, string>();
        // One mock step per job, orders 1 and 2; assignments maps each step id to its job key for
        // the graph.
        foreach (var (order, job) in new[] { (1, "build"), (2, "ship") })
        {
            var step = await admin.Post($"/api/manage/pipelines/{pipelineId}/steps",
                new { order, name = job + "-step", handlerType = "mock", handlerConfigJson = "{}" });
            assignments[(string)step["id"]!] = job;
        }
        // Both jobs require label:remote to exist; ship depends on build and takes build's out.txt
        // as input. retryOnRunnerLoss applies to both jobs.
        object Job(string key, int order, string[] dependsOn, object[] inputs) => new
        {
            key, name = key, order, dependsOn, requirements = new[] { new { key = "label:remote", op = "exists" } },
            artifactInputs = inputs, timeoutMinutes = (int?)null, retryOnRunnerLoss
        };
        await admin.Put($"/api/manage/pipelines/{pipelineId}/graph", new
        {
            jobs = new[] { Job("build", 1, [], []), Job("ship", 2, ["build"], [new { fromJob = "build", name = "out.txt" }]) },
            stepAssignments = assignments
        });
        return pipelineId;
    }

    private async Task<(string Id, string Plain)> CreateToken(string pipelineId, DateTimeOffset? expiresAt = null)
    {
        // Every token is scoped to one pipeline; an unscoped token is refused, as the token test
        // checks.
        var created = await admin.Post("/api/manage/runner-tokens", new { name = Unique("tok"), expiresAt, allowedPipelineIds = new[] { pipelineId } });
        return ((string)created["token"]!["id"]!, (string)created["plainToken"]!);
    }

    /// <summary>
    /// The label:remote capability satisfies both jobs' requirement; a 201 is expected unless the
    /// caller says otherwise.
    /// </summary>
    private Task<JsonNode> Register(string token, string name, HttpStatusCode expect = HttpStatusCode.Created, int slots = 1) =>
        admin.Post("/api/runner/register",
            new { registrationToken = token, name, capabilities = new Dictionary<string, string> { ["label:remote"] = "yes" }, slots, version = "1.0" }, expect);

    /// <summary>Registers a runner for the pipeline and returns (runner id, name, an HTTP client carrying its bearer token).</summary>
    private async Task<(string Id, string Name, HttpClient Client)> Runner(string pipelineId, int slots = 1)
    {
        var name = Unique("runner");
        // Each call spends a fresh token, since a registration token works once only.
        var registered = await Register((await CreateToken(pipelineId)).Plain, name, slots: slots);
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)registered["runnerToken"]!);
        return ((string)registered["runnerId"]!, name, client);
    }

    private static async Task<JsonArray> Claim(HttpClient runner, int freeSlots = 1) =>
        (await runner.Post("/api/runner/claim", new { freeSlots }, HttpStatusCode.OK))["jobs"]!.AsArray();

    /// <summary>Reports Running, a log chunk, then the final status for the job's only step; returns the step execution id.</summary>
    private static async Task<string> RunStep(HttpClient runner, JsonNode job, string log, string final = "Succeeded")
    {
        // The first status call returns the stepExecutionId that the log and final status calls
        // must carry; passing final "Running" leaves the step mid-run, which the lease test uses.
        var id = (string)job["jobExecutionId"]!;
        var step = job["steps"]![0]!;
        var running = await runner.Post($"/api/runner/jobs/{id}/steps/status",
            new { pipelineStepId = (string)step["pipelineStepId"]!, order = (int)step["order"]!, status = "Running" }, HttpStatusCode.OK);
        var stepExecutionId = (string)running["stepExecutionId"]!;
        await runner.Post($"/api/runner/jobs/{id}/steps/log", new { stepExecutionId, chunk = log }, HttpStatusCode.OK);
        if (final != "Running")
            await runner.Post($"/api/runner/jobs/{id}/steps/status",
                new { pipelineStepId = (string)step["pipelineStepId"]!, order = (int)step["order"]!, status = final, stepExecutionId }, HttpStatusCode.OK);
        return stepExecutionId;
    }

    private static Task<JsonNode> Complete(HttpClient runner, string jobId, string status = "Succeeded", HttpStatusCode expect = HttpStatusCode.OK) =>
        runner.Post($"/api/runner/jobs/{jobId}/complete", new { status }, expect);

    /// <summary>
    /// The CPU figure sent here is what the runner listing reports as performance.cpuPercent.
    /// </summary>
    private static Task<JsonNode> Heartbeat(HttpClient runner, params string[] activeJobIds) =>
        runner.Post("/api/runner/heartbeat", new { activeJobIds, performance = new { cpuPercent = 12.5 } }, HttpStatusCode.OK);

    [Fact]
    public async Task RemoteRunnerRegistersClaimsReportsAndCompletes()
    {
        var pipelineId = await RemotePipeline();
        var (runnerId, name, runner) = await Runner(pipelineId);
        var executionId = await StartDeploy(admin, pipelineId);

        // Only build is claimable at first, because ship depends on it.
        var build = Assert.Single(await Claim(runner))!;
        Assert.Equal("build", (string)build["jobKey"]!);
        Assert.Equal(executionId, (string)build["executionId"]!);
        Assert.False((bool)build["steps"]![0]!["alreadySucceeded"]!);
        var buildId = (string)build["jobExecutionId"]!;

        var beat = await Heartbeat(runner, buildId);
        Assert.False((bool)beat["disabled"]!);
        Assert.Empty(beat["cancelJobIds"]!.AsArray());
        var listed = (await admin.Get("/api/manage/runners")).AsArray().Single(r => (string)r!["id"]! == runnerId)!;
        Assert.True((bool)listed["online"]!);
        // The runner listing shows the job from the last heartbeat.
        Assert.Equal(buildId, (string)listed["activeJobs"]![0]!["jobExecutionId"]!);
        Assert.Equal(12.5, (double)listed["performance"]!["cpuPercent"]!);

        // The log deliberately contains the secret value; the end of the test checks it was
        // masked.
        await RunStep(runner, build, $"token is {Secret}\n");
        Assert.Equal("out.txt", (string)(await runner.Post($"/api/runner/jobs/{buildId}/artifacts?name=out.txt",
            Encoding.UTF8.GetBytes("built bits"), HttpStatusCode.OK))["name"]!);
        // An artifact that no job declares as input is still accepted on upload, but ship cannot
        // download it (404 below).
        await runner.Post($"/api/runner/jobs/{buildId}/artifacts?name=notes.txt", Encoding.UTF8.GetBytes("not declared"), HttpStatusCode.OK);
        await Complete(runner, buildId);

        // ship becomes claimable only after build completes.
        var ship = Assert.Single(await Claim(runner))!;
        var shipId = (string)ship["jobExecutionId"]!;
        Assert.Equal("ship", (string)ship["jobKey"]!);
        var input = Assert.Single((await runner.Get($"/api/runner/jobs/{shipId}/inputs", HttpStatusCode.OK)).AsArray())!;
        Assert.Equal("build", (string)input["fromJob"]!);
        Assert.Equal("built bits", (string?)(await runner.Get($"/api/runner/jobs/{shipId}/inputs/build/out.txt", HttpStatusCode.OK)));
        await runner.Get($"/api/runner/jobs/{shipId}/inputs/build/notes.txt", HttpStatusCode.NotFound);
        await RunStep(runner, ship, "shipped\n");
        await Complete(runner, shipId);

        var details = await admin.Get($"/api/deploy/{executionId}");
        Assert.Equal("Succeeded", (string)details["execution"]!["status"]!);
        Assert.All(details["jobs"]!.AsArray(), job => Assert.Equal(name, (string)job!["runnerName"]!));
        var logs = string.Join("\n", details["steps"]!.AsArray().Select(s => (string)s!["log"]!));
        Assert.Contains("token is ", logs);
        // The log keeps the text around the secret but never the secret value.
        Assert.DoesNotContain(Secret, logs);
    }

    [Fact]
    public async Task RegistrationTokens_AreOneTime_Expire_Revoke_AndReserveEmbedded()
    {
        var pipelineId = await RemotePipeline();
        var (tokenId, plain) = await CreateToken(pipelineId);
        // The name "embedded" is refused with 400 and does not spend the token, since the next
        // line registers with it.
        await Register(plain, "embedded", HttpStatusCode.BadRequest);
        var runnerId = (string)(await Register(plain, Unique("one")))["runnerId"]!;
        // The token is spent, so a second registration gets 401, and the listing records which
        // runner used it.
        await Register(plain, Unique("two"), HttpStatusCode.Unauthorized);
        var listed = (await admin.Get("/api/manage/runner-tokens")).AsArray().Single(t => (string)t!["id"]! == tokenId)!;
        Assert.Equal(runnerId, (string)listed["consumedByRunnerId"]!);

        // Expires one second after creation; waiting 1.5 seconds makes it expired.
        var (_, shortLived) = await CreateToken(pipelineId, DateTimeOffset.UtcNow.AddSeconds(1));
        await Task.Delay(1500);
        await Register(shortLived, Unique("late"), HttpStatusCode.Unauthorized);

        var (revokedId, revoked) = await CreateToken(pipelineId);
        // Deleting a token revokes it, and registering with it then gets 401.
        await admin.Delete($"/api/manage/runner-tokens/{revokedId}");
        await Register(revoked, Unique("revoked"), HttpStatusCode.Unauthorized);
        await Register("not-a-token", Unique("bogus"), HttpStatusCode.Unauthorized);
        await admin.Post("/api/manage/runner-tokens", new { name = "unscoped" }, HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task PreparedToken_AdmitsOnlyItsExpectedRunnerName()
    {
        var pipelineId = await RemotePipeline();
        var plain = Unique("prepared-token-value");
        // Inserts a token straight into the repository, stored as the lower-case hex SHA-256 of
        // the plain value, with ExpectedRunnerName set.
        await app.Services.GetRequiredService<IRunnerRegistrationTokenRepository>().AddAsync(new RunnerRegistrationToken
        {
            Id = Guid.NewGuid(), Name = "prepared", CreatedAt = DateTimeOffset.UtcNow, ExpiresAt = DateTimeOffset.UtcNow.AddHours(1),
            TokenHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(plain))),
            AllowedPipelinesJson = $"[\"{pipelineId}\"]", ExpectedRunnerName = "vm-runner-1",
            CapabilityProfileJson = "{\"label:remote\":\"yes\"}"
        });
        // The wrong runner name gets 401 and leaves the token unspent, so the expected name still
        // registers.
        await Register(plain, "vm-runner-2", HttpStatusCode.Unauthorized);
        await Register(plain, "vm-runner-1");
    }

    [Fact]
    public async Task Runner_ClaimsOnlyItsPipelines_AndOnlyTouchesItsOwnJobs()
    {
        var mine = await RemotePipeline();
        var other = await RemotePipeline();
        // The other pipeline's run starts first, yet a runner scoped to mine never receives it.
        var otherExecution = await StartDeploy(admin, other);
        await StartDeploy(admin, mine);
        var (_, _, runner) = await Runner(mine, slots: 2);
        var (_, _, stranger) = await Runner(mine);

        // Two free slots, but only mine's build is ready, since ship waits on build.
        var job = Assert.Single(await Claim(runner, freeSlots: 2))!;
        var jobId = (string)job["jobExecutionId"]!;
        Assert.NotEqual(otherExecution, (string)job["executionId"]!);
        var blocked = (await admin.Get($"/api/deploy/{otherExecution}"))["jobs"]!.AsArray().Single(j => (string)j!["jobKey"]! == "build")!;
        Assert.Equal("Pending", (string)blocked["status"]!);
        // The other run's build stays Pending, with the blocker reported as pipelineScope.
        Assert.Equal("pipelineScope", (string)blocked["schedulingBlocker"]!);

        var step = job["steps"]![0]!;
        // Another runner on the same pipeline may not report on a job it doesn't hold, which gives
        // 409, nor complete it.
        await stranger.Post($"/api/runner/jobs/{jobId}/steps/status",
            new { pipelineStepId = (string)step["pipelineStepId"]!, order = 1, status = "Running" }, HttpStatusCode.Conflict);
        await Complete(stranger, jobId, expect: HttpStatusCode.Conflict);
        // A heartbeat naming a job the runner does not hold returns that job in cancelJobIds.
        Assert.Equal(jobId, (string)(await Heartbeat(stranger, jobId))["cancelJobIds"]![0]!);
        // A client with no runner token is refused with 401.
        await app.CreateClient().Post("/api/runner/heartbeat", new { activeJobIds = Array.Empty<string>() }, HttpStatusCode.Unauthorized);
        // The owning runner ends the job as Failed.
        await Complete(runner, jobId, "Failed");
    }

    [Fact]
    public async Task DisabledRunner_IsToldSo_ClaimsNothing_AndCanBeRevokedAndDeleted()
    {
        var pipelineId = await RemotePipeline();
        var (runnerId, _, runner) = await Runner(pipelineId);
        await StartDeploy(admin, pipelineId);

        await admin.Post($"/api/manage/runners/{runnerId}/disable");
        Assert.True((bool)(await Heartbeat(runner))["disabled"]!);
        Assert.Empty(await Claim(runner));
        // A runner that is still online cannot be deleted (409).
        await admin.Delete($"/api/manage/runners/{runnerId}", expect: HttpStatusCode.Conflict); // still online

        await admin.Post($"/api/manage/runners/{runnerId}/enable");
        Assert.False((bool)(await Heartbeat(runner))["disabled"]!);

        // Revoking access invalidates the runner token (401 on heartbeat) and leaves the runner
        // offline and disabled, after which delete succeeds.
        await admin.Post($"/api/manage/runners/{runnerId}/revoke-access");
        await runner.Post("/api/runner/heartbeat", new { activeJobIds = Array.Empty<string>() }, HttpStatusCode.Unauthorized);
        var listed = (await admin.Get("/api/manage/runners")).AsArray().Single(r => (string)r!["id"]! == runnerId)!;
        Assert.False((bool)listed["online"]!);
        Assert.False((bool)listed["isEnabled"]!);
        await admin.Delete($"/api/manage/runners/{runnerId}");
        Assert.DoesNotContain((await admin.Get("/api/manage/runners")).AsArray(), r => (string)r!["id"]! == runnerId);
    }

    [Fact]
    public async Task Lease_RunsOut_WhenHeartbeatsStop_AndTheJobGoesToAnotherRunner()
    {
        var pipelineId = await RemotePipeline(retryOnRunnerLoss: true);
        var (_, _, lost) = await Runner(pipelineId);
        var executionId = await StartDeploy(admin, pipelineId);
        var job = Assert.Single(await Claim(lost))!;
        var jobId = (string)job["jobExecutionId"]!;
        // The step is left Running, so the rescuer can resume that step.
        var stepExecutionId = await RunStep(lost, job, "half done\n", final: "Running");

        // The runner goes silent: let its lease lapse instead of waiting out JobScheduler.LeaseDuration.
        await using (var db = await app.Services.GetRequiredService<IDbContextFactory<DeployCenterDbContext>>().CreateDbContextAsync())
        {
            var past = DateTimeOffset.UtcNow.AddSeconds(-1);
            // ExecuteUpdateAsync writes LeaseUntil straight in the database; a lease one second in
            // the past is enough for the lease monitor to reclaim the job.
            await db.DeploymentJobExecutions.Where(j => j.Id == Guid.Parse(jobId)).ExecuteUpdateAsync(s => s.SetProperty(j => j.LeaseUntil, past));
        }

        await Until(async () => (string)(await admin.Get($"/api/deploy/{executionId}"))["jobs"]!.AsArray()
            .Single(j => (string)j!["id"]! == jobId)!["status"]! == "Pending", "the job back to Pending");

        // The silent runner, once heard from again, is told to cancel the job and its late log
        // chunk is refused with 409.
        Assert.Equal(jobId, (string)(await Heartbeat(lost, jobId))["cancelJobIds"]![0]!);
        await lost.Post($"/api/runner/jobs/{jobId}/steps/log", new { stepExecutionId, chunk = "late" }, HttpStatusCode.Conflict);

        var (_, rescuerName, rescuer) = await Runner(pipelineId);
        var again = Assert.Single(await Claim(rescuer))!;
        Assert.Equal(jobId, (string)again["jobExecutionId"]!);
        // The rescuer claims the same job, and its step status call returns the same
        // stepExecutionId, so the step resumes rather than starting over.
        Assert.Equal(stepExecutionId, await RunStep(rescuer, again, "resumed\n"));
        await Complete(rescuer, jobId);
        var details = await admin.Get($"/api/deploy/{executionId}");
        var finished = details["jobs"]!.AsArray().Single(j => (string)j!["id"]! == jobId)!;
        Assert.Equal(rescuerName, (string)finished["runnerName"]!);
        // The job records the rescuer and a second attempt.
        Assert.Equal(2, (int)finished["attempt"]!);
    }
}
