/*
 * Drives the deploy API end to end through the shared DeployCenterApp fixture. Each test builds
 * its own pipeline with the TestApi helpers, starts runs over HTTP, and polls the execution
 * details until they reach the wanted status. It then asserts on the steps, jobs, logs and retry
 * chains. Runs execute on the fixture's background workers with the runner named embedded, so
 * tests wait on status changes rather than calling the engine. The timeout tests take the
 * StepTimeoutMonitor from the service provider and sweep it with a clock two minutes ahead. The
 * scheduler test builds a second app with background workers off, so it can claim, lease and
 * complete jobs by hand.
 */
using System.Net;
using System.Text.Json.Nodes;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine.Scheduling;
using BrinoRex.DeployCenter.Engine.Workers;
using Microsoft.Extensions.DependencyInjection;

using static BrinoRex.DeployCenter.Tests.TestApi;

namespace BrinoRex.DeployCenter.Tests;

/// <summary>Deploy, execution operations, approvals and live logs through the real program, then the scheduling rules.</summary>
public class DeploymentTests(DeployCenterApp app) : IClassFixture<DeployCenterApp>
{
    /// <summary>
    /// xUnit creates a class instance per test but shares the DeployCenterApp fixture and its store
    /// across all of them, so every test creates its own pipelines instead of relying on an empty
    /// store.
    /// </summary>
    private readonly HttpClient client = app.CreateClient();


