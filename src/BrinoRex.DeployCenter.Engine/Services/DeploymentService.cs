/*
 * Creates deployment executions with their planned job rows, and cancels executions. Every path
 * that creates an execution goes through StartAsync. StartAsync refuses a disabled pipeline,
 * stores the execution and its jobs, and runs the scheduler's maintenance so the status is rolled
 * up from the jobs before the execution is returned. A trigger plans from the pipeline's jobs. The
 * three retries need a finished source execution and create a new execution linked to it. A cancel
 * is a conditional status transition, followed by closing the approval gates, one maintenance pass
 * and a background notification.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine.Notifications;
using BrinoRex.DeployCenter.Engine.Scheduling;

namespace BrinoRex.DeployCenter.Engine.Services;

/// <summary>Starts executions (trigger and the three retries) and cancels them; runners pick the planned jobs up.</summary>
public sealed class DeploymentService(
    IPipelineRepository pipelines,
    IPipelineJobRepository pipelineJobs,
    IPipelineStepRepository pipelineSteps,
    IDeploymentExecutionRepository executions,
    IDeploymentJobExecutionRepository jobExecutions,
    IDeploymentStepExecutionRepository stepExecutions,
    JobPlanner planner,
    JobScheduler scheduler) : IDeploymentService
{
    /// <summary>
    /// These are the statuses a cancel may start from. A terminal execution fails the transition.
    /// </summary>
    private static readonly DeploymentStatus[] Cancellable =
        [DeploymentStatus.Pending, DeploymentStatus.Queued, DeploymentStatus.Running, DeploymentStatus.WaitingForApproval];

    public async Task<DeploymentExecution> TriggerDeploymentAsync(TriggerDeploymentRequest request, CancellationToken ct = default)
    {
        var pipeline = await pipelines.GetByIdAsync(request.PipelineId, ct)
            ?? throw new InvalidOperationException($"Pipeline '{request.PipelineId}' was not found.");
        // A key that was already used on this pipeline returns the earlier execution unchanged.
        // This happens before the tag policy runs, so a repeated delivery never creates a second
        // run.
        if (!string.IsNullOrEmpty(request.IdempotencyKey)
            && await executions.GetByIdempotencyKeyAsync(pipeline.Id, request.IdempotencyKey, ct) is { } existing)
            return existing;
        // Release-tag policy: only a delivery whose signature was verified may deploy a tag.
        if (request.TriggerKind != "manual"
            && request.TriggerRef?.StartsWith("refs/tags/", StringComparison.Ordinal) == true
            && !request.SignatureVerified)
            throw new ReleaseTagTriggerPolicyException("A release tag can only be deployed by a signature-verified trigger.");

        var now = DateTimeOffset.UtcNow;
        // TriggeredBy falls back to the trigger kind when no caller name is given. A blank
        // TriggeredBy with kind 'manual' stores 'manual'.
        var execution = new DeploymentExecution
        {
            Id = Guid.NewGuid(),
            PipelineId = pipeline.Id,
            Status = DeploymentStatus.Pending,
            TriggeredBy = string.IsNullOrWhiteSpace(request.TriggeredBy) ? request.TriggerKind : request.TriggeredBy.Trim(),
            Note = request.Note,
            TriggerKind = request.TriggerKind,
            TriggerRef = request.TriggerRef,
            TriggerCommitSha = request.TriggerCommitSha,
            TriggerEvent = request.TriggerEvent,
            IdempotencyKey = request.IdempotencyKey,
            CreatedAt = now
        };
        // The jobs are planned before StartAsync runs. The disabled-pipeline check therefore comes
        // after planning but before anything is stored.
        return await StartAsync(execution, planner.Plan(execution, await pipelineJobs.GetByPipelineAsync(pipeline.Id, ct), now), ct);
    }

    public Task<IReadOnlyList<DeploymentExecution>> GetRecentExecutionsAsync(int limit, CancellationToken ct = default) =>
        executions.GetRecentAsync(limit, ct);

    public Task<IReadOnlyList<DeploymentExecution>> GetRecentExecutionsByPipelineAsync(Guid pipelineId, int limit, CancellationToken ct = default) =>
        executions.GetRecentByPipelineAsync(pipelineId, limit, ct);

    public async Task<bool> CancelDeploymentAsync(Guid executionId, CancellationToken ct = default)
    {
        var execution = await executions.GetByIdAsync(executionId, ct);
        var now = DateTimeOffset.UtcNow;
        // The conditional transition alone decides the result. A missing execution, or one that is
        // already finished or cancelled, returns false, and nothing else is touched.
        if (execution is null || !await executions.TryTransitionAsync(executionId, Cancellable, DeploymentStatus.Cancelled, null, now, ct))
            return false;
        // A gate waiting for approval is closed; running steps are stopped by their runner.
        foreach (var gate in (await stepExecutions.GetByDeploymentAsync(executionId, ct)).Where(s => s.Status == DeploymentStatus.WaitingForApproval))
        {
            // These gate step rows are closed here. The maintenance call below sees the execution
            // as Cancelled and cancels the job rows that never started.
            gate.Status = DeploymentStatus.Cancelled;
            gate.FinishedAt = now;
            await stepExecutions.UpdateAsync(gate, ct);
        }
        await scheduler.RunMaintenanceAsync(executionId, ct);
        // The Cancelled event is sent here because maintenance returns early for a cancelled
        // execution and sends no notification for it.
        scheduler.Notify(new DeploymentEvent(executionId, execution.PipelineId, DeploymentEventKind.Cancelled, execution.TriggeredBy, null, now));
        return true;
    }

    public async Task<DeploymentExecution> RetryDeploymentAsync(Guid executionId, string triggeredBy, string? note = null, CancellationToken cancellationToken = default)
    {
        // The source must be finished. The new run is planned from the pipeline's current jobs,
        // with no start step.
        var source = await RequireFinishedAsync(executionId, cancellationToken);
        var retry = NewRetry(source, triggeredBy, note ?? $"Retry of {source.Id}.");
        return await StartAsync(retry, planner.Plan(retry, await pipelineJobs.GetByPipelineAsync(source.PipelineId, cancellationToken), retry.CreatedAt), cancellationToken);
    }

    public async Task<DeploymentExecution> RetryFromStepAsync(Guid executionId, int order, string triggeredBy, string? note = null, CancellationToken cancellationToken = default)
    {
        var source = await RequireFinishedAsync(executionId, cancellationToken);
        // The order must match one of the pipeline's steps. The retry is then planned from an
        // empty job list. StepsForJob later drops every step below StartFromStepOrder.
        if (!(await pipelineSteps.GetOrderedByPipelineAsync(source.PipelineId, cancellationToken)).Any(s => s.Order == order))
            throw new InvalidOperationException($"The pipeline has no step with order {order}.");
        var retry = NewRetry(source, triggeredBy, note ?? $"Retry of {source.Id} from step {order}.");
        retry.StartFromStepOrder = order;
        return await StartAsync(retry, planner.Plan(retry, [], retry.CreatedAt), cancellationToken);
    }

    public async Task<DeploymentExecution> RetryFailedJobsAsync(Guid executionId, string triggeredBy, string? note = null, CancellationToken cancellationToken = default)
    {
        var source = await RequireFinishedAsync(executionId, cancellationToken);
        var sourceJobs = await jobExecutions.GetByExecutionAsync(executionId, cancellationToken);
        // Any status other than Succeeded counts as retryable. A source whose jobs all succeeded
        // is refused. The source's StartFromStepOrder is copied so the retry keeps the same step
        // window.
        if (!sourceJobs.Any(j => j.Status != JobExecutionStatus.Succeeded))
            throw new InvalidOperationException("The execution has no failed, cancelled or skipped jobs to retry.");
        var retry = NewRetry(source, triggeredBy, note ?? $"Retry of the failed jobs of {source.Id}.");
        retry.StartFromStepOrder = source.StartFromStepOrder;
        var now = retry.CreatedAt;
        var jobs = sourceJobs.Select(job =>
        {
            // Every source job is replanned under the new execution id. Jobs that did not succeed
            // stay as planned; succeeded ones take over their result below.
            var copy = planner.Replan(job, retry.Id, now);
            if (job.Status != JobExecutionStatus.Succeeded) return copy;
            // A succeeded job is carried over, pointing at the run that holds its artifacts.
            copy.Status = JobExecutionStatus.Succeeded;
            // The link follows a carry-over chain back to its start. If the source job was itself
            // carried over from job X, the copy points at X, not at the job in between.
            copy.SourceJobExecutionId = job.SourceJobExecutionId ?? job.Id;
            copy.RunnerId = job.RunnerId;
            copy.RunnerName = job.RunnerName;
            copy.Attempt = job.Attempt;
            copy.StartedAt = job.StartedAt;
            copy.FinishedAt = job.FinishedAt;
            return copy;
        }).ToList();
        return await StartAsync(retry, jobs, cancellationToken);
    }

    /// <summary>
    /// Only a Succeeded, Failed or Cancelled execution may be retried. A missing execution or any
    /// other status throws.
    /// </summary>
    private async Task<DeploymentExecution> RequireFinishedAsync(Guid executionId, CancellationToken ct)
    {
        var source = await executions.GetByIdAsync(executionId, ct)
            ?? throw new InvalidOperationException("The execution was not found.");
        if (!JobScheduler.IsTerminal(source.Status))
            throw new InvalidOperationException($"Only finished executions can be retried (current status: {source.Status}).");
        return source;
    }

    /// <summary>
    /// RootExecutionId keeps the first execution of a retry chain: retrying R2, whose root is R1,
    /// gives a new run with root R1 and parent R2. StartFromStepOrder and IdempotencyKey are not
    /// copied. Callers set StartFromStepOrder when they need it.
    /// </summary>
    private static DeploymentExecution NewRetry(DeploymentExecution source, string triggeredBy, string note) => new()
    {
        Id = Guid.NewGuid(),
        PipelineId = source.PipelineId,
        Status = DeploymentStatus.Pending,
        TriggeredBy = triggeredBy,
        Note = note,
        TriggerKind = "retry",
        TriggerRef = source.TriggerRef,
        TriggerCommitSha = source.TriggerCommitSha,
        TriggerEvent = source.TriggerEvent,
        CreatedAt = DateTimeOffset.UtcNow,
        RootExecutionId = source.RootExecutionId ?? source.Id,
        ParentExecutionId = source.Id
    };

    /// <summary>
    /// The execution row is added before its job rows. Maintenance runs only after both exist, so
    /// the rollup sees every job. The execution is read again at the end because maintenance may
    /// have changed its status.
    /// </summary>
    private async Task<DeploymentExecution> StartAsync(DeploymentExecution execution, IReadOnlyList<DeploymentJobExecution> jobs, CancellationToken ct)
    {
        if (await pipelines.GetByIdAsync(execution.PipelineId, ct) is { IsEnabled: false } disabled)
            throw new InvalidOperationException($"Pipeline '{disabled.Name}' is disabled.");
        await executions.AddAsync(execution, ct);
        await jobExecutions.AddRangeAsync(jobs, ct);
        await scheduler.RunMaintenanceAsync(execution.Id, ct);
        return await executions.GetByIdAsync(execution.Id, ct) ?? execution;
    }
}
