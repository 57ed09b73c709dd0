using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine.Notifications;
using BrinoRex.DeployCenter.Engine.Scheduling;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BrinoRex.DeployCenter.Engine.Workers;

/// <summary>
/// Closes running step slices that outlived their step's TimeoutMinutes: the slice is marked Cancelled with a
/// timeout line. Runners treat a slice closed this way as a cancel (remote runners through their cancel ids, the
/// embedded runner through its watcher) and fail the job. A job that outlived its own TimeoutMinutes is failed with a
/// timeout error and its running slices are closed the same way; maintenance then skips its dependents.
/// </summary>
public sealed class StepTimeoutMonitor(
    IDeploymentStepExecutionRepository stepExecutions,
    IDeploymentJobExecutionRepository jobExecutions,
    IPipelineStepRepository pipelineSteps,
    IDeploymentExecutionRepository executions,
    JobScheduler scheduler,
    ILogger<StepTimeoutMonitor> logger) : BackgroundService
{
    private static readonly TimeSpan SweepInterval = TimeSpan.FromSeconds(5);

    protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
        PollingLoop.RunAsync(ct => SweepAsync(DateTimeOffset.UtcNow, ct), SweepInterval, logger, "Step timeout sweep failed.", stoppingToken);

    /// <summary>Closes every running slice and fails every running job overdue at <paramref name="now"/>; returns how many.</summary>
    public async Task<int> SweepAsync(DateTimeOffset now, CancellationToken ct = default)
    {
        var closed = 0;
        foreach (var slice in await stepExecutions.GetRunningAsync(ct))
        {
            if (slice.StartedAt is not { } startedAt) continue;
            var step = await pipelineSteps.GetByIdAsync(slice.PipelineStepId, ct);
            if (step?.TimeoutMinutes is not > 0 || now - startedAt < TimeSpan.FromMinutes(step.TimeoutMinutes.Value)) continue;

            if (!await stepExecutions.TryCloseRunningAsync(slice.Id, DeploymentStatus.Cancelled, now, ct)) continue;
            await stepExecutions.AppendLogAsync(slice.Id, $"Step timed out after {step.TimeoutMinutes} minute(s) at {now:u}.\n", ct);
            closed++;
            logger.LogWarning("Step {StepName} of execution {ExecutionId} timed out.", step.Name, slice.DeploymentExecutionId);
            await NotifyTimeoutAsync(slice.DeploymentExecutionId, $"Step '{step.Name}' timed out after {step.TimeoutMinutes} minute(s).", now, ct);
        }

        foreach (var job in await jobExecutions.GetRunningWithTimeoutAsync(ct))
        {
            if (job.StartedAt is not { } startedAt || job.TimeoutMinutes is not > 0
                || now - startedAt < TimeSpan.FromMinutes(job.TimeoutMinutes.Value)) continue;
            job.Status = JobExecutionStatus.Failed;
            job.Error = $"Job '{job.Name}' timed out after {job.TimeoutMinutes} minute(s).";
            job.FinishedAt = now;
            job.LeaseUntil = null;
            if (!await jobExecutions.TryUpdateAsync(job, ct)) continue;
            foreach (var slice in (await stepExecutions.GetByDeploymentAsync(job.DeploymentExecutionId, ct))
                         .Where(s => s.JobExecutionId == job.Id && s.Status == DeploymentStatus.Running))
                if (await stepExecutions.TryCloseRunningAsync(slice.Id, DeploymentStatus.Cancelled, now, ct))
                    await stepExecutions.AppendLogAsync(slice.Id, job.Error + "\n", ct);
            closed++;
            logger.LogWarning("Job {JobKey} of execution {ExecutionId} timed out.", job.JobKey, job.DeploymentExecutionId);
            await NotifyTimeoutAsync(job.DeploymentExecutionId, job.Error, now, ct);
            await scheduler.RunMaintenanceAsync(job.DeploymentExecutionId, ct);
        }
        return closed;
    }

    private async Task NotifyTimeoutAsync(Guid executionId, string message, DateTimeOffset now, CancellationToken ct)
    {
        if (await executions.GetByIdAsync(executionId, ct) is { } execution)
            scheduler.Notify(new DeploymentEvent(execution.Id, execution.PipelineId, DeploymentEventKind.Timeout, execution.TriggeredBy, message, now));
    }
}
