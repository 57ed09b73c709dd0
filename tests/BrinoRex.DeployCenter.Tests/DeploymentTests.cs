using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine.Scheduling;
using BrinoRex.DeployCenter.Engine.Workers;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.DeployCenter.Tests;

/// <summary>Jobs 9–12 (deploy, execution operations, approvals, live logs) through the real program, then the scheduling rules.</summary>
public class DeploymentTests(DeployCenterApp app) : IClassFixture<DeployCenterApp>
{
    private readonly HttpClient client = app.CreateClient();

    private static async Task<JsonNode> Send(HttpClient client, HttpMethod method, string url, object? body = null, HttpStatusCode expect = HttpStatusCode.OK)
    {
        using var request = new HttpRequestMessage(method, url) { Content = body is null ? null : JsonContent.Create(body) };
        using var response = await client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == expect, $"{method} {url}: {(int)response.StatusCode} {text}");
        return string.IsNullOrEmpty(text) ? new JsonObject() : JsonNode.Parse(text)!;
    }

    private Task<JsonNode> Get(string url, HttpStatusCode expect = HttpStatusCode.OK) => Send(client, HttpMethod.Get, url, null, expect);
    private Task<JsonNode> Post(string url, object? body = null, HttpStatusCode expect = HttpStatusCode.OK) => Send(client, HttpMethod.Post, url, body, expect);

    private static object Step(int order, string handlerType, string config, int? timeoutMinutes = null) =>
        new { order, name = $"s{order}-{handlerType}", handlerType, handlerConfigJson = config, timeoutMinutes };

    /// <summary>Project, environment with secret API_TOKEN, and a pipeline with the given steps; returns (pipelineId, stepIds).</summary>
    private static async Task<(string PipelineId, string[] StepIds)> Pipeline(HttpClient client, params object[] steps)
    {
        var key = Guid.NewGuid().ToString("N")[..8];
        var project = await Send(client, HttpMethod.Post, "/api/manage/projects", new { key = "p" + key, name = "Deploy " + key });
        var projectId = (string)project["id"]!;
        var env = await Send(client, HttpMethod.Post, $"/api/manage/projects/{projectId}/environments",
            new { environmentName = "Prod", environmentKey = "prod", settingsJson = "{\"greeting\":\"hello\"}" });
        await Send(client, HttpMethod.Put, $"/api/manage/environments/{(string)env["id"]!}/secrets/API_TOKEN", new { value = "tok-9f8e7d6c" }, HttpStatusCode.NoContent);
        var pipeline = await Send(client, HttpMethod.Post, $"/api/manage/projects/{projectId}/pipelines",
            new { key = "pl" + key, name = "Web", targetEnvironmentId = (string)env["id"]!, isEnabled = true });
        var pipelineId = (string)pipeline["id"]!;
        var ids = new List<string>();
        foreach (var step in steps)
            ids.Add((string)(await Send(client, HttpMethod.Post, $"/api/manage/pipelines/{pipelineId}/steps", step))["id"]!);
        return (pipelineId, ids.ToArray());
    }

    private async Task<string> Deploy(string pipelineId) =>
        (string)(await Post("/api/deploy", new { pipelineId, triggeredBy = "tester", note = "test run" }))["id"]!;

    private async Task<JsonNode> WaitFor(string executionId, params string[] statuses)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            var details = await Get($"/api/deploy/{executionId}");
            if (statuses.Contains((string)details["execution"]!["status"]!)) return details;
            Assert.True(DateTime.UtcNow < deadline, $"Execution stayed {(string)details["execution"]!["status"]!}: {details.ToJsonString()}");
            await Task.Delay(200);
        }
    }

    private static string Status(JsonNode details) => (string)details["execution"]!["status"]!;

    [Fact]
    public async Task Job9_ManualDeploy_RunsOnEmbeddedRunner_MasksSecrets_ListsRecent()
    {
        var (pipelineId, _) = await Pipeline(client,
            Step(1, "mock", "{\"message\":\"mock says hi\"}"),
            Step(2, "delay", "{\"milliseconds\":100}"),
            Step(3, "local.shell", "{\"script\":\"echo token={{ secret:API_TOKEN }} greeting={{ setting:greeting }}\"}"));
        var id = await Deploy(pipelineId);

        var details = await WaitFor(id, "Succeeded", "Failed");
        Assert.Equal("Succeeded", Status(details));
        var steps = details["steps"]!.AsArray();
        Assert.Equal(["Succeeded", "Succeeded", "Succeeded"], steps.Select(s => (string)s!["status"]!));
        Assert.Contains("mock says hi", (string)steps[0]!["log"]!);
        var shellLog = (string)steps[2]!["log"]!;
        Assert.Contains("token=*** greeting=hello", shellLog);
        Assert.DoesNotContain("tok-9f8e7d6c", details.ToJsonString());
        var job = details["jobs"]![0]!;
        Assert.Equal(("default", "Succeeded", "embedded"), ((string)job["jobKey"]!, (string)job["status"]!, (string)job["runnerName"]!));

        var recent = await Get($"/api/deploy/recent?top=5&pipelineId={pipelineId}");
        Assert.Equal(id, (string)recent[0]!["id"]!);
        Assert.Equal("tester", (string)recent[0]!["triggeredBy"]!);
        Assert.True((await Get("/api/deploy/recent?top=1")).AsArray().Count == 1);
        await Get("/api/dashboard/summary");
        await Post("/api/deploy", new { pipelineId = Guid.NewGuid() }, HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task Job10_FailRetryRetryFromStepCancelArchiveDelete()
    {
        var (pipelineId, stepIds) = await Pipeline(client,
            Step(1, "mock", "{}"),
            Step(2, "local.shell", "{\"script\":\"echo failing; exit 3\"}"));
        var failed = await Deploy(pipelineId);
        var details = await WaitFor(failed, "Succeeded", "Failed");
        Assert.Equal("Failed", Status(details));
        Assert.Contains("exited with code 3", (string)details["jobs"]![0]!["error"]!);
        await Post($"/api/deploy/{failed}/cancel", null, HttpStatusCode.BadRequest);

        // Fix the step, retry: a new run in the same chain succeeds.
        await Send(client, HttpMethod.Put, $"/api/manage/pipelines/{pipelineId}/steps/{stepIds[1]}",
            new { order = 2, name = "fixed", handlerType = "local.shell", handlerConfigJson = "{\"script\":\"echo fixed\"}" });
        var retry = (string)(await Post($"/api/deploy/{failed}/retry"))["id"]!;
        details = await WaitFor(retry, "Succeeded", "Failed");
        Assert.Equal("Succeeded", Status(details));
        Assert.Equal([failed, retry], details["chain"]!.AsArray().Select(c => (string)c!["id"]!));

        // Retry from step 2 runs only step 2.
        await Post($"/api/deploy/{retry}/retry-from-step?order=0", null, HttpStatusCode.BadRequest);
        await Post($"/api/deploy/{retry}/retry-from-step?order=7", null, HttpStatusCode.BadRequest);
        var fromStep = (string)(await Post($"/api/deploy/{retry}/retry-from-step?order=2"))["id"]!;
        details = await WaitFor(fromStep, "Succeeded", "Failed");
        Assert.Equal([2], details["steps"]!.AsArray().Select(s => (int)s!["order"]!));

        // Cancelling a running delay step ends it cancelled.
        var (slowPipeline, _) = await Pipeline(client, Step(1, "delay", "{\"seconds\":60}"), Step(2, "mock", "{}"));
        var slow = await Deploy(slowPipeline);
        await WaitFor(slow, "Running");
        await Post($"/api/deploy/{slow}/cancel");
        var deadline = DateTime.UtcNow.AddSeconds(15);
        do
        {
            details = await Get($"/api/deploy/{slow}");
            if ((string)details["jobs"]![0]!["status"]! == "Cancelled") break;
            await Task.Delay(200);
        } while (DateTime.UtcNow < deadline);
        Assert.Equal("Cancelled", Status(details));
        Assert.Equal("Cancelled", (string)details["jobs"]![0]!["status"]!);
        Assert.Equal(["Cancelled"], details["steps"]!.AsArray().Select(s => (string)s!["status"]!));

        // Archive, unarchive, batch-archive, delete.
        await Post($"/api/deploy/{failed}/archive");
        var recent = async (bool archived) => (await Get($"/api/deploy/recent?top=100&includeArchived={archived}"))
            .AsArray().Select(e => (string)e!["id"]!).ToList();
        Assert.DoesNotContain(failed, await recent(false));
        Assert.Contains(failed, await recent(true));
        await Post($"/api/deploy/{failed}/unarchive");
        Assert.Contains(failed, await recent(false));
        var batch = await Post("/api/deploy/batch-archive", new { ids = new[] { failed, retry, failed, Guid.NewGuid().ToString() } });
        Assert.Equal((4, 2), ((int)batch["requested"]!, (int)batch["archived"]!));
        await Send(client, HttpMethod.Delete, $"/api/deploy/{fromStep}");
        await Get($"/api/deploy/{fromStep}", HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Job11_ApprovalGate_ApproveContinues_RejectFails()
    {
        var (pipelineId, _) = await Pipeline(client,
            Step(1, "mock", "{}"), Step(2, "manual.approval", "{}"), Step(3, "mock", "{\"message\":\"after gate\"}"));
        var approved = await Deploy(pipelineId);
        var details = await WaitFor(approved, "WaitingForApproval");
        Assert.Equal("WaitingApproval", (string)details["jobs"]![0]!["status"]!);
        await Post($"/api/deploy/{approved}/approve", new { comment = "ship it" });
        details = await WaitFor(approved, "Succeeded", "Failed");
        Assert.Equal("Succeeded", Status(details));
        var steps = details["steps"]!.AsArray();
        Assert.Equal(["Succeeded", "Succeeded", "Succeeded"], steps.Select(s => (string)s!["status"]!));
        Assert.Contains("Comment: ship it", (string)steps[1]!["log"]!);
        await Post($"/api/deploy/{approved}/approve", new { }, HttpStatusCode.BadRequest);

        var rejected = await Deploy(pipelineId);
        await WaitFor(rejected, "WaitingForApproval");
        await Post($"/api/deploy/{rejected}/reject", new { comment = "no" });
        details = await WaitFor(rejected, "Succeeded", "Failed", "Cancelled");
        Assert.Equal("Failed", Status(details));
        Assert.Equal(2, details["steps"]!.AsArray().Count);
        Assert.StartsWith("Rejected by", (string)details["jobs"]![0]!["error"]!);
    }

    [Fact]
    public async Task Job12_LogStream_SendsLinesThenDone()
    {
        var (pipelineId, _) = await Pipeline(client,
            Step(1, "delay", "{\"milliseconds\":300}"), Step(2, "local.shell", "{\"script\":\"echo streamed-line\"}"));
        var id = await Deploy(pipelineId);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var stream = await client.GetStreamAsync($"/api/deploy/{id}/logs/stream", cts.Token);
        using var reader = new StreamReader(stream);
        var text = new System.Text.StringBuilder();
        while (await reader.ReadLineAsync(cts.Token) is { } line)
        {
            text.AppendLine(line);
            if (line.StartsWith("event: done")) { text.AppendLine(await reader.ReadLineAsync(cts.Token)); break; }
        }
        var all = text.ToString();
        Assert.Contains("event: log", all);
        Assert.Contains("streamed-line", all);
        Assert.Contains("event: done\ndata: {\"status\":\"Succeeded\"}", all.Replace("\r", ""));
        await Get($"/api/deploy/{Guid.NewGuid()}/logs/stream", HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Graph_RunsInDependencyOrder_RetryFailedJobsRerunsOnlyFailed_FailureSkipsDependents()
    {
        var (pipelineId, stepIds) = await Pipeline(client,
            Step(1, "local.shell", "{\"script\":\"echo built > out.txt\"}"),
            Step(2, "local.shell", "{\"script\":\"exit 1\"}"),
            Step(3, "mock", "{}"));
        object Node(string key, int order, string[] dependsOn) =>
            new { key, name = key, order, dependsOn, requirements = Array.Empty<object>(), artifactInputs = Array.Empty<object>(), retryOnRunnerLoss = false };
        await Send(client, HttpMethod.Put, $"/api/manage/pipelines/{pipelineId}/graph", new
        {
            jobs = new[] { Node("build", 1, []), Node("deploy", 2, ["build"]), Node("verify", 3, ["deploy"]) },
            stepAssignments = new Dictionary<string, string> { [stepIds[0]] = "build", [stepIds[1]] = "deploy", [stepIds[2]] = "verify" },
        });

        var first = await Deploy(pipelineId);
        var details = await WaitFor(first, "Succeeded", "Failed");
        Assert.Equal("Failed", Status(details));
        var jobs = details["jobs"]!.AsArray().ToDictionary(j => (string)j!["jobKey"]!);
        Assert.Equal(("Succeeded", "Failed", "Skipped"), ((string)jobs["build"]!["status"]!, (string)jobs["deploy"]!["status"]!, (string)jobs["verify"]!["status"]!));
        Assert.True(DateTimeOffset.Parse((string)jobs["build"]!["finishedAt"]!) <= DateTimeOffset.Parse((string)jobs["deploy"]!["startedAt"]!));
        await Post($"/api/deploy/{first}/retry-from-step?order=2", null, HttpStatusCode.BadRequest);

        await Send(client, HttpMethod.Put, $"/api/manage/pipelines/{pipelineId}/steps/{stepIds[1]}",
            new { order = 2, name = "deploy", handlerType = "mock", handlerConfigJson = "{}" });
        var retry = (string)(await Post($"/api/deploy/{first}/retry-failed-jobs"))["id"]!;
        details = await WaitFor(retry, "Succeeded", "Failed");
        Assert.Equal("Succeeded", Status(details));
        Assert.Equal([2, 3], details["steps"]!.AsArray().Select(s => (int)s!["order"]!));
        await Post($"/api/deploy/{retry}/retry-failed-jobs", null, HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task StepTimeout_ClosesRunningStep_AndFailsTheRun()
    {
        var (pipelineId, _) = await Pipeline(client, Step(1, "delay", "{\"seconds\":60}", timeoutMinutes: 1));
        var id = await Deploy(pipelineId);
        await WaitFor(id, "Running");
        var monitor = app.Services.GetServices<Microsoft.Extensions.Hosting.IHostedService>().OfType<StepTimeoutMonitor>().Single();
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (await monitor.SweepAsync(DateTimeOffset.UtcNow.AddMinutes(2)) == 0 && DateTime.UtcNow < deadline)
            await Task.Delay(100);
        var details = await WaitFor(id, "Succeeded", "Failed", "Cancelled");
        Assert.Equal("Failed", Status(details));
        Assert.Contains("timed out after 1 minute", (string)details["steps"]![0]!["log"]!);
    }

    [Fact]
    public async Task Scheduler_ClaimsReadyJobsOnce_RespectsCapacityScopeAndLeases()
    {
        using var quiet = new DeployCenterApp(new() { ["DeployCenter:BackgroundWorkers"] = "false" });
        var http = quiet.CreateClient();
        var (pipelineId, _) = await Pipeline(http, Step(1, "mock", "{}"));
        var executionId = Guid.Parse((string)(await Send(http, HttpMethod.Post, "/api/deploy", new { pipelineId }))["id"]!);
        var scheduler = quiet.Services.GetRequiredService<JobScheduler>();
        var jobs = quiet.Services.GetRequiredService<IDeploymentJobExecutionRepository>();
        RunnerIdentity Runner(string name, params Guid[] allowed) =>
            new(Guid.NewGuid(), name, new Dictionary<string, string> { ["transport.security"] = "https" }, allowed, true, null);

        Assert.Empty(await scheduler.ClaimWithinCapacityAsync(Runner("unscoped"), 1, 1));
        var runner = Runner("remote", Guid.Parse(pipelineId));
        Assert.Empty(await scheduler.ClaimWithinCapacityAsync(runner, 0, 1));
        var claim = Assert.Single(await scheduler.ClaimWithinCapacityAsync(runner, 2, 2));
        Assert.Equal((JobExecutionStatus.Assigned, 1), (claim.Job.Status, claim.Job.Attempt));
        Assert.Empty(await scheduler.ClaimWithinCapacityAsync(Runner("other", Guid.Parse(pipelineId)), 1, 1));

        // An expired lease is released (re-queued) once; a late completion is refused; the job can be claimed again.
        await jobs.RenewLeaseAsync([claim.Job.Id], DateTimeOffset.UtcNow.AddSeconds(-1));
        var expired = Assert.Single(await jobs.GetLeaseExpiredAsync(DateTimeOffset.UtcNow));
        Assert.False(await jobs.TryCompleteAsync(claim.Job.Id, runner.Id, JobExecutionStatus.Succeeded, null, true, DateTimeOffset.UtcNow));
        Assert.True(await jobs.TryReleaseExpiredLeaseAsync(expired.Id, runner.Id, DateTimeOffset.UtcNow, requeue: true, null));
        Assert.False(await jobs.TryReleaseExpiredLeaseAsync(expired.Id, runner.Id, DateTimeOffset.UtcNow, requeue: true, null));
        var again = Assert.Single(await scheduler.ClaimWithinCapacityAsync(runner, 1, 1));
        Assert.Equal(2, again.Job.Attempt);

        // Completion by the owner rolls the execution up.
        Assert.True(await jobs.TryCompleteAsync(again.Job.Id, runner.Id, JobExecutionStatus.Succeeded, null, true, DateTimeOffset.UtcNow));
        await scheduler.RunMaintenanceAsync(executionId);
        var execution = await quiet.Services.GetRequiredService<IDeploymentExecutionRepository>().GetByIdAsync(executionId);
        Assert.Equal(DeploymentStatus.Succeeded, execution!.Status);
        Assert.NotNull(execution.FinishedAt);
    }

    [Fact]
    public void StatusRollup_AndSkipPropagation()
    {
        DeploymentJobExecution J(string key, JobExecutionStatus status, params string[] needs) =>
            new() { JobKey = key, Status = status, DependsOnJson = JobGraphJson.SerializeDependsOn(needs) };
        var graph = new[] { J("a", JobExecutionStatus.Failed), J("b", JobExecutionStatus.Pending, "a"), J("c", JobExecutionStatus.Pending, "b"), J("d", JobExecutionStatus.Running) };
        Assert.Equal(["b", "c"], JobGraphOps.PropagateSkips(graph, DateTimeOffset.UtcNow).Select(j => j.JobKey));
        Assert.Equal(DeploymentStatus.Running, JobGraphStatusEvaluator.Evaluate(graph));
        graph[3].Status = JobExecutionStatus.Succeeded;
        Assert.Equal(DeploymentStatus.Failed, JobGraphStatusEvaluator.Evaluate(graph));
        Assert.Equal(DeploymentStatus.Pending, JobGraphStatusEvaluator.Evaluate([J("a", JobExecutionStatus.Pending)]));
        Assert.Equal(DeploymentStatus.WaitingForApproval,
            JobGraphStatusEvaluator.Evaluate([J("a", JobExecutionStatus.WaitingApproval), J("b", JobExecutionStatus.Running)]));
        Assert.Equal(DeploymentStatus.Succeeded,
            JobGraphStatusEvaluator.Evaluate([J("a", JobExecutionStatus.Succeeded), J("b", JobExecutionStatus.Succeeded, "a")]));
        Assert.False(JobGraphOps.DependenciesSucceeded(J("x", JobExecutionStatus.Pending, "a"), [J("a", JobExecutionStatus.Running)]));
    }
}
