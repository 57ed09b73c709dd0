using System.Security.Claims;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine.ArtifactStorage;
using BrinoRex.DeployCenter.Engine.Execution;
using BrinoRex.DeployCenter.Engine.Scheduling;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// Runner-facing HTTP surface. Registration is anonymous. Every other route resolves the runner
/// from its token and, for job routes, goes through RequireOwnedActiveJobAsync before touching
/// data.
/// </summary>
public static class RunnerEndpoints
{
    /// <summary>Upper bound for a single artifact upload body — protects the server's disk
    /// from runaway or malicious runners. Includes overhead; the artifact's own size budget
    /// is capped here regardless of what the caller declared in the filename.</summary>
    private const long MaxArtifactUploadBytes = 1L * 1024 * 1024 * 1024;

    /// <summary>
    /// Every route below /register inherits the RunnerOnly policy from the group. Only registration
    /// is anonymous.
    /// </summary>
    public static IEndpointRouteBuilder MapRunnerEndpoints(this IEndpointRouteBuilder app)
    {
        // Registration: anonymous — the body carries the one-time registration token
        app.MapPost("/api/runner/register", RegisterAsync).AllowAnonymous();

        // Everything after registration: runner token auth + the RunnerOnly policy.
        var group = app.MapGroup("/api/runner").RequireAuthorization("RunnerOnly");
        group.MapPost("/heartbeat", HeartbeatAsync);
        group.MapPost("/claim", ClaimAsync);
        group.MapPost("/jobs/{jobExecutionId:guid}/steps/status", ReportStepStatusAsync);
        group.MapPost("/jobs/{jobExecutionId:guid}/steps/log", AppendStepLogAsync);
        group.MapPost("/jobs/{jobExecutionId:guid}/external-release-checkpoints", ReportExternalReleaseCheckpointAsync);
        group.MapPost("/jobs/{jobExecutionId:guid}/complete", CompleteJobAsync);
        // The upload body is the raw artifact stream, not a form, so antiforgery is turned off for
        // this route only.
        group.MapPost("/jobs/{jobExecutionId:guid}/artifacts", UploadArtifactAsync).DisableAntiforgery();
        group.MapPost("/jobs/{jobExecutionId:guid}/artifacts/presign", PresignArtifactUploadAsync);
        // Declarative artifact inputs: an inputs manifest and a per-artifact download, both
        // enforced against the job's declared inputs (no permanent fileshare access).
        group.MapGet("/jobs/{jobExecutionId:guid}/inputs", ListInputsAsync);
        group.MapGet("/jobs/{jobExecutionId:guid}/inputs/{fromJobKey}/{name}", DownloadInputAsync);

        return app;
    }

    // ---- registration ----

