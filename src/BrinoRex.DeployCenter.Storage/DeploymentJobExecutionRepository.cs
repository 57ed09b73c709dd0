/*
 * Stores the jobs of each deployment execution and decides which runner owns a job. Runners claim
 * Pending or Queued jobs with TryClaimAsync, keep the claim alive with RenewLeaseAsync and finish
 * with TryCompleteAsync; jobs whose lease has lapsed are found with GetLeaseExpiredAsync and
 * released with TryReleaseExpiredLeaseAsync. Every write is one conditional UPDATE that re-checks
 * status, runner or lease in the database, so concurrent callers cannot both win. A Version column
 * is bumped by every write except lease renewal, and TryUpdateAsync uses it to reject changes made
 * from a stale copy.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Microsoft.EntityFrameworkCore;

namespace BrinoRex.DeployCenter.Storage;

public sealed class DeploymentJobExecutionRepository(IDbContextFactory<DeployCenterDbContext> factory) : IDeploymentJobExecutionRepository
{
    /// <summary>
    /// Active lists the states in which a runner holds the job; renewal, completion and the
    /// per-runner query all filter on it. Claimable lists the states TryClaimAsync may take.
    /// </summary>
    private static readonly JobExecutionStatus[] Active = [JobExecutionStatus.Assigned, JobExecutionStatus.Running, JobExecutionStatus.WaitingApproval];
    private static readonly JobExecutionStatus[] Claimable = [JobExecutionStatus.Pending, JobExecutionStatus.Queued];

    public async Task<DeploymentJobExecution?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.DeploymentJobExecutions.AsNoTracking().FirstOrDefaultAsync(j => j.Id == id, ct);
    }

    /// <summary>
    /// Order first, with JobKey as a stable tie-break for jobs sharing the same Order.
    /// </summary>
    public async Task<IReadOnlyList<DeploymentJobExecution>> GetByExecutionAsync(Guid executionId, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.DeploymentJobExecutions.AsNoTracking()
            .Where(j => j.DeploymentExecutionId == executionId).OrderBy(j => j.Order).ThenBy(j => j.JobKey).ToListAsync(ct);
    }

    public async Task<IReadOnlyList<DeploymentJobExecution>> GetActiveByRunnerAsync(Guid runnerId, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.DeploymentJobExecutions.AsNoTracking()
            .Where(j => j.RunnerId == runnerId && Active.Contains(j.Status)).ToListAsync(ct);
    }

    /// <summary>
    /// Only jobs whose parent execution is Pending, Queued or Running come back, so jobs of
    /// executions in any other status are never offered. The list is not a reservation: each
    /// candidate must still be taken with TryClaimAsync.
    /// </summary>
    public async Task<IReadOnlyList<DeploymentJobExecution>> GetClaimCandidatesAsync(CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.DeploymentJobExecutions.AsNoTracking()
            .Where(j => Claimable.Contains(j.Status)
                && db.DeploymentExecutions.Any(e => e.Id == j.DeploymentExecutionId
                    && (e.Status == DeploymentStatus.Pending || e.Status == DeploymentStatus.Queued || e.Status == DeploymentStatus.Running)))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Only filters out jobs without TimeoutMinutes; comparing elapsed time with the timeout is
    /// left to the caller.
    /// </summary>
    public async Task<IReadOnlyList<DeploymentJobExecution>> GetRunningWithTimeoutAsync(CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.DeploymentJobExecutions.AsNoTracking()
            .Where(j => (j.Status == JobExecutionStatus.Assigned || j.Status == JobExecutionStatus.Running) && j.TimeoutMinutes != null)
            .ToListAsync(ct);
    }

    /// <summary>
    /// The comparison is strict: a lease ending exactly at now is not expired here, matching
    /// TryCompleteAsync, which accepts LeaseUntil &gt;= now.
    /// </summary>
    public async Task<IReadOnlyList<DeploymentJobExecution>> GetLeaseExpiredAsync(DateTimeOffset now, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.DeploymentJobExecutions.AsNoTracking()
            .Where(j => (j.Status == JobExecutionStatus.Assigned || j.Status == JobExecutionStatus.Running)
                && j.LeaseUntil != null && j.LeaseUntil < now)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Repeats the expiry test and adds the runner so that a job renewed or claimed by another
    /// runner since it was read is left alone and false is returned. With requeue the job becomes
    /// Pending with no runner and no FinishedAt; otherwise it becomes Failed, keeps its runner and
    /// gets FinishedAt = now. Error is written either way, so null clears it.
    /// </summary>
    public async Task<bool> TryReleaseExpiredLeaseAsync(Guid jobId, Guid runnerId, DateTimeOffset now, bool requeue, string? error, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        var query = db.DeploymentJobExecutions.Where(j => j.Id == jobId && j.RunnerId == runnerId
            && (j.Status == JobExecutionStatus.Assigned || j.Status == JobExecutionStatus.Running)
            && j.LeaseUntil != null && j.LeaseUntil < now);
        DateTimeOffset? finishedAt = requeue ? null : now;
        return await query.ExecuteUpdateAsync(s => s
            .SetProperty(j => j.Status, requeue ? JobExecutionStatus.Pending : JobExecutionStatus.Failed)
            .SetProperty(j => j.RunnerId, j => requeue ? null : j.RunnerId)
            .SetProperty(j => j.LeaseUntil, (DateTimeOffset?)null)
            .SetProperty(j => j.FinishedAt, finishedAt)
            .SetProperty(j => j.Error, error)
            .SetProperty(j => j.Version, j => j.Version + 1), ct) > 0;
    }

    public async Task AddRangeAsync(IEnumerable<DeploymentJobExecution> jobs, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        db.DeploymentJobExecutions.AddRange(jobs);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Optimistic write: with Version 4 read, the UPDATE matches only while the row still holds 4
    /// and sets 5; if another writer got there first, no row matches and false is returned. Only
    /// the listed columns are written.
    /// </summary>
    public async Task<bool> TryUpdateAsync(DeploymentJobExecution job, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        var read = job.Version;
        var won = await db.DeploymentJobExecutions.Where(j => j.Id == job.Id && j.Version == read)
            .ExecuteUpdateAsync(s => s
                .SetProperty(j => j.Status, job.Status)
                .SetProperty(j => j.RunnerId, job.RunnerId)
                .SetProperty(j => j.RunnerName, job.RunnerName)
                .SetProperty(j => j.Attempt, job.Attempt)
                .SetProperty(j => j.QueuedAt, job.QueuedAt)
                .SetProperty(j => j.StartedAt, job.StartedAt)
                .SetProperty(j => j.FinishedAt, job.FinishedAt)
                .SetProperty(j => j.LeaseUntil, job.LeaseUntil)
                .SetProperty(j => j.Error, job.Error)
                .SetProperty(j => j.SourceJobExecutionId, job.SourceJobExecutionId)
                .SetProperty(j => j.Version, read + 1), ct) > 0;
        // Keeps the caller's object in step with the row, so a later TryUpdateAsync on the same
        // object still matches; on failure the object keeps the stale version.
        if (won) job.Version = read + 1;
        return won;
    }

    /// <summary>
    /// The status test sits in the UPDATE itself, so when two runners claim one Pending job only
    /// the first matches, because the row is already Assigned for the second. Attempt goes up by
    /// one per successful claim, for example 0 to 1.
    /// </summary>
    public async Task<bool> TryClaimAsync(Guid jobId, Guid runnerId, string runnerName, DateTimeOffset leaseUntil, DateTimeOffset now, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.DeploymentJobExecutions.Where(j => j.Id == jobId && Claimable.Contains(j.Status))
            .ExecuteUpdateAsync(s => s
                .SetProperty(j => j.Status, JobExecutionStatus.Assigned)
                .SetProperty(j => j.RunnerId, runnerId)
                .SetProperty(j => j.RunnerName, runnerName)
                .SetProperty(j => j.LeaseUntil, leaseUntil)
                .SetProperty(j => j.Attempt, j => j.Attempt + 1)
                .SetProperty(j => j.Version, j => j.Version + 1), ct) > 0;
    }

    /// <summary>
    /// An empty set returns before a context is opened. Only jobs still in an active state are
    /// extended, and Version is untouched, so renewal does not invalidate copies held for
    /// TryUpdateAsync.
    /// </summary>
    public async Task RenewLeaseAsync(IReadOnlyCollection<Guid> jobIds, DateTimeOffset leaseUntil, CancellationToken ct = default)
    {
        if (jobIds.Count == 0) return;
        await using var db = await factory.CreateDbContextAsync(ct);
        var ids = jobIds.ToList();
        await db.DeploymentJobExecutions.Where(j => ids.Contains(j.Id) && Active.Contains(j.Status))
            .ExecuteUpdateAsync(s => s.SetProperty(j => j.LeaseUntil, leaseUntil), ct);
    }

    /// <summary>
    /// Succeeds only for the runner named on the job, while it is active and its lease, if any, has
    /// not lapsed: lease 12:00 with now 12:01 returns false. With markFinished false, FinishedAt
    /// keeps its stored value.
    /// </summary>
    public async Task<bool> TryCompleteAsync(Guid jobId, Guid runnerId, JobExecutionStatus status, string? error, bool markFinished,
        DateTimeOffset now, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        DateTimeOffset? finishedAt = markFinished ? now : null;
        return await db.DeploymentJobExecutions
            .Where(j => j.Id == jobId && j.RunnerId == runnerId && Active.Contains(j.Status) && (j.LeaseUntil == null || j.LeaseUntil >= now))
            .ExecuteUpdateAsync(s => s
                .SetProperty(j => j.Status, status)
                .SetProperty(j => j.Error, error)
                .SetProperty(j => j.FinishedAt, j => markFinished ? finishedAt : j.FinishedAt)
                .SetProperty(j => j.Version, j => j.Version + 1), ct) > 0;
    }
}
