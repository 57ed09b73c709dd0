using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine.Handlers;
using BrinoRex.DeployCenter.Engine.Notifications;
using Microsoft.Extensions.Logging;

namespace BrinoRex.DeployCenter.Engine.Scheduling;

/// <summary>
/// Hands ready jobs to runners (embedded and remote) under a lease and rolls execution status up from the jobs.
/// Claims are single conditional updates, so two runners never get the same job.
/// </summary>
public sealed class JobScheduler(
    IDeploymentExecutionRepository executions,
    IDeploymentJobExecutionRepository jobExecutions,
    IPipelineStepRepository pipelineSteps,
    IDeploymentNotifier notifier,
    ILogger<JobScheduler> logger)
{
    /// <summary>How long a claim holds without a heartbeat, log chunk or step report from the runner.</summary>
    public static TimeSpan LeaseDuration { get; } = TimeSpan.FromSeconds(60);

    private static readonly DeploymentStatus[] OpenStatuses =
        [DeploymentStatus.Pending, DeploymentStatus.Queued, DeploymentStatus.Running, DeploymentStatus.WaitingForApproval];

    public static bool IsTerminal(DeploymentStatus status) =>
        status is DeploymentStatus.Succeeded or DeploymentStatus.Failed or DeploymentStatus.Cancelled;

    /// <summary>The job's steps in order: its own steps (all for the legacy default job), from StartFromStepOrder on.</summary>
    public static IReadOnlyList<PipelineStep> StepsForJob(DeploymentExecution execution, DeploymentJobExecution job, IReadOnlyList<PipelineStep> pipelineSteps) =>
        pipelineSteps
            .Where(s => job.PipelineJobId is null || s.JobId == job.PipelineJobId)
            .Where(s => execution.StartFromStepOrder is not { } from || s.Order >= from)
            .OrderBy(s => s.Order)
            .ToList();

    /// <summary>Leases up to min(freeSlots, slots - active) ready jobs the runner may run.</summary>
    public async Task<IReadOnlyList<JobClaim>> ClaimWithinCapacityAsync(RunnerIdentity runner, int freeSlots, int slots, CancellationToken ct = default)
    {
        // A job parked at an approval gate keeps its runner but holds no slot.
        var active = (await jobExecutions.GetActiveByRunnerAsync(runner.Id, ct)).Count(j => j.Status != JobExecutionStatus.WaitingApproval);
        var capacity = Math.Min(freeSlots, slots - active);
        if (capacity <= 0) return [];

        var candidates = await jobExecutions.GetClaimCandidatesAsync(ct);
        if (candidates.Count == 0) return [];

        var eligible = new List<(DeploymentExecution Execution, DeploymentJobExecution Job, IReadOnlyList<PipelineStep> Steps, int Preference)>();
        foreach (var group in candidates.GroupBy(j => j.DeploymentExecutionId))
        {
            var execution = await executions.GetByIdAsync(group.Key, ct);
            if (execution is null || IsTerminal(execution.Status) || !runner.MayRunPipeline(execution.PipelineId)) continue;
            var allJobs = await jobExecutions.GetByExecutionAsync(execution.Id, ct);
            var steps = await pipelineSteps.GetOrderedByPipelineAsync(execution.PipelineId, ct);
            foreach (var job in group)
            {
                if (!JobGraphOps.DependenciesSucceeded(job, allJobs)) continue;
                var jobSteps = StepsForJob(execution, job, steps);
                if (!IsEligible(runner, job, jobSteps)) continue;
                var preference = JobGraphJson.ParsePreferredLabels(job.PreferredLabelsJson)
                    .Count(label => runner.Capabilities.ContainsKey("label:" + label));
                eligible.Add((execution, job, jobSteps, preference));
            }
        }

        var claims = new List<JobClaim>();
        var now = DateTimeOffset.UtcNow;
        foreach (var (execution, job, steps, _) in eligible
                     .OrderByDescending(e => e.Job.Priority).ThenByDescending(e => e.Preference)
                     .ThenBy(e => e.Execution.CreatedAt).ThenBy(e => e.Job.Order))
        {
            if (claims.Count >= capacity) break;
            var leaseUntil = now + LeaseDuration;
            if (!await jobExecutions.TryClaimAsync(job.Id, runner.Id, runner.Name, leaseUntil, now, ct)) continue;
            var claimed = await jobExecutions.GetByIdAsync(job.Id, ct) ?? job;
            claims.Add(new JobClaim(execution, claimed, steps));
            logger.LogInformation("Job {JobKey} of execution {ExecutionId} leased to runner {Runner}.", job.JobKey, execution.Id, runner.Name);
        }
        return claims;
    }

    /// <summary>Same eligibility rules the execution details report as scheduling blockers.</summary>
    public static bool IsEligible(RunnerIdentity runner, DeploymentJobExecution job, IReadOnlyList<PipelineStep> jobSteps) =>
        RunnerCapabilityMatcher.Matches(job.RequirementsJson, runner.Capabilities)
        && (!JobSecretTransportPolicy.RequiresSecureRunnerTransport(jobSteps) || RunnerTransportSecurity.IsSecure(runner.Capabilities))
        && (!jobSteps.Any(s => DeploymentStrategyHandlerBase.IsStrategyHandler(s.HandlerType)) || runner.Capabilities.ContainsKey("label:embedded"));

    /// <summary>
    /// Skips dependents of failed jobs, then rolls the execution status up from its jobs (start and finish times,
    /// notifications). A cancelled execution stays cancelled; its jobs that never started are cancelled.
    /// </summary>
    public async Task RunMaintenanceAsync(Guid executionId, CancellationToken ct = default)
    {
        var execution = await executions.GetByIdAsync(executionId, ct);
        if (execution is null) return;
        var jobs = await jobExecutions.GetByExecutionAsync(executionId, ct);
        var now = DateTimeOffset.UtcNow;

        if (execution.Status == DeploymentStatus.Cancelled)
        {
            foreach (var job in jobs.Where(j => j.Status is JobExecutionStatus.Pending or JobExecutionStatus.Queued or JobExecutionStatus.WaitingApproval))
            {
                job.Status = JobExecutionStatus.Cancelled;
                job.FinishedAt = now;
                job.LeaseUntil = null;
                await jobExecutions.TryUpdateAsync(job, ct);
            }
            return;
        }
        if (IsTerminal(execution.Status)) return;

        foreach (var skipped in JobGraphOps.PropagateSkips(jobs, now).ToList())
            await jobExecutions.TryUpdateAsync(skipped, ct);

        var status = JobGraphStatusEvaluator.Evaluate(jobs);
        if (status == execution.Status) return;
        var startedAt = status is DeploymentStatus.Pending or DeploymentStatus.Queued ? (DateTimeOffset?)null : now;
        var finishedAt = IsTerminal(status) ? now : (DateTimeOffset?)null;
        if (!await executions.TryTransitionAsync(executionId, OpenStatuses, status, startedAt, finishedAt, ct)) return;

        logger.LogInformation("Execution {ExecutionId}: {From} -> {To}.", executionId, execution.Status, status);
        var kind = status switch
        {
            DeploymentStatus.Succeeded => DeploymentEventKind.Succeeded,
            DeploymentStatus.Failed => DeploymentEventKind.Failed,
            DeploymentStatus.WaitingForApproval => DeploymentEventKind.WaitingApproval,
            _ => (DeploymentEventKind?)null
        };
        if (kind is { } k)
        {
            var message = k == DeploymentEventKind.Failed
                ? jobs.Select(j => j.Error).FirstOrDefault(e => !string.IsNullOrEmpty(e))
                : null;
            Notify(new DeploymentEvent(executionId, execution.PipelineId, k, execution.TriggeredBy, message, now));
        }
    }

    /// <summary>Sends a deployment notification in the background (the notifier never throws).</summary>
    public void Notify(DeploymentEvent evt) => _ = Task.Run(() => notifier.NotifyAsync(evt, CancellationToken.None));
}