    internal static async Task<IResult> RegisterAsync(
        RunnerRegisterRequest request,
        IRunnerRegistrationTokenRepository registrationTokens,
        IRunnerRepository runners,
        CancellationToken ct = default,
        HttpContext? httpContext = null)
    {
        if (string.IsNullOrWhiteSpace(request.RegistrationToken))
            return TypedResults.Unauthorized();

        // The token is trimmed before hashing and looked up only by hash, so surrounding
        // whitespace in the request does not change the match.
        var registration = await registrationTokens.GetByHashAsync(RunnerTokens.Hash(request.RegistrationToken.Trim()), ct);
        var now = DateTimeOffset.UtcNow;
        // A token with no ExpiresAt never expires. `&&` binds tighter than `||`, so the expiry
        // comparison applies only when ExpiresAt has a value.
        if (registration is null || registration.RevokedAt is not null || registration.ConsumedAt is not null
            || registration.ExpiresAt is not null && registration.ExpiresAt.Value < now)
        {
            return TypedResults.Unauthorized();
        }

        var name = request.Name?.Trim();
        if (string.IsNullOrWhiteSpace(name))
            return ManagementApiValidation.ValidationError("name", "Runner name is required.");
        if (registration.ExpectedRunnerName is { Length: > 0 }
            && !string.Equals(name, registration.ExpectedRunnerName, StringComparison.Ordinal))
        {
            // This prepared token belongs to exactly one VM/runner identity. Treating it as
            // anonymous also prevents an attacker from revealing the token's intended name.
            return TypedResults.Unauthorized();
        }

        // The reserved-name check is case-insensitive, so "Embedded" is rejected as well.
        if (string.Equals(name, "embedded", StringComparison.OrdinalIgnoreCase))
            return ManagementApiValidation.ValidationError("name", "The runner name 'embedded' is reserved.");
        if (request.Slots is < 1)
            return ManagementApiValidation.ValidationError("slots", "Slots must be at least 1.");

        var existing = await runners.GetByNameAsync(name, ct);
        // Replacing an existing runner needs both the token's ReplaceExistingRunner flag and a
        // name that matches ExpectedRunnerName exactly. A generic token can never take over a name
        // that is already registered.
        var reRegister = registration.ReplaceExistingRunner
            && registration.ExpectedRunnerName is { Length: > 0 }
            && string.Equals(name, registration.ExpectedRunnerName, StringComparison.Ordinal);
        if (existing is not null && !reRegister)
            return TypedResults.Conflict(new ApiMessage(
                $"A runner named '{name}' is already registered. Delete it first to re-register."));

        var role = RunnerRole.Normalize(registration.Role);
        if (!RunnerRole.IsKnown(role))
            return TypedResults.Unauthorized();

        // An execution runner with no pipeline scope would never be eligible for any job. Make
        // that impossible: a selective token must choose at least one pipeline.
        var allowedPipelineIds = JobGraphJson.ParseAllowedPipelines(registration.AllowedPipelinesJson);
        // This is a Conflict rather than a 401, so the caller learns that the token itself is
        // valid but unusable.
        if (role == RunnerRole.Execution && allowedPipelineIds.Count == 0)
        {
            return TypedResults.Conflict(new ApiMessage(
                "Registration token has no pipeline scope. Revoke it and create a scoped token before registering a runner."));
        }

        // Capability keys are compared ignoring case, so the profile lookup below finds a key
        // however the runner cased it.
        var capabilities = new Dictionary<string, string>(
            RunnerAuthentication.ApplyTrustedTransport(request.Capabilities, httpContext),
            StringComparer.OrdinalIgnoreCase);

        // A server-issued token carries a deployer-validated capability profile. Registration can
        // add its detected observations, but it cannot lower a profile value. This makes a
        // compromised VM unable to advertise itself as a cheaper owned execution profile.
        var tokenProfile = JobGraphJson.ParseCapabilities(registration.CapabilityProfileJson);
        // Every profile entry must already be present with exactly the same value (ordinal,
        // case-sensitive). Extra capabilities the runner reports are allowed. A missing or
        // different profile value rejects the whole registration before the token is consumed.
        if (tokenProfile.Any(profile => !capabilities.TryGetValue(profile.Key, out var value)
            || !string.Equals(value, profile.Value, StringComparison.Ordinal)))
        {
            return TypedResults.Conflict(new ApiMessage(
                "Runner capabilities do not match the server-issued registration profile. Create a new provisioning operation for this VM."));
        }

        // Writing the profile back over the reported set keeps the server-issued values
        // authoritative. If the key casing differs, the profile's value replaces the reported one,
        // because the dictionary ignores key case.
        foreach (var profile in tokenProfile)
            capabilities[profile.Key] = profile.Value;

        var token = RunnerTokens.Generate();
        // On re-registration the existing row, and so its Id, is reused. Only the fields below are
        // overwritten.
        var runner = existing ?? new Runner { Id = Guid.NewGuid() };
        runner.Name = name;
        runner.Description = request.Description;
        runner.Role = role;
        // Only the hash is stored. The raw token appears once, in the Created response below. On
        // re-registration this overwrites the stored hash of the previous token.
        runner.TokenHash = RunnerTokens.Hash(token);
        runner.CapabilitiesJson = JobGraphJson.SerializeCapabilities(capabilities);
        // A null Slots defaults to 1. The check above rejects only explicit values below 1,
        // because a null never matches `< 1`.
        runner.Slots = request.Slots ?? 1;
        runner.IsEnabled = true;
        // Only execution runners keep a pipeline scope. Any other role is stored with none.
        runner.AllowedPipelinesJson =
            role == RunnerRole.Execution
                ? JobGraphJson.SerializeAllowedPipelines(allowedPipelineIds)
                : null;
        runner.Version = request.Version;
        runner.RegisteredAt = now;
        runner.LastSeenAt = now;
        // Performance data from an earlier registration is dropped and refilled by the next
        // heartbeat.
        runner.PerformanceJson = null;

        // Consuming the one-time token is the atomic "registration wins" gate. A concurrent
        // registration that lost this update receives the same 401 as a bad token.
        if (!await registrationTokens.TryConsumeAsync(registration.Id, runner.Id, now, ct))
            return TypedResults.Unauthorized();

        if (existing is null)
            await runners.AddAsync(runner, ct);
        else
            await runners.UpdateAsync(runner, ct);

        return TypedResults.Created(
            $"/api/manage/runners/{runner.Id}",
            new RunnerRegisterResponse(runner.Id, token));
    }

    // ---- per-runner protocol ----

