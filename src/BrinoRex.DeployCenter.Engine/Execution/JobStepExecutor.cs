/*
 * Runs a claimed job's steps in order inside a work directory for that execution and job, skips
 * steps whose latest slice already succeeded, and stops at the first step that does not succeed.
 * RunAsync stages the input artifacts and calls RunStepAsync for each step. RunStepAsync opens a
 * slice with StartSliceAsync, runs the handler under a linked token and closes the slice with
 * FinishSliceAsync. WatchAsync runs beside each handler and is the only thing that cancels the
 * step on outside events. One masker from the loaded environment masks every log line and error,
 * and SecretMaskCache shares it with other code.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine.ArtifactStorage;
using BrinoRex.DeployCenter.Engine.Handlers;
using BrinoRex.DeployCenter.Engine.Scheduling;
using Microsoft.Extensions.Logging;

namespace BrinoRex.DeployCenter.Engine.Execution;

/// <summary>
/// Runs one claimed job on the embedded runner: each step gets a slice (step execution) with a masked log, its
/// handler runs with the step timeout, and the job is completed through the same conditional update remote runners
/// use. A <c>manual.approval</c> step parks the job at WaitingApproval. Cancelling the execution, or a step closed
/// from outside (step timeout monitor), cancels the running handler.
/// </summary>
public sealed class JobStepExecutor(
    IServiceProvider services,
    IDeploymentExecutionRepository executions,
    IDeploymentJobExecutionRepository jobExecutions,
    IDeploymentStepExecutionRepository stepExecutions,
    ExecutionEnvironmentContextLoader contextLoader,
    SecretMaskCache maskCache,
    IDeploymentHandlerRegistry handlers,
    ArtifactChainResolver artifacts,
    JobScheduler scheduler,
    EmbeddedRunnerOptions options,
    ILogger<JobStepExecutor> logger)
{
    /// <summary>
    /// Compared case-insensitively with the step's handler type; such a step never resolves or runs
    /// a handler.
    /// </summary>
    private const string ManualApprovalType = "manual.approval";
    /// <summary>
    /// Poll period of WatchAsync, so an outside cancellation or close is noticed about one second
    /// later, plus repository time.
    /// </summary>
    private static readonly TimeSpan WatchInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// If an exception is thrown after stoppingToken is cancelled, it is not caught here or in
    /// RunStepAsync, so the completion and cleanup below do not run for that job.
    /// </summary>
    public async Task RunAsync(JobClaim claim, RunnerIdentity runner, CancellationToken stoppingToken)
    {
        var (execution, job) = (claim.Execution, claim.Job);
        var environment = await contextLoader.LoadAsync(execution.PipelineId, execution, claim.Steps, stoppingToken);
        var masker = environment.Masker;
        maskCache.Remember(job.Id, masker);
        // The path is WorkRoot/<execution id as 32 hex digits without hyphens>/<job key>. It
        // depends only on these two values, so every run of the same job uses the same folder.
        var workDirectory = Path.Combine(options.WorkRoot, execution.Id.ToString("N"), job.JobKey);
        Directory.CreateDirectory(workDirectory);

        // For each step of this job, only the newest slice counts, ordered by StartedAt, then
        // FinishedAt, then MinValue. For example, a Succeeded slice started at 10:00 and a Failed
        // one started at 10:05 mean the step runs again.
        var previous = await stepExecutions.GetByDeploymentAsync(execution.Id, stoppingToken);
        var succeeded = previous.Where(s => s.JobExecutionId == job.Id).GroupBy(s => s.PipelineStepId)
            .Where(g => g.OrderByDescending(s => s.StartedAt ?? s.FinishedAt ?? DateTimeOffset.MinValue).First().Status == DeploymentStatus.Succeeded)
            .Select(g => g.Key).ToHashSet();

        // Stays Succeeded when every step is skipped or the job has no steps.
        var outcome = JobExecutionStatus.Succeeded;
        string? error = null;
        try
        {
            // Inputs are staged before any step runs; a failure here is handled by the catch below
            // as a job failure.
            await artifacts.StageInputsAsync(job, workDirectory, stoppingToken);

            foreach (var step in claim.Steps)
            {
                if (succeeded.Contains(step.Id)) continue;
                var (status, stepError) = await RunStepAsync(execution, job, step, environment, workDirectory, runner, stoppingToken);
                // Parks the job; the steps after the approval step are not run in this pass.
                if (status == DeploymentStatus.WaitingForApproval) { outcome = JobExecutionStatus.WaitingApproval; break; }
                if (status == DeploymentStatus.Succeeded) continue;
                // A Cancelled step makes the job Cancelled only when the execution itself is
                // cancelled or gone; otherwise, for example a slice closed as Cancelled by the
                // server, the job is Failed.
                outcome = status == DeploymentStatus.Cancelled && await IsExecutionCancelledAsync(execution.Id)
                    ? JobExecutionStatus.Cancelled
                    : JobExecutionStatus.Failed;
                // The fallback text uses the lower-cased status, for example "Step 'Deploy'
                // failed.".
                error = stepError ?? $"Step '{step.Name}' {status.ToString().ToLowerInvariant()}.";
                break;
            }
        }
        catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
        {
            // Covers failures outside a handler, such as staging. The message is masked because it
            // is persisted as the job error.
            logger.LogError(ex, "Job {JobId} failed outside its steps.", job.Id);
            (outcome, error) = (JobExecutionStatus.Failed, masker.Mask(ex.Message));
        }

        var parked = outcome == JobExecutionStatus.WaitingApproval;
        // Refreshes the lease right before the conditional completion. CancellationToken.None lets
        // this final bookkeeping proceed even if shutdown is requested after the steps ended.
        await jobExecutions.RenewLeaseAsync([job.Id], DateTimeOffset.UtcNow + JobScheduler.LeaseDuration, CancellationToken.None);
        // A rejected completion is only logged, and cleanup and maintenance still follow.
        if (!await jobExecutions.TryCompleteAsync(job.Id, runner.Id, outcome, masker.MaskForPersistence(error), !parked, DateTimeOffset.UtcNow, CancellationToken.None))
            logger.LogWarning("Completion of job {JobId} was rejected (lease lost or job reassigned).", job.Id);
        // A parked job keeps its cached masker and its work directory for the next run of the same
        // job.
        if (!parked)
        {
            maskCache.Evict(job.Id);
            // Only IO and access errors are ignored, so a locked file leaves the folder behind
            // without failing the job.
            try { Directory.Delete(workDirectory, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        await scheduler.RunMaintenanceAsync(execution.Id, CancellationToken.None);
    }

    /// <summary>
    /// Returns the step's final status and its error text, already masked.
    /// </summary>
    private async Task<(DeploymentStatus Status, string? Error)> RunStepAsync(
        DeploymentExecution execution, DeploymentJobExecution job, PipelineStep step, ExecutionEnvironmentContext environment,
        string workDirectory, RunnerIdentity runner, CancellationToken stoppingToken)
    {
        var masker = environment.Masker;
        var now = DateTimeOffset.UtcNow;
        var slice = await StartSliceAsync(execution, job, step, runner, now, stoppingToken);
        // The first step that actually runs moves an Assigned job to Running. Maintenance runs
        // only when that update is accepted.
        if (job.Status == JobExecutionStatus.Assigned)
        {
            job.Status = JobExecutionStatus.Running;
            job.StartedAt ??= now;
            if (await jobExecutions.TryUpdateAsync(job, stoppingToken))
                await scheduler.RunMaintenanceAsync(execution.Id, stoppingToken);
        }

        // Every log line is masked before it is stored. The token argument is ignored, so log
        // writes still happen after a cancellation.
        Task Append(string text, CancellationToken ct) => stepExecutions.AppendLogAsync(slice.Id, masker.Mask(text), CancellationToken.None);

        // The approval slice is finished with a null FinishedAt, so it stays open in
        // WaitingForApproval and gets no timeout or watcher.
        if (string.Equals(step.HandlerType, ManualApprovalType, StringComparison.OrdinalIgnoreCase))
        {
            await Append($"Waiting for approval since {now:u}.\n", stoppingToken);
            await FinishSliceAsync(slice.Id, DeploymentStatus.WaitingForApproval, null, masker);
            return (DeploymentStatus.WaitingForApproval, null);
        }

        // A null, zero or negative TimeoutMinutes means no timeout; 15 gives CancelAfter(15
        // minutes).
        var timeout = step.TimeoutMinutes is > 0 ? TimeSpan.FromMinutes(step.TimeoutMinutes.Value) : (TimeSpan?)null;
        // Linked to shutdown, so shutdown cancels the handler too, while the timeout and the
        // watcher cancel only this step.
        using var stepCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        if (timeout is { } t) stepCts.CancelAfter(t);
        // A separate source stops the watcher in the finally block without cancelling the step
        // token.
        using var watchCts = new CancellationTokenSource();
        var watcher = WatchAsync(execution.Id, job.Id, slice.Id, stepCts, watchCts.Token);

        var handler = handlers.Resolve(services, step.HandlerType);
        DeploymentStatus status;
        string? error = null;
        try
        {
            if (handler is null)
                (status, error) = (DeploymentStatus.Failed, $"Unknown handler type '{step.HandlerType}'.");
            else
            {
                var context = new HandlerExecutionContext
                {
                    Execution = execution,
                    Job = job,
                    Step = step,
                    StepExecution = slice,
                    ConfigJson = environment.ResolveStep(step).HandlerConfigJson,
                    WorkDirectory = workDirectory,
                    Services = services,
                    Mask = masker.Mask,
                    AppendLogAsync = Append
                };
                // The handler sees only the step token; a Success result maps to Succeeded, and a
                // failure without text gets a default message.
                var result = await handler.ExecuteAsync(context, stepCts.Token);
                (status, error) = result.Success ? (DeploymentStatus.Succeeded, null) : (DeploymentStatus.Failed, result.Error ?? "The step failed.");
            }
        }
        catch (OperationCanceledException) when (stepCts.IsCancellationRequested && !stoppingToken.IsCancellationRequested)
        {
            // The cause is checked in order: a cancelled execution, then a slice the server
            // already finished (its status is kept), else a timeout. For example, TimeoutMinutes 5
            // gives "timed out after 5 minute(s)".
            if (await IsExecutionCancelledAsync(execution.Id))
                (status, error) = (DeploymentStatus.Cancelled, "The deployment was cancelled.");
            else if (await stepExecutions.GetByIdAsync(slice.Id, CancellationToken.None) is { FinishedAt: not null } closed)
                (status, error) = (closed.Status, $"Step '{step.Name}' was closed ({closed.Status}) by the server.");
            else
                (status, error) = (DeploymentStatus.Failed, $"Step '{step.Name}' timed out after {step.TimeoutMinutes} minute(s).");
        }
        catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
        {
            (status, error) = (DeploymentStatus.Failed, ex.Message);
        }
        finally
        {
            // The watcher is stopped and awaited before the slice is finished, so it can no longer
            // renew the lease or cancel anything once the step's result is written.
            watchCts.Cancel();
            await watcher;
        }

        // Masked again before the error is appended to the log and returned.
        error = masker.MaskForPersistence(error);
        if (error is not null) await Append(error + "\n", CancellationToken.None);
        // FinishSliceAsync keeps a status the server has already set on the slice.
        await FinishSliceAsync(slice.Id, status, DateTimeOffset.UtcNow, masker);
        return (status, error);
    }

    private async Task<DeploymentStepExecution> StartSliceAsync(
        DeploymentExecution execution, DeploymentJobExecution job, PipelineStep step, RunnerIdentity runner, DateTimeOffset now, CancellationToken ct)
    {
        // A job re-queued after runner loss reuses its Pending slice instead of stacking a duplicate.
        var pending = (await stepExecutions.GetByDeploymentAsync(execution.Id, ct))
            .FirstOrDefault(s => s.JobExecutionId == job.Id && s.PipelineStepId == step.Id && s.Status == DeploymentStatus.Pending);
        // The reused slice is reset to Running with new times and gets a retry line in its
        // existing log.
        if (pending is not null)
        {
            pending.Status = DeploymentStatus.Running;
            pending.StartedAt = now;
            pending.FinishedAt = null;
            await stepExecutions.UpdateAsync(pending, ct);
            await stepExecutions.AppendLogAsync(pending.Id, $"Step retry started at {now:u} on runner '{runner.Name}'.\n", ct);
            return pending;
        }
        // A new slice starts Running, and its log opens with the start line.
        var slice = new DeploymentStepExecution
        {
            Id = Guid.NewGuid(),
            DeploymentExecutionId = execution.Id,
            JobExecutionId = job.Id,
            PipelineStepId = step.Id,
            Order = step.Order,
            Status = DeploymentStatus.Running,
            StartedAt = now,
            Log = $"Step started at {now:u} on runner '{runner.Name}'.\n"
        };
        await stepExecutions.AddAsync(slice, ct);
        return slice;
    }

    /// <summary>Sets the slice's final status unless the server already closed it; re-masks the whole log.</summary>
    private async Task FinishSliceAsync(Guid sliceId, DeploymentStatus status, DateTimeOffset? finishedAt, SecretMasker masker)
    {
        // Re-read fresh so that a close made from outside since the step began is seen. A missing
        // slice is left alone.
        var slice = await stepExecutions.GetByIdAsync(sliceId, CancellationToken.None);
        if (slice is null) return;
        // A slice already finished from outside keeps its status and time, and only its log is
        // re-masked.
        if (slice.FinishedAt is null)
        {
            slice.Status = status;
            slice.FinishedAt = finishedAt;
        }
        slice.Log = masker.MaskForPersistence(slice.Log ?? string.Empty);
        await stepExecutions.UpdateAsync(slice, CancellationToken.None);
    }

    /// <summary>Keeps the lease alive and cancels the step when the execution is cancelled or the slice closed from outside.</summary>
    private async Task WatchAsync(Guid executionId, Guid jobId, Guid sliceId, CancellationTokenSource stepCts, CancellationToken stop)
    {
        // The delay comes first, so the first check happens one interval after the handler starts.
        while (!stop.IsCancellationRequested)
        {
            try { await Task.Delay(WatchInterval, stop); }
            catch (OperationCanceledException) { return; }
            // Errors other than cancellation are logged, and polling continues on the next tick.
            try
            {
                await jobExecutions.RenewLeaseAsync([jobId], DateTimeOffset.UtcNow + JobScheduler.LeaseDuration, stop);
                var slice = await stepExecutions.GetByIdAsync(sliceId, stop);
                // A missing slice is treated like a closed one and cancels the step.
                if (await IsExecutionCancelledAsync(executionId) || slice is null || slice.FinishedAt is not null)
                {
                    await stepCts.CancelAsync();
                    return;
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { logger.LogWarning(ex, "Watching job {JobId} failed.", jobId); }
        }
    }

    /// <summary>
    /// A missing execution counts as cancelled. CancellationToken.None means the check still runs
    /// during shutdown.
    /// </summary>
    private async Task<bool> IsExecutionCancelledAsync(Guid executionId) =>
        (await executions.GetByIdAsync(executionId, CancellationToken.None))?.Status is null or DeploymentStatus.Cancelled;
}
