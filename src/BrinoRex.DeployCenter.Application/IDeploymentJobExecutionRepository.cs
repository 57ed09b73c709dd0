using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IDeploymentJobExecutionRepository
{
    Task<DeploymentJobExecution?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<DeploymentJobExecution>> GetByExecutionAsync(Guid executionId, CancellationToken ct = default);
    /// <summary>Jobs leased to the runner and not finished: Assigned, Running, WaitingApproval.</summary>
    Task<IReadOnlyList<DeploymentJobExecution>> GetActiveByRunnerAsync(Guid runnerId, CancellationToken ct = default);
    /// <summary>Jobs that may be claimed: Pending or Queued, of executions not cancelled.</summary>
    Task<IReadOnlyList<DeploymentJobExecution>> GetClaimCandidatesAsync(CancellationToken ct = default);
    /// <summary>Assigned/Running jobs that have a TimeoutMinutes.</summary>
    Task<IReadOnlyList<DeploymentJobExecution>> GetRunningWithTimeoutAsync(CancellationToken ct = default);
    /// <summary>Assigned/Running jobs whose lease ended before <paramref name="now"/>.</summary>
    Task<IReadOnlyList<DeploymentJobExecution>> GetLeaseExpiredAsync(DateTimeOffset now, CancellationToken ct = default);
    /// <summary>Atomically releases a still-expired lease held by the runner: re-queue (Pending, no runner) or fail.</summary>
    Task<bool> TryReleaseExpiredLeaseAsync(Guid jobId, Guid runnerId, DateTimeOffset now, bool requeue, string? error, CancellationToken ct = default);
    Task AddRangeAsync(IEnumerable<DeploymentJobExecution> jobs, CancellationToken ct = default);
    /// <summary>Optimistic update: writes only when the row's Version is still the one read; bumps it. False when another writer won.</summary>
    Task<bool> TryUpdateAsync(DeploymentJobExecution job, CancellationToken ct = default);
    /// <summary>Atomically leases a Pending/Queued job to the runner.</summary>
    Task<bool> TryClaimAsync(Guid jobId, Guid runnerId, string runnerName, DateTimeOffset leaseUntil, DateTimeOffset now, CancellationToken ct = default);
    Task RenewLeaseAsync(IReadOnlyCollection<Guid> jobIds, DateTimeOffset leaseUntil, CancellationToken ct = default);
    /// <summary>Atomic completion by the owning runner of an active job whose lease is live.</summary>
    Task<bool> TryCompleteAsync(Guid jobId, Guid runnerId, JobExecutionStatus status, string? error, bool markFinished, DateTimeOffset now, CancellationToken ct = default);
}