    internal static async Task<IResult> HeartbeatAsync(
        RunnerHeartbeatRequest request, ClaimsPrincipal user,
        IRunnerRepository runners, IDeploymentJobExecutionRepository jobExecutions,
        IDeploymentExecutionRepository executions,
        CancellationToken ct = default, HttpContext? httpContext = null)
    {
        if (RunnerAuthentication.GetRunnerId(user) is not { } runnerId)
            return TypedResults.Unauthorized();

        var now = DateTimeOffset.UtcNow;
        // A token alone is not enough once its office public IPv4 is configured. Refresh the
        // effective perimeter claim with every heartbeat so stored peer metadata cannot keep a
        // cloned token usable from an untrusted network.
        string? capabilitiesJson = null;
        // With no HttpContext, null capabilities are passed to UpdateHeartbeatAsync.
        if (httpContext is not null && await runners.GetByIdAsync(runnerId, ct) is { } verifiedRunner)
        {
            capabilitiesJson = JobGraphJson.SerializeCapabilities(RunnerAuthentication.ApplyTrustedTransport(
                JobGraphJson.ParseCapabilities(verifiedRunner.CapabilitiesJson), httpContext));
        }

        await runners.UpdateHeartbeatAsync(
            runnerId, now,
            request.Performance is { } snapshot ? System.Text.Json.JsonSerializer.Serialize(snapshot with { CollectedAt = now }) : null,
            capabilitiesJson,
            ct);

        // Renew the lease of each active job the runner reports as still executing — but only
        // if it *still* belongs to this runner and hasn't reached a terminal status. This is the
        // orphan-resurrection guard: a heartbeat alone can't refresh a lease on a reassigned
        // (taken-over) or finished job and haunt it back from the dead.
        var active = await jobExecutions.GetActiveByRunnerAsync(runnerId, ct);
        // Only the intersection of the runner's reported ids and the server's active set is
        // renewed. For example, reported {A,B,C} and server-active {A,B,D} renews A and B only. C
        // is then returned as a cancel id, and D is returned too if its deployment was cancelled.
        var reportedActiveIds = (request.ActiveJobIds ?? []).ToHashSet();
        var leaseTargets = active.Where(job => reportedActiveIds.Contains(job.Id)).Select(job => job.Id).ToList();
        if (leaseTargets.Count > 0)
            await jobExecutions.RenewLeaseAsync(leaseTargets, now + JobScheduler.LeaseDuration, ct);

        var cancelIds = await ComputeCancelIdsAsync(
            runnerId, request.ActiveJobIds ?? [], jobExecutions, executions, ct);

        // The runner is re-read after the update. A runner that no longer exists is reported as
        // Disabled.
        var runner = await runners.GetByIdAsync(runnerId, ct);
        return TypedResults.Ok(new RunnerHeartbeatResponse(cancelIds, Disabled: !(runner?.IsEnabled ?? false)));
    }

    internal static async Task<IResult> ClaimAsync(
        RunnerClaimRequest request, ClaimsPrincipal user,
        IRunnerRepository runners, IDeploymentJobExecutionRepository jobExecutions,
        IDeploymentExecutionRepository executions, JobScheduler scheduler,
        ExecutionEnvironmentContextLoader contextLoader,
        IDeploymentStepExecutionRepository stepExecutions,
        SecretMaskCache maskCache,
        HttpContext httpContext, CancellationToken ct = default)
    {
        if (RunnerAuthentication.GetRunnerId(user) is not { } runnerId)
            return TypedResults.Unauthorized();

        // FreeSlots is clamped to 0..64. For example, 100 becomes 64, and -3 becomes 0, which ends
        // the poll without claiming.
        var freeSlots = Math.Clamp(request.FreeSlots, 0, 64);

        // Long-poll: keep the request open for up to ClaimLongPollWindow waiting for work
        // to become ready, re-scanning every second. The loop exits immediately if:
        //  - the runner is gone / not an execution runner / drained
        //  - freeSlots was 0 (nothing to claim)
        //  - any job WAS claimed
        //  - the runner's slot capacity is full (we're not waiting for anything)
        var deadline = DateTimeOffset.UtcNow + ClaimLongPollWindow;

        IReadOnlyList<JobClaim> claims = [];
        while (true)
        {
            var runner = await runners.GetByIdAsync(runnerId, ct);
            if (runner is null)
                return TypedResults.Unauthorized();
            // Role and existence are re-checked on every iteration, so a runner deleted or changed
            // from execution during the poll is rejected mid-wait.
            if (RunnerRole.Normalize(runner.Role) != RunnerRole.Execution)
                return TypedResults.Forbid();

            // Last-seen is refreshed on every scan, including for disabled runners and those with
            // no free slots, so a long-polling runner never looks idle.
            await runners.TouchLastSeenAsync(runnerId, DateTimeOffset.UtcNow, ct);

            // A disabled runner, or one with no free slots, leaves with an empty lease list but
            // still receives cancel ids.
            if (!runner.IsEnabled || freeSlots == 0)
                break;

            var identity = new RunnerIdentity(
                runner.Id, runner.Name,
                RunnerAuthentication.ApplyTrustedTransport(
                    JobGraphJson.ParseCapabilities(runner.CapabilitiesJson), httpContext),
                JobGraphJson.ParseAllowedPipelines(runner.AllowedPipelinesJson),
                IsEnabled: true,
                ParsePerformance(runner.PerformanceJson));
            claims = await scheduler.ClaimWithinCapacityAsync(identity, freeSlots, runner.Slots, ct);

            // Exit the loop when:
            //  - We claimed something (return immediately so the runner doesn't wait the full window)
            //  - The runner is at full slot capacity (no more work is wanted right now)
            //  - The deadline has elapsed
            //  - The client disconnected (cancellation)
            var claimedAny = claims.Count > 0;
            // The active-job count is queried only when nothing was claimed, to tell "no work yet"
            // apart from "no room".
            var runnerAtCapacity = claims.Count == 0
                && (await jobExecutions.GetActiveByRunnerAsync(runnerId, ct)).Count >= runner.Slots;
            if (claimedAny || runnerAtCapacity || DateTimeOffset.UtcNow >= deadline)
                break;
            if (httpContext.RequestAborted.IsCancellationRequested)
                break;

            // Cancellation of the wait ends the loop with whatever claims is, which here is always
            // empty.
            try { await Task.Delay(TimeSpan.FromSeconds(1), ct); }
            catch (OperationCanceledException) { break; }
        }

        var leases = new List<RunnerJobLeaseDto>(claims.Count);
        foreach (var claim in claims)
        {
            // Resolve this deployment's variables and secrets once, then hand the rendered
            // values to the runner: the log-masking set (so values the runner echoes are
            // scrubbed), and the secrets it needs to substitute into a step's
            // {{ secret:FromJob.NAME }} references server-side at execution time.
            var environmentContext = await contextLoader.LoadAsync(
                claim.Execution.PipelineId, claim.Execution, claim.Steps, ct);

            // Warm the server-side mask cache so log, status and completion reports from the
            // runner in the steps that follow are masked without re-fetching and re-decrypting
            // the secrets. The cache is keyed by job: entries are evicted when the job reaches
            // a terminal state in CompleteJobAsync.
            maskCache.Remember(claim.Job.Id, environmentContext.Masker);

            // Collect this deployment's step executions to determine which of the job's steps
            // already completed successfully. A re-claimed partial job uses this to skip work
            // that finished on a dead runner instead of redoing it from scratch.
            // One query covers the whole job — not one per step.
            var stepExecs = await stepExecutions.GetByDeploymentAsync(claim.Execution.Id, ct);
            // Only the most recent attempt of each step counts, ordered by StartedAt, then
            // FinishedAt, then MinValue for an attempt with neither. For example, a step that
            // succeeded at 10:00 and was retried and failed at 10:05 is not marked
            // AlreadySucceeded, so the runner runs it again.
            var succeededStepIds = stepExecs
                .GroupBy(se => se.PipelineStepId)
                .Where(g => g.OrderByDescending(se => se.StartedAt ?? se.FinishedAt ?? DateTimeOffset.MinValue)
                            .First().Status == DeploymentStatus.Succeeded)
                .Select(g => g.Key)
                .ToHashSet();

            leases.Add(new RunnerJobLeaseDto(
                claim.Job.Id,
                claim.Execution.Id,
                claim.Job.JobKey,
                claim.Job.Name,
                (int)JobScheduler.LeaseDuration.TotalSeconds,
                claim.Steps
                    .Select(step => new RunnerJobLeaseStepDto(
                        step.Id,
                        step.Order,
                        step.Name,
                        step.HandlerType,
                        environmentContext.ResolveStep(step).HandlerConfigJson,
                        environmentContext.Resolve(step.AssertionsJson),
                        step.TimeoutMinutes,
                        AlreadySucceeded: succeededStepIds.Contains(step.Id)))
                    .ToList()));
        }

        // An empty reported list means only jobs in cancelled deployments are returned here.
        var cancelIds = await ComputeCancelIdsAsync(runnerId, [], jobExecutions, executions, ct);
        return TypedResults.Ok(new RunnerClaimResponse(leases, cancelIds));
    }