    [Fact]
    public async Task ManualDeploy_RunsOnEmbeddedRunner_MasksSecrets_ListsRecent()
    {
        // Three steps in one job: mock writes its message to the log, delay waits 100 ms, and the
        // shell step uses a secret placeholder and a setting placeholder that the app resolves
        // before the script runs.
        var (_, _, pipelineId, _) = await Pipeline(client,
            ("mock", "{\"message\":\"mock says hi\"}"),
            ("delay", "{\"milliseconds\":100}"),
            ("local.shell", "{\"script\":\"echo token={{ secret:API_TOKEN }} greeting={{ setting:greeting }}\"}"));
        var id = await StartDeploy(client, pipelineId);

        // Waits for the run to finish and returns its details JSON, which holds the execution, its
        // steps and its jobs.
        var details = await WaitFor(client, id);
        Assert.Equal("Succeeded", Status(details));
        var steps = details["steps"]!.AsArray();
        Assert.Equal(["Succeeded", "Succeeded", "Succeeded"], steps.Select(s => (string)s!["status"]!));
        Assert.Contains("mock says hi", (string)steps[0]!["log"]!);
        var shellLog = (string)steps[2]!["log"]!;
        // The secret is printed as *** while the setting is printed as is, so masking applies to
        // secret values only.
        Assert.Contains("token=*** greeting=hello", shellLog);
        // The raw literal must appear nowhere in the serialized details, not just outside the
        // shell step's log.
        Assert.DoesNotContain("tok-9f8e7d6c", details.ToJsonString());
        var job = details["jobs"]![0]!;
        // A pipeline built without a graph runs as a single job keyed default, handled by the
        // runner named embedded.
        Assert.Equal(("default", "Succeeded", "embedded"), ((string)job["jobKey"]!, (string)job["status"]!, (string)job["runnerName"]!));

        // Filtered to this pipeline, the newest run comes first, so the run just started is at
        // index 0 and is recorded as triggered by tester.
        var recent = await client.Get($"/api/deploy/recent?top=5&pipelineId={pipelineId}");
        Assert.Equal(id, (string)recent[0]!["id"]!);
        Assert.Equal("tester", (string)recent[0]!["triggeredBy"]!);
        // Other tests' runs share the store, so top=1 must still cap the list at exactly one
        // entry.
        Assert.True((await client.Get("/api/deploy/recent?top=1")).AsArray().Count == 1);
        // Deploying an unknown pipeline id is answered with 400 rather than 404.
        await client.Post("/api/deploy", new { pipelineId = Guid.NewGuid() }, HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task FailRetryRetryFromStepCancelArchiveDelete()
    {
        // Step 2 exits with code 3, so the first run fails; the step ids are kept so that step can
        // be edited later.
        var (_, _, pipelineId, stepIds) = await Pipeline(client,
            ("mock", "{}"),
            ("local.shell", "{\"script\":\"echo failing; exit 3\"}"));
        var failed = await StartDeploy(client, pipelineId);
        var details = await WaitFor(client, failed);
        Assert.Equal("Failed", Status(details));
        Assert.Contains("exited with code 3", (string)details["jobs"]![0]!["error"]!);
        // A run that has already finished cannot be cancelled; the endpoint answers 400.
        await client.Post($"/api/deploy/{failed}/cancel", null, HttpStatusCode.BadRequest);

        // Fix the step, retry: a new run in the same chain succeeds.
        await client.Put($"/api/manage/pipelines/{pipelineId}/steps/{stepIds[1]}",
            new { order = 2, name = "fixed", handlerType = "local.shell", handlerConfigJson = "{\"script\":\"echo fixed\"}" });
        // Retry creates a new execution with its own id from the current pipeline, so it picks up
        // the edited step and succeeds.
        var retry = (string)(await client.Post($"/api/deploy/{failed}/retry"))["id"]!;
        details = await WaitFor(client, retry);
        Assert.Equal("Succeeded", Status(details));
        // The chain lists the original run and then its retry.
        Assert.Equal([failed, retry], details["chain"]!.AsArray().Select(c => (string)c!["id"]!));

        // Retry from step 2 runs only step 2.
        await client.Post($"/api/deploy/{retry}/retry-from-step?order=0", null, HttpStatusCode.BadRequest);
        // Order 0 and an order past the last of the two steps are both rejected with 400.
        await client.Post($"/api/deploy/{retry}/retry-from-step?order=7", null, HttpStatusCode.BadRequest);
        var fromStep = (string)(await client.Post($"/api/deploy/{retry}/retry-from-step?order=2"))["id"]!;
        details = await WaitFor(client, fromStep);
        // Only the step with order 2 has a record in the new run; step 1 is not run again.
        Assert.Equal([2], details["steps"]!.AsArray().Select(s => (int)s!["order"]!));

        // Cancelling a running delay step ends it cancelled.
        var (_, _, slowPipeline, _) = await Pipeline(client, ("delay", "{\"seconds\":60}"), ("mock", "{}"));
        // The 60-second delay keeps the job running long enough to cancel it before the mock step
        // after it starts.
        var slow = await StartDeploy(client, slowPipeline);
        // Passing Running returns as soon as the run is running, so the cancel reaches a live
        // step.
        await WaitFor(client, slow, "Running");
        await client.Post($"/api/deploy/{slow}/cancel");
        // The cancel endpoint returns before the job stops, so the test polls until the first job
        // reports Cancelled, keeping the last details read.
        await Until(async () => (string)(details = await client.Get($"/api/deploy/{slow}"))["jobs"]![0]!["status"]! == "Cancelled", "the cancelled job");
        Assert.Equal("Cancelled", Status(details));
        // Only one step record exists: the mock step after the delay never started.
        Assert.Equal(["Cancelled"], details["steps"]!.AsArray().Select(s => (string)s!["status"]!));

        // Archive, unarchive, batch-archive, delete.
        await client.Post($"/api/deploy/{failed}/archive");
        // Returns the ids of up to 100 recent runs, with or without archived ones, to check
        // whether a run is visible.
        var recent = async (bool archived) => (await client.Get($"/api/deploy/recent?top=100&includeArchived={archived}"))
            .AsArray().Select(e => (string)e!["id"]!).ToList();
        Assert.DoesNotContain(failed, await recent(false));
        Assert.Contains(failed, await recent(true));
        await client.Post($"/api/deploy/{failed}/unarchive");
        Assert.Contains(failed, await recent(false));
        // Duplicates and unknown ids are accepted: of four entries only failed (unarchived above)
        // and retry are archived, so requested is 4 and archived is 2.
        var batch = await client.Post("/api/deploy/batch-archive", new { ids = new[] { failed, retry, failed, Guid.NewGuid().ToString() } });
        Assert.Equal((4, 2), ((int)batch["requested"]!, (int)batch["archived"]!));
        await client.Delete($"/api/deploy/{fromStep}");
        // After deletion the run's details are answered with 404.
        await client.Get($"/api/deploy/{fromStep}", HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task ApprovalGate_ApproveContinues_RejectFails()
    {
        // The manual.approval step in the middle holds the run until someone approves or rejects
        // it.
        var (_, _, pipelineId, _) = await Pipeline(client,
            ("mock", "{}"), ("manual.approval", "{}"), ("mock", "{\"message\":\"after gate\"}"));
        var approved = await StartDeploy(client, pipelineId);
        // The run reports WaitingForApproval while its job reports WaitingApproval; execution and
        // job statuses use different names.
        var details = await WaitFor(client, approved, "WaitingForApproval");
        Assert.Equal("WaitingApproval", (string)details["jobs"]![0]!["status"]!);
        await client.Post($"/api/deploy/{approved}/approve", new { comment = "ship it" });
        details = await WaitFor(client, approved);
        Assert.Equal("Succeeded", Status(details));
        var steps = details["steps"]!.AsArray();
        Assert.Equal(["Succeeded", "Succeeded", "Succeeded"], steps.Select(s => (string)s!["status"]!));
        // The approval comment is written into the gate step's log.
        Assert.Contains("Comment: ship it", (string)steps[1]!["log"]!);
        // Approving a run that is no longer waiting is answered with 400.
        await client.Post($"/api/deploy/{approved}/approve", new { }, HttpStatusCode.BadRequest);

        var rejected = await StartDeploy(client, pipelineId);
        await WaitFor(client, rejected, "WaitingForApproval");
        await client.Post($"/api/deploy/{rejected}/reject", new { comment = "no" });
        details = await WaitFor(client, rejected);
        Assert.Equal("Failed", Status(details));
        // Rejection fails the job at the gate: only two step records exist, so the mock step after
        // the gate never ran.
        Assert.Equal(2, details["steps"]!.AsArray().Count);
        Assert.StartsWith("Rejected by", (string)details["jobs"]![0]!["error"]!);

        // Gates in two parallel jobs: approving one leaves the run waiting for the other, which can still be approved.
        var (_, _, parallelId, _) = await Pipeline(client, "{}",
            ("a", [], [], [("manual.approval", "{}"), ("delay", "{\"milliseconds\":2000}")]), ("b", [], [], [("manual.approval", "{}")]));
        var both = await StartDeploy(client, parallelId);
        // Polls until every job is at its gate, so each approval below targets a waiting job.
        await Until(async () => (await client.Get($"/api/deploy/{both}"))["jobs"]!.AsArray().All(j => (string)j!["status"]! == "WaitingApproval"), "both gates");
        foreach (var job in (await client.Get($"/api/deploy/{both}"))["jobs"]!.AsArray())
            await client.Post($"/api/deploy/{both}/approve", new { jobExecutionId = (string)job!["id"]! });
        Assert.Equal("Succeeded", Status(await WaitFor(client, both)));
    }

    [Fact]
    public async Task LogStream_SendsLinesThenDone()
    {
        var (_, _, pipelineId, _) = await Pipeline(client,
            ("delay", "{\"milliseconds\":300}"), ("local.shell", "{\"script\":\"echo streamed-line\"}"));
        var id = await StartDeploy(client, pipelineId);
        // Bounds the whole read to 30 seconds, so a stream that never ends fails the test instead
        // of hanging it.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The stream sends server-sent events as event: and data: line pairs; the loop reads lines
        // until the done event.
        using var stream = await client.GetStreamAsync($"/api/deploy/{id}/logs/stream", cts.Token);
        using var reader = new StreamReader(stream);
        var text = new System.Text.StringBuilder();
        while (await reader.ReadLineAsync(cts.Token) is { } line)
        {
            text.AppendLine(line);
            // After the done event line, the following data line with the final status is read
            // too, then the loop stops.
            if (line.StartsWith("event: done")) { text.AppendLine(await reader.ReadLineAsync(cts.Token)); break; }
        }
        var all = text.ToString();
        Assert.Contains("event: log", all);
        Assert.Contains("streamed-line", all);
        // Carriage returns are stripped so that the event and data lines match with a plain
        // newline between them.
        Assert.Contains("event: done\ndata: {\"status\":\"Succeeded\"}", all.Replace("\r", ""));
        // Streaming the logs of an unknown execution is answered with 404.
        await client.Get($"/api/deploy/{Guid.NewGuid()}/logs/stream", HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Graph_RunsInDependencyOrder_RetryFailedJobsRerunsOnlyFailed_FailureSkipsDependents()
    {
        // The graph chains the jobs: deploy depends on build and verify on deploy, and deploy's
        // shell step exits 1.
        var (_, _, pipelineId, stepIds) = await Pipeline(client, "{}",
            ("build", [], [], [("local.shell", "{\"script\":\"echo built > out.txt\"}")]),
            ("deploy", ["build"], [], [("local.shell", "{\"script\":\"exit 1\"}")]),
            ("verify", ["deploy"], [], [("mock", "{}")]));

        var first = await StartDeploy(client, pipelineId);
        var details = await WaitFor(client, first);
        Assert.Equal("Failed", Status(details));
        var jobs = details["jobs"]!.AsArray().ToDictionary(j => (string)j!["jobKey"]!);
        // Because deploy fails, verify, which depends on it, is skipped rather than run.
        Assert.Equal(("Succeeded", "Failed", "Skipped"), ((string)jobs["build"]!["status"]!, (string)jobs["deploy"]!["status"]!, (string)jobs["verify"]!["status"]!));
        // Dependency order: deploy starts no earlier than build finished.
        Assert.True(DateTimeOffset.Parse((string)jobs["build"]!["finishedAt"]!) <= DateTimeOffset.Parse((string)jobs["deploy"]!["startedAt"]!));
        // retry-from-step with order 2 is refused with 400 for this three-job run.
        await client.Post($"/api/deploy/{first}/retry-from-step?order=2", null, HttpStatusCode.BadRequest);

        await client.Put($"/api/manage/pipelines/{pipelineId}/steps/{stepIds[1]}",
            new { order = 2, name = "deploy", handlerType = "mock", handlerConfigJson = "{}" });
        // retry-failed-jobs reruns the failed job and the one it caused to be skipped; build,
        // which succeeded, is not run again.
        var retry = (string)(await client.Post($"/api/deploy/{first}/retry-failed-jobs"))["id"]!;
        details = await WaitFor(client, retry);
        Assert.Equal("Succeeded", Status(details));
        // Only steps 2 and 3 ran: the fixed deploy step and the previously skipped verify step.
        Assert.Equal([2, 3], details["steps"]!.AsArray().Select(s => (int)s!["order"]!));
        // The retry succeeded with no failed jobs, so retrying its failed jobs is answered with
        // 400.
        await client.Post($"/api/deploy/{retry}/retry-failed-jobs", null, HttpStatusCode.BadRequest);
    }

    /// <summary>Starts a run and sweeps the timeout monitor as if two minutes had passed; returns the finished run.</summary>
    private async Task<JsonNode> RunPastTimeout(string pipelineId)
    {
        var id = await StartDeploy(client, pipelineId);
        await WaitFor(client, id, "Running");
        // The monitor is registered as a hosted service, so it is found in the IHostedService
        // list; Single throws unless exactly one is registered.
        var monitor = app.Services.GetServices<Microsoft.Extensions.Hosting.IHostedService>().OfType<StepTimeoutMonitor>().Single();
        // A sweep time two minutes ahead makes a 1-minute limit look exceeded without waiting; the
        // sweep returns how many it closed, and it is repeated until that count is above zero.
        await Until(async () => await monitor.SweepAsync(DateTimeOffset.UtcNow.AddMinutes(2)) > 0, "the timeout sweep");
        return await WaitFor(client, id);
    }

    [Fact]
    public async Task StepTimeout_ClosesRunningStep_AndFailsTheRun()
    {
        var (_, _, pipelineId, stepIds) = await Pipeline(client, ("delay", "{\"seconds\":60}"));
        // The step is rewritten with timeoutMinutes 1, which the two-minute sweep exceeds.
        await client.Put($"/api/manage/pipelines/{pipelineId}/steps/{stepIds[0]}",
            new { order = 1, name = "slow", handlerType = "delay", handlerConfigJson = "{\"seconds\":60}", timeoutMinutes = 1 });
        var details = await RunPastTimeout(pipelineId);
        Assert.Equal("Failed", Status(details));
        // The step log records the timeout with its limit.
        Assert.Contains("timed out after 1 minute", (string)details["steps"]![0]!["log"]!);
    }

    [Fact]
    public async Task JobTimeout_FailsTheJob_SkipsDependents()
    {
        var (_, _, pipelineId, stepIds) = await Pipeline(client, "{}",
            ("slow", [], [], [("delay", "{\"seconds\":60}")]), ("after", ["slow"], [], [("mock", "{}")]));
        // A job-level limit is set by replacing the graph: slow gets timeoutMinutes 1, after
        // depends on slow, and stepAssignments maps each step id to its job key.
        await client.Put($"/api/manage/pipelines/{pipelineId}/graph", new
        {
            jobs = new object[]
            {
                new { key = "slow", name = "slow", order = 1, dependsOn = Array.Empty<string>(), timeoutMinutes = 1 },
                new { key = "after", name = "after", order = 2, dependsOn = new[] { "slow" } },
            },
            stepAssignments = new Dictionary<string, string> { [stepIds[0]] = "slow", [stepIds[1]] = "after" },
        });
        var details = await RunPastTimeout(pipelineId);
        Assert.Equal("Failed", Status(details));
        var jobs = details["jobs"]!.AsArray().ToDictionary(j => (string)j!["jobKey"]!);
        // The timeout fails slow, and after, which depends on it, is skipped.
        Assert.Equal(("Failed", "Skipped"), ((string)jobs["slow"]!["status"]!, (string)jobs["after"]!["status"]!));
        Assert.Equal("Job 'slow' timed out after 1 minute(s).", (string)jobs["slow"]!["error"]!);
    }

    [Fact]
    public async Task Scheduler_ClaimsReadyJobsOnce_RespectsCapacityScopeAndLeases()
    {
        // A separate app with background workers off, so only the calls below claim or finish the
        // job; it is disposed when the test ends.
        using var quiet = new DeployCenterApp(new() { ["DeployCenter:BackgroundWorkers"] = "false" });
        var http = quiet.CreateClient();
        var (_, _, pipelineId, _) = await Pipeline(http, ("mock", "{}"));
        // The run's single job stays queued because no worker runs in this app.
        var executionId = Guid.Parse((string)(await http.Post("/api/deploy", new { pipelineId }))["id"]!);
        var scheduler = quiet.Services.GetRequiredService<JobScheduler>();
        var jobs = quiet.Services.GetRequiredService<IDeploymentJobExecutionRepository>();
        // Local factory for a runner with a fresh id, the given name, an https transport.security
        // capability and an allow-list of pipeline ids.
        RunnerIdentity Runner(string name, params Guid[] allowed) =>
            new(Guid.NewGuid(), name, new Dictionary<string, string> { ["transport.security"] = "https" }, allowed, true, null);

        // A runner with an empty allow-list is given no job from this pipeline.
        Assert.Empty(await scheduler.ClaimWithinCapacityAsync(Runner("unscoped"), 1, 1));
        var runner = Runner("remote", Guid.Parse(pipelineId));
        // With the first capacity argument at 0 nothing is claimed; with 2, the only ready job is
        // claimed once.
        Assert.Empty(await scheduler.ClaimWithinCapacityAsync(runner, 0, 1));
        var claim = Assert.Single(await scheduler.ClaimWithinCapacityAsync(runner, 2, 2));
        // Claiming marks the job Assigned and counts it as attempt 1.
        Assert.Equal((JobExecutionStatus.Assigned, 1), (claim.Job.Status, claim.Job.Attempt));
        // Another runner allowed on the same pipeline gets nothing, because the job is already
        // claimed.
        Assert.Empty(await scheduler.ClaimWithinCapacityAsync(Runner("other", Guid.Parse(pipelineId)), 1, 1));

        // An expired lease is released (re-queued) once; a late completion is refused; the job can be claimed again.
        await jobs.RenewLeaseAsync([claim.Job.Id], DateTimeOffset.UtcNow.AddSeconds(-1));
        // The lease end was set one second in the past, so the job is listed as lease-expired.
        var expired = Assert.Single(await jobs.GetLeaseExpiredAsync(DateTimeOffset.UtcNow));
        // Completion by the claiming runner after its lease expired returns false and is not
        // applied.
        Assert.False(await jobs.TryCompleteAsync(claim.Job.Id, runner.Id, JobExecutionStatus.Succeeded, null, true, DateTimeOffset.UtcNow));
        Assert.True(await jobs.TryReleaseExpiredLeaseAsync(expired.Id, runner.Id, DateTimeOffset.UtcNow, requeue: true, null));
        // Releasing succeeds once; a second release of the same job returns false.
        Assert.False(await jobs.TryReleaseExpiredLeaseAsync(expired.Id, runner.Id, DateTimeOffset.UtcNow, requeue: true, null));
        var again = Assert.Single(await scheduler.ClaimWithinCapacityAsync(runner, 1, 1));
        // The requeued job can be claimed again, now as attempt 2.
        Assert.Equal(2, again.Job.Attempt);

        // Completion by the owner rolls the execution up.
        Assert.True(await jobs.TryCompleteAsync(again.Job.Id, runner.Id, JobExecutionStatus.Succeeded, null, true, DateTimeOffset.UtcNow));
        // RunMaintenanceAsync is called directly to roll the completed job up into the execution,
        // which then reads Succeeded with a finish time.
        await scheduler.RunMaintenanceAsync(executionId);
        var execution = await quiet.Services.GetRequiredService<IDeploymentExecutionRepository>().GetByIdAsync(executionId);
        Assert.Equal(DeploymentStatus.Succeeded, execution!.Status);
        Assert.NotNull(execution.FinishedAt);
    }
}
