/*
 * Stores and queries deployment executions, the top-level records of a pipeline run. Each method
 * opens its own context from the factory. Reads use AsNoTracking, so returned objects are
 * detached; writes either reattach a whole object or run a single UPDATE or DELETE statement.
 * Status changes go through TryTransitionAsync, which checks the current status inside the
 * database, and deletion removes step and job rows before the execution inside one transaction.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Microsoft.EntityFrameworkCore;

namespace BrinoRex.DeployCenter.Storage;

public sealed class DeploymentExecutionRepository(IDbContextFactory<DeployCenterDbContext> factory) : IDeploymentExecutionRepository
{
    public async Task<DeploymentExecution?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.DeploymentExecutions.AsNoTracking().FirstOrDefaultAsync(e => e.Id == id, ct);
    }

    /// <summary>
    /// Looks an execution up by the key a caller supplied for a pipeline; null means no earlier run
    /// used that key for that pipeline.
    /// </summary>
    public async Task<DeploymentExecution?> GetByIdempotencyKeyAsync(Guid pipelineId, string idempotencyKey, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.DeploymentExecutions.AsNoTracking()
            .FirstOrDefaultAsync(e => e.PipelineId == pipelineId && e.IdempotencyKey == idempotencyKey, ct);
    }

    public Task<IReadOnlyList<DeploymentExecution>> GetRecentAsync(int limit, CancellationToken ct = default) =>
        QueryRecentAsync(q => q.Where(e => !e.IsArchived), limit, ct);

    public Task<IReadOnlyList<DeploymentExecution>> GetRecentIncludingArchivedAsync(int limit, CancellationToken ct = default) =>
        QueryRecentAsync(q => q, limit, ct);

    public Task<IReadOnlyList<DeploymentExecution>> GetRecentByPipelineAsync(Guid pipelineId, int limit, CancellationToken ct = default) =>
        QueryRecentAsync(q => q.Where(e => e.PipelineId == pipelineId), limit, ct);

    /// <summary>
    /// Applies the caller's filter before sorting newest first. Math.Max turns a negative limit
    /// into Take(0): a limit of -5 yields an empty list rather than an error.
    /// </summary>
    private async Task<IReadOnlyList<DeploymentExecution>> QueryRecentAsync(
        Func<IQueryable<DeploymentExecution>, IQueryable<DeploymentExecution>> filter, int limit, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await filter(db.DeploymentExecutions.AsNoTracking())
            .OrderByDescending(e => e.CreatedAt).Take(Math.Max(limit, 0)).ToListAsync(ct);
    }

    /// <summary>
    /// Returns the row whose Id is rootId plus every row whose RootExecutionId is rootId, oldest
    /// first. Executions linked to one of those children rather than to rootId are not included.
    /// </summary>
    public async Task<IReadOnlyList<DeploymentExecution>> GetChainByRootIdAsync(Guid rootId, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.DeploymentExecutions.AsNoTracking()
            .Where(e => e.Id == rootId || e.RootExecutionId == rootId)
            .OrderBy(e => e.CreatedAt).ToListAsync(ct);
    }

    public async Task AddAsync(DeploymentExecution execution, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        db.DeploymentExecutions.Add(execution);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Update marks every column modified, so the caller's copy overwrites the whole row and the
    /// last writer wins.
    /// </summary>
    public async Task UpdateAsync(DeploymentExecution execution, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        db.DeploymentExecutions.Update(execution);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Runs as one conditional UPDATE, so it returns false when the row is missing or its status is
    /// not in from. StartedAt keeps the first value ever set: stored 10:00 with 10:05 passed stays
    /// 10:00, stored null takes 10:05. FinishedAt is always overwritten, with null too.
    /// </summary>
    public async Task<bool> TryTransitionAsync(Guid id, IReadOnlyCollection<DeploymentStatus> from, DeploymentStatus to,
        DateTimeOffset? startedAt, DateTimeOffset? finishedAt, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // A materialized list lets EF translate Contains into an IN test on the status column.
        var fromList = from.ToList();
        return await db.DeploymentExecutions.Where(e => e.Id == id && fromList.Contains(e.Status))
            .ExecuteUpdateAsync(s => s.SetProperty(e => e.Status, to)
                .SetProperty(e => e.StartedAt, e => e.StartedAt ?? startedAt)
                .SetProperty(e => e.FinishedAt, finishedAt), ct) > 0;
    }

    public Task ArchiveAsync(Guid id, CancellationToken ct = default) => SetArchivedAsync(id, true, ct);

    public Task UnarchiveAsync(Guid id, CancellationToken ct = default) => SetArchivedAsync(id, false, ct);

    /// <summary>
    /// A missing id updates no row and raises no error.
    /// </summary>
    private async Task SetArchivedAsync(Guid id, bool archived, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        await db.DeploymentExecutions.Where(e => e.Id == id).ExecuteUpdateAsync(s => s.SetProperty(e => e.IsArchived, archived), ct);
    }

    /// <summary>
    /// Children go first so no step or job row is left pointing at a deleted execution. If any
    /// delete throws, CommitAsync is never reached and disposing the transaction rolls all three
    /// back.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        await db.DeploymentStepExecutions.Where(s => s.DeploymentExecutionId == id).ExecuteDeleteAsync(ct);
        await db.DeploymentJobExecutions.Where(j => j.DeploymentExecutionId == id).ExecuteDeleteAsync(ct);
        await db.DeploymentExecutions.Where(e => e.Id == id).ExecuteDeleteAsync(ct);
        await tx.CommitAsync(ct);
    }
}