    private static RunnerPerformanceSnapshot? ParsePerformance(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return System.Text.Json.JsonSerializer.Deserialize<RunnerPerformanceSnapshot>(json); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    internal static async Task<IResult> ReportStepStatusAsync(
        Guid jobExecutionId, RunnerStepStatusRequest request, ClaimsPrincipal user,
        IDeploymentJobExecutionRepository jobExecutions,
        IDeploymentStepExecutionRepository stepExecutions,
        IDeploymentExecutionRepository executions, SecretMaskCache maskCache,
        JobScheduler scheduler,
        CancellationToken ct = default)
    {
        var (job, failure) = await RequireOwnedActiveJobAsync(jobExecutionId, user, jobExecutions, ct);
        if (failure is not null)
            return failure;

        if (!Enum.TryParse<DeploymentStatus>(request.Status, ignoreCase: true, out var status))
            return ManagementApiValidation.ValidationError("status", $"Unknown step status '{request.Status}'.");

        var now = DateTimeOffset.UtcNow;
        var masker = await maskCache.GetOrLoadAsync(jobExecutionId, ct);

        DeploymentStepExecution stepExec;

        if (status == DeploymentStatus.Running)
        {
            // Two shapes share this status. A re-claimed retry reuses its in-flight slice
            // instead of stacking a duplicate; a brand-new step creates a fresh slice.
            var pendingRetry = (await stepExecutions.GetByDeploymentAsync(job.DeploymentExecutionId, ct))
                .Where(se => se.JobExecutionId == job.Id
                             && se.PipelineStepId == request.PipelineStepId
                             && se.Status == DeploymentStatus.Pending)
                .OrderByDescending(se => se.StartedAt ?? DateTimeOffset.MinValue)
                .FirstOrDefault();

            if (pendingRetry is not null)
            {
                stepExec = pendingRetry;
                stepExec.Status = DeploymentStatus.Running;
                stepExec.StartedAt = now;
                stepExec.JobExecutionId ??= job.Id;
                stepExec.Log = (stepExec.Log ?? string.Empty) + $"Step retry started at {now:u} on runner '{job.RunnerName}'.\n";
                // The appended retry line is masked together with the existing log before it is
                // saved.
                stepExec.Log = masker.Mask(stepExec.Log);
                await stepExecutions.UpdateAsync(stepExec, ct);
            }
            else
            {
                stepExec = new DeploymentStepExecution
                {
                    Id = Guid.NewGuid(),
                    DeploymentExecutionId = job.DeploymentExecutionId,
                    PipelineStepId = request.PipelineStepId,
                    JobExecutionId = job.Id,
                    Order = request.Order,
                    Status = DeploymentStatus.Running,
                    StartedAt = now,
                    Log = $"Step started at {now:u} on runner '{job.RunnerName}'.\n"
                };
                await stepExecutions.AddAsync(stepExec, ct);
            }

            // Move the job to Running on its first step; this also lets the deployment roll
            // up from Pending to Running.
            if (job.Status == JobExecutionStatus.Assigned)
            {
                job.Status = JobExecutionStatus.Running;
                job.StartedAt ??= now;
                // Maintenance runs only if the conditional update won. A job changed concurrently
                // is not rolled up from here.
                if (await jobExecutions.TryUpdateAsync(job, ct))
                    await scheduler.RunMaintenanceAsync(job.DeploymentExecutionId, ct);
            }
        }
        else
        {
            // A terminal report must target the exact slice returned from autonomous leasing.
            // Falling back to "the latest pipeline step" would let a stale reconnect hijack a
            // retried step that is currently running on another runner.
            if (request.StepExecutionId is not { } stepExecutionId
                || await stepExecutions.GetByIdAsync(stepExecutionId, ct) is not { } selectedStepExec
                || selectedStepExec.DeploymentExecutionId != job.DeploymentExecutionId
                || selectedStepExec.JobExecutionId != job.Id)
            {
                return ManagementApiValidation.ValidationError(
                    "stepExecutionId",
                    "A terminal step report must reference the step execution returned by the Running report.");
            }

            stepExec = selectedStepExec;

            stepExec.Status = status;
            // FinishedAt is set only for Succeeded, Failed or Cancelled. Any other non-Running
            // status keeps the previous value.
            stepExec.FinishedAt = status is DeploymentStatus.Succeeded or DeploymentStatus.Failed or DeploymentStatus.Cancelled
                ? now : stepExec.FinishedAt;
            // Re-mask the accumulated log before the terminal state is persisted.
            stepExec.Log = masker.MaskForPersistence(stepExec.Log ?? string.Empty);
            await stepExecutions.UpdateAsync(stepExec, ct);
        }

        // Cancel ids are computed after the write, so a Cancelled report for this job's step can
        // come back as a cancel for the job itself.
        var cancelIds = await ComputeCancelIdsForJobAsync(job, executions, stepExecutions, ct);
        return TypedResults.Ok(new RunnerStepStatusResponse(stepExec.Id, cancelIds));
    }

    /// <summary>Records a step's external release checkpoint against the runner's active job.</summary>
    internal static async Task<IResult> ReportExternalReleaseCheckpointAsync(
        Guid jobExecutionId, RunnerExternalReleaseCheckpointRequest request, ClaimsPrincipal user,
        IDeploymentJobExecutionRepository jobExecutions,
        IDeploymentStepExecutionRepository stepExecutions,
        IDeploymentExecutionRepository executions,
        ExternalReleaseCheckpointPersistence persistence,
        CancellationToken ct = default)
    {
        var (job, failure) = await RequireOwnedActiveJobAsync(jobExecutionId, user, jobExecutions, ct);
        if (failure is not null) return failure;

        // The step must belong to this exact runner-owned attempt's deployment; never let a
        // checkpoint land on some other runner's step.
        var step = await stepExecutions.GetByIdAsync(request.StepExecutionId, ct);
        if (step is null || step.DeploymentExecutionId != job.DeploymentExecutionId
            || step.JobExecutionId != job.Id)
            return TypedResults.BadRequest(new ApiMessage("External release checkpoint does not belong to the active runner job."));

        var execution = await executions.GetByIdAsync(job.DeploymentExecutionId, ct);
        if (execution is null) return TypedResults.NotFound();

        // Only InvalidOperationException is mapped to a 400 carrying its message. Other exceptions
        // propagate.
        try { await persistence.PersistAsync(execution, job.Id, step.Id, request.Checkpoint, ct); }
        catch (InvalidOperationException ex) { return TypedResults.BadRequest(new ApiMessage(ex.Message)); }

        var cancelIds = await ComputeCancelIdsForJobAsync(job, executions, stepExecutions, ct);
        return TypedResults.Ok(new RunnerEnvelopeResponse(cancelIds));
    }

    internal static async Task<IResult> AppendStepLogAsync(
        Guid jobExecutionId, RunnerStepLogRequest request, ClaimsPrincipal user,
        IDeploymentJobExecutionRepository jobExecutions,
        IDeploymentStepExecutionRepository stepExecutions,
        IDeploymentExecutionRepository executions, SecretMaskCache maskCache,
        CancellationToken ct = default)
    {
        var (job, failure) = await RequireOwnedActiveJobAsync(jobExecutionId, user, jobExecutions, ct);
        if (failure is not null)
            return failure;

        var stepExec = await stepExecutions.GetByIdAsync(request.StepExecutionId, ct);
        if (stepExec is null || stepExec.DeploymentExecutionId != job.DeploymentExecutionId
            || stepExec.JobExecutionId != job.Id)
        {
            return TypedResults.NotFound();
        }

        // An empty chunk skips the log write, but the lease is still renewed below, so an empty
        // post works as a keep-alive.
        if (!string.IsNullOrEmpty(request.Chunk))
        {
            var masker = await maskCache.GetOrLoadAsync(jobExecutionId, ct);
            stepExec.Log = masker.MaskForPersistence((stepExec.Log ?? string.Empty) + request.Chunk);
            await stepExecutions.UpdateAsync(stepExec, ct);
        }

        // A live log stream is the runner's most reliable liveness signal while it is busy —
        // the dedicated heartbeat loop can starve under sustained CPU load, so every chunk it
        // uploads also renews the job's lease. Renewal is scoped to the active runner owner and
        // stops once the job reaches a terminal state.
        await jobExecutions.RenewLeaseAsync(
            [job.Id], DateTimeOffset.UtcNow + JobScheduler.LeaseDuration, ct);

        var cancelIds = await ComputeCancelIdsForJobAsync(job, executions, stepExecutions, ct);
        return TypedResults.Ok(new RunnerEnvelopeResponse(cancelIds));
    }

    internal static async Task<IResult> CompleteJobAsync(
        Guid jobExecutionId, RunnerJobCompleteRequest request, ClaimsPrincipal user,
        IDeploymentJobExecutionRepository jobExecutions, SecretMaskCache maskCache,
        JobScheduler scheduler, CancellationToken ct = default)
    {
        var (job, failure) = await RequireOwnedActiveJobAsync(jobExecutionId, user, jobExecutions, ct);
        if (failure is not null)
            return failure;

        // WaitingApproval is accepted as a completion status but is not terminal. Any other
        // status, such as Running, is a validation error.
        if (!Enum.TryParse<JobExecutionStatus>(request.Status, ignoreCase: true, out var status)
            || status is not (JobExecutionStatus.Succeeded or JobExecutionStatus.Failed or JobExecutionStatus.Cancelled or JobExecutionStatus.WaitingApproval))
        {
            return ManagementApiValidation.ValidationError("status", "Job completion status must be Succeeded, Failed, Cancelled or WaitingApproval.");
        }

        var markFinished = status != JobExecutionStatus.WaitingApproval;

        // The runner may echo raw secret values in its failure message; scrub them before
        // persisting, same tripwire as the step-status endpoint.
        var error = (await maskCache.GetOrLoadAsync(jobExecutionId, ct)).MaskForPersistence(request.Error);

        // Atomic conditional update: only succeeds when the lease still belongs to this runner.
        // Without this the deployment roll-up below would see this job as terminal and could
        // move the deployment to Succeeded while a reassigned job is still running elsewhere.
        var wrote = await jobExecutions.TryCompleteAsync(
            job.Id, job.RunnerId!.Value, status, error, markFinished, DateTimeOffset.UtcNow, ct);
        // A rejected write leaves the mask cache and the deployment untouched.
        if (!wrote)
            return TypedResults.Conflict(new ApiMessage(
                "This job's lease expired or it was reassigned; the completion was rejected. Drop the local work."));

        // The job is terminal — its mask set is dead weight from here on. A job parked at
        // WaitingApproval keeps its mask set.
        if (markFinished)
            maskCache.Evict(job.Id);

        // Maintenance runs after the conditional write, so the roll-up sees this job's new status.
        await scheduler.RunMaintenanceAsync(job.DeploymentExecutionId, ct);
        // Completion is terminal — no new cancellations to deliver.
        return TypedResults.Ok(new RunnerEnvelopeResponse([]));
    }

    /// <summary>
    /// Lets the runner upload an artifact back to the server after a successful step.
    ///
    /// <para>Authorized like every other runner write: the bearer token resolves the
    /// runner, and the job execution must be owned by that runner and still claimed.
    /// The artifact is filed under the calling job's <c>JobKey</c> (not anything the
    /// runner sent) — that's the fromJob reference downstream jobs filter on, and
    /// trusting a caller-supplied value there would let one job masquerade as another's
    /// outputs. The file name is sanitised by the store, not the endpoint.</para>
    /// </summary>
    internal static async Task<IResult> UploadArtifactAsync(
        Guid jobExecutionId,
        [FromQuery] string name,
        HttpContext httpContext,
        ClaimsPrincipal user,
        IDeploymentJobExecutionRepository jobExecutions,
        IArtifactStore store,
        CancellationToken ct = default)
    {
        // Raise Kestrel's body cap for this request only (the runner route allows 1 GiB); the
        // per-file cap below still bounds what gets written to disk.
        if (httpContext.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } sizeFeature)
            sizeFeature.MaxRequestBodySize = MaxArtifactUploadBytes;

        // Header copy of the Content-Length is a necessary but not sufficient guard (a
        // chunked upload has no Content-Length); the store enforces the actual written
        // byte count as the runner streams it.
        if (httpContext.Request.ContentLength is { } declaredSize && declaredSize > MaxArtifactUploadBytes)
            return TypedResults.StatusCode(StatusCodes.Status413PayloadTooLarge);

        // Size limits are enforced before ownership is checked, so an oversized declared body is
        // rejected without a job lookup.
        var (job, failure) = await RequireOwnedActiveJobAsync(jobExecutionId, user, jobExecutions, ct);
        if (failure is not null)
            return failure;

        // Stream straight from the request to disk — never buffer the whole (potentially
        // large) artifact in memory, in either direction.
        var saved = await store.SaveStreamAsync(
            job.DeploymentExecutionId,
            job.JobKey,
            name,
            httpContext.Request.Body,
            ct);
        // The returned JobKey is the server's, the same value the file was stored under.
        return TypedResults.Ok(new ArtifactDto(saved.Name, saved.SizeBytes, saved.ModifiedAt, job.JobKey));
    }

