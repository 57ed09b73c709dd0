using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine.Scheduling;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BrinoRex.DeployCenter.Engine.Workers;

/// <summary>
/// Reconciles jobs whose runner lease ran out (the runner stopped heartbeating and logging): the job is
/// re-queued when its pipeline job allows <c>RetryOnRunnerLoss</c> (its running step slices go back to
/// Pending, so the next runner reuses them), otherwise it fails. Each release is one conditional update,
/// so a lease renewed meanwhile is left alone.
/// </summary>
public sealed class RunnerLeaseMonitor(
    IDeploymentJobExecutionRepository jobExecutions,
    IDeploymentStepExecutionRepository stepExecutions,
    JobScheduler scheduler,
    ILogger<RunnerLeaseMonitor> logger) : BackgroundService
{
    private static readonly TimeSpan SweepInterval = TimeSpan.FromSeconds(5);

    protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
        PollingLoop.RunAsync(SweepAsync, SweepInterval, logger, "Runner lease sweep failed.", stoppingToken);

    internal async Task SweepAsync(CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var job in await jobExecutions.GetLeaseExpiredAsync(now, ct))
        {
            var requeue = job.RetryOnRunnerLoss;
            var error = requeue ? null : $"Runner '{job.RunnerName}' stopped reporting; its lease expired.";
            if (!await jobExecutions.TryReleaseExpiredLeaseAsync(job.Id, job.RunnerId!.Value, now, requeue, error, ct))
                continue;

            logger.LogWarning("Lease of job {JobId} on runner {Runner} expired; job {Outcome}.",
                job.Id, job.RunnerName, requeue ? "re-queued" : "failed");

            foreach (var slice in (await stepExecutions.GetByDeploymentAsync(job.DeploymentExecutionId, ct))
                         .Where(se => se.JobExecutionId == job.Id && se.Status == DeploymentStatus.Running))
            {
                slice.Status = requeue ? DeploymentStatus.Pending : DeploymentStatus.Failed;
                slice.FinishedAt = requeue ? null : now;
                slice.Log = (slice.Log ?? string.Empty) + $"Runner '{job.RunnerName}' lease expired at {now:u}.\n";
                await stepExecutions.UpdateAsync(slice, ct);
            }

            await scheduler.RunMaintenanceAsync(job.DeploymentExecutionId, ct);
        }
    }
}
