/*
 * Loads and saves pipelines, and deletes a pipeline together with the rows that belong to it.
 * Reads are untracked, and adds and updates go through the change tracker. Deletion runs as a
 * series of set-based deletes under one explicit transaction.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Microsoft.EntityFrameworkCore;

namespace BrinoRex.DeployCenter.Storage;

public sealed class PipelineRepository(IDbContextFactory<DeployCenterDbContext> factory) : IPipelineRepository
{
    public async Task<Pipeline?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.Pipelines.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id, ct);
    }

    public async Task<Pipeline?> GetByKeyAsync(string key, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.Pipelines.AsNoTracking().FirstOrDefaultAsync(p => p.Key == key, ct);
    }

    public async Task<IReadOnlyList<Pipeline>> GetByProjectAsync(Guid projectId, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Ordered by Key so a project's pipelines list in a stable order.
        return await db.Pipelines.AsNoTracking().Where(p => p.ProjectId == projectId).OrderBy(p => p.Key).ToListAsync(ct);
    }

    public async Task AddAsync(Pipeline pipeline, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        db.Pipelines.Add(pipeline);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(Pipeline pipeline, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Update marks the whole passed object as modified, so every mapped column is written from
        // it, not only the columns the caller changed.
        db.Pipelines.Update(pipeline);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Deletes the pipeline with its steps, jobs, triggers and release state, in one transaction.</summary>
    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // ExecuteDeleteAsync sends each statement at once instead of waiting for SaveChangesAsync,
        // so this explicit transaction is what groups them. If any statement or the commit throws,
        // the transaction is disposed uncommitted and none of the deletes persist.
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // Dependent rows are deleted first and the pipeline row last, so no step, job, trigger or
        // release state is left referring to a pipeline that is gone.
        await db.PipelineSteps.Where(s => s.PipelineId == id).ExecuteDeleteAsync(ct);
        await db.PipelineJobs.Where(j => j.PipelineId == id).ExecuteDeleteAsync(ct);
        await db.PipelineTriggers.Where(t => t.PipelineId == id).ExecuteDeleteAsync(ct);
        await db.DeploymentReleaseStates.Where(r => r.PipelineId == id).ExecuteDeleteAsync(ct);
        await db.Pipelines.Where(p => p.Id == id).ExecuteDeleteAsync(ct);
        await tx.CommitAsync(ct);
    }
}