    /// <summary>Hands the runner a presigned upload target for an artifact, filed under the
    /// calling job's <c>JobKey</c>. Returns 204 when the store cannot presign, so the runner
    /// falls back to the direct upload endpoint.</summary>
    internal static async Task<IResult> PresignArtifactUploadAsync(
        Guid jobExecutionId,
        [FromQuery] string name,
        ClaimsPrincipal user,
        IDeploymentJobExecutionRepository jobExecutions,
        IArtifactStore store,
        CancellationToken ct = default)
    {
        var (job, failure) = await RequireOwnedActiveJobAsync(jobExecutionId, user, jobExecutions, ct);
        if (failure is not null) return failure;

        // Both a store without presign support and a null presign result give 204, so the runner
        // treats them the same way.
        if (!store.SupportsPresignedUpload)
            return TypedResults.NoContent();

        var presigned = store.PresignUpload(job.DeploymentExecutionId, job.JobKey, name);
        if (presigned is null)
            return TypedResults.NoContent();

        return TypedResults.Ok(new RunnerPresignedUploadDto(presigned.Url, presigned.Method, presigned.Headers, presigned.Key));
    }

    /// <summary>The resolved input manifest for one of a deployment's pipelines — answers
    /// "which output(s) of a given job execution (deployment instance) will this pipeline
    /// use" for THIS job, nothing else (the isolation boundary: you can never list another
    /// deployment instance's files).</summary>
    internal static async Task<IResult> ListInputsAsync(
        Guid jobExecutionId,
        ClaimsPrincipal user,
        IDeploymentJobExecutionRepository jobExecutions,
        IArtifactStore store,
        ArtifactChainResolver resolver,
        CancellationToken ct = default)
    {
        var (job, failure) = await RequireOwnedActiveJobAsync(jobExecutionId, user, jobExecutions, ct);
        if (failure is not null) return failure;

        var manifest = new List<RunnerInputDto>();
        // Each declared input resolves its own producing execution, so inputs from different
        // upstream jobs may come from different executions.
        foreach (var input in JobGraphJson.ParseArtifactInputs(job.ArtifactInputsJson))
        {
            var executionId = await resolver.ResolveExecutionForJobAsync(
                job.DeploymentExecutionId, input.FromJob, ct);
            var artifacts = store.List(executionId, input.FromJob);
            // An empty or "*" input name means every artifact of that job. Otherwise names match
            // ignoring case.
            var matching = string.IsNullOrWhiteSpace(input.Name) || input.Name == "*"
                ? artifacts
                : [.. artifacts.Where(a => string.Equals(a.Name, input.Name, StringComparison.OrdinalIgnoreCase))];
            manifest.AddRange(matching.Select(a => new RunnerInputDto(input.FromJob, a.Name, a.SizeBytes)));
        }

        return TypedResults.Ok(manifest);
    }

    /// <summary>
    /// Hands one specific input artifact to the runner. The job owns its inputs explicitly
    /// (<c>ArtifactInputsJson</c>) — a file that exists in the workspace but isn't part of
    /// this job's declared input set is still a 404, exactly like "nothing is shared".
    /// </summary>
    internal static async Task<IResult> DownloadInputAsync(
        Guid jobExecutionId,
        string fromJobKey,
        string name,
        ClaimsPrincipal user,
        IDeploymentJobExecutionRepository jobExecutions,
        IArtifactStore store,
        ArtifactChainResolver resolver,
        CancellationToken ct = default)
    {
        var (job, failure) = await RequireOwnedActiveJobAsync(jobExecutionId, user, jobExecutions, ct);
        if (failure is not null) return failure;

        // Authorization: only declared inputs are handed out, nothing else's files.
        var declared = JobGraphJson.ParseArtifactInputs(job.ArtifactInputsJson);
        // FromJob must match ordinally (case-sensitive), while the artifact name matches ignoring
        // case, the same rules the manifest uses.
        if (!declared.Any(i => string.Equals(i.FromJob, fromJobKey, StringComparison.Ordinal)
                && (string.IsNullOrWhiteSpace(i.Name) || i.Name == "*" || string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase))))
            return TypedResults.NotFound();

        var executionId = await resolver.ResolveExecutionForJobAsync(
            job.DeploymentExecutionId, fromJobKey, ct);
        var download = await store.OpenDownloadAsync(executionId, fromJobKey, name, ct);
        return ArtifactDownloadResults.ToResult(download, name, ct);
    }

    /// <summary>Validates that this runner owns this (non-terminal) job execution, returning
    /// the job or a failure result. The ownership gate every mutation passes through first.</summary>
    private static async Task<(DeploymentJobExecution? Job, IResult? Failure)> RequireOwnedActiveJobAsync(
        Guid jobExecutionId, ClaimsPrincipal user, IDeploymentJobExecutionRepository jobExecutions,
        CancellationToken ct)
    {
        if (RunnerAuthentication.GetRunnerId(user) is not { } runnerId)
            return (null, TypedResults.Unauthorized());

        if (await jobExecutions.GetByIdAsync(jobExecutionId, ct) is not { } job)
            return (null, TypedResults.NotFound());

        // WaitingApproval still counts as owned, so a parked job can still be completed or
        // reported on by its runner.
        if (job.RunnerId != runnerId || job.Status is not (JobExecutionStatus.Assigned or JobExecutionStatus.Running or JobExecutionStatus.WaitingApproval))
            return (null, TypedResults.Conflict(new ApiMessage("This job no longer belongs to the calling runner (lease expired or job re-queued). Drop the local work.")));

        // A runner can only mutate a job whose lease hasn't lapsed. Once the server has
        // declared the lease dead (LeaseUntil - DateTimeOffset.UtcNow < 0), the orphan sweep may already have
        // handed this slice to another runner — letting the original through would
        // re-establish a mismatch the sweep just resolved. The runner is expected to
        // drop its local work and wait for the next heartbeat to reconcile.
        if (job.LeaseUntil is { } leaseUntil && leaseUntil < DateTimeOffset.UtcNow)
            return (null, TypedResults.Conflict(new ApiMessage("This job's lease has expired; it is being reassigned. Drop the local work.")));

        return (job, null);
    }

    /// <summary>Drain: a runner that renewed its lease gets a clean exit signal naming which
    /// of its active jobs nobody wants anymore (deployment cancelled). The runner stops those
    /// at its next step boundary and reports Cancelled.</summary>
    private static async Task<IReadOnlyList<Guid>> ComputeCancelIdsAsync(
        Guid runnerId,
        IReadOnlyList<Guid> reportedActiveJobIds,
        IDeploymentJobExecutionRepository jobExecutions,
        IDeploymentExecutionRepository executions,
        CancellationToken ct)
    {
        var cancelIds = new List<Guid>();

        // (A) Jobs the server still considers this runner's active — cancel the ones whose
        // deployment execution is now cancelled. Cache executions to avoid N+1 queries when
        // a runner holds several jobs for the same deployment.
        var active = await jobExecutions.GetActiveByRunnerAsync(runnerId, ct);
        // Each deployment execution is loaded at most once per call. For example, three jobs in
        // one deployment cost one lookup.
        var executionStatusCache = new Dictionary<Guid, DeploymentStatus>();
        foreach (var job in active)
        {
            if (!executionStatusCache.TryGetValue(job.DeploymentExecutionId, out var executionStatus))
            {
                var execution = await executions.GetByIdAsync(job.DeploymentExecutionId, ct);
                // A vanished execution is treated as cancelled — stop the job.
                executionStatus = execution?.Status ?? DeploymentStatus.Cancelled;
                executionStatusCache[job.DeploymentExecutionId] = executionStatus;
            }

            if (executionStatus == DeploymentStatus.Cancelled)
                cancelIds.Add(job.Id);
        }

        // (B) Ids the runner still believes are active but the server no longer owns for it
        // (lease lost, re-queued/reassigned, or deleted) — tell it to drop those.
        var activeIds = active.Select(j => j.Id).ToHashSet();
        // Part (A) only ever holds ids from the active set and part (B) only ids outside it, so
        // the two never overlap.
        cancelIds.AddRange(reportedActiveJobIds.Where(id => !activeIds.Contains(id)));

        // Distinct collapses duplicate ids the runner may have reported more than once.
        return cancelIds.Distinct().ToList();
    }

    /// <summary>Drain cancellation for the job's own deployment execution — the step-report
    /// path needs this so an in-flight step can stop at the next step boundary, even between
    /// heartbeats.</summary>
    private static async Task<IReadOnlyList<Guid>> ComputeCancelIdsForJobAsync(
        DeploymentJobExecution job,
        IDeploymentExecutionRepository executions,
        IDeploymentStepExecutionRepository stepExecutions,
        CancellationToken ct)
    {
        var execution = await executions.GetByIdAsync(job.DeploymentExecutionId, ct);
        // A missing execution cancels the job, the same rule as in ComputeCancelIdsAsync.
        if (execution is null || execution.Status == DeploymentStatus.Cancelled)
            return [job.Id];

        var stepExecs = await stepExecutions.GetByDeploymentAsync(job.DeploymentExecutionId, ct);
        // Only a cancelled slice of this job that finished at or after the job started counts.
        // Slices cancelled before this start are ignored, and a job with no StartedAt never
        // matches.
        var externallyClosed = stepExecs.Any(se =>
            se.JobExecutionId == job.Id && se.Status == DeploymentStatus.Cancelled
            && se.FinishedAt is { } finishedAt && job.StartedAt is { } startedAt && finishedAt >= startedAt);
        return externallyClosed ? [job.Id] : [];
    }

    // How long autonomous claim holds the HTTP request open when nothing is schedulable.
    private static readonly TimeSpan ClaimLongPollWindow = TimeSpan.FromSeconds(20);
}
