/*
 * Reads and writes pipeline steps, using one short-lived context per call. GetByPipelineAsync
 * returns a pipeline's steps in no defined order, while GetOrderedByPipelineAsync sorts them for
 * callers that need the sequence. ReplaceForPipelineAsync swaps a pipeline's whole step list in
 * one save.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Microsoft.EntityFrameworkCore;

namespace BrinoRex.DeployCenter.Storage;

public sealed class PipelineStepRepository(IDbContextFactory<DeployCenterDbContext> factory) : IPipelineStepRepository
{
    public async Task<PipelineStep?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.PipelineSteps.AsNoTracking().FirstOrDefaultAsync(s => s.Id == id, ct);
    }

    public async Task<IReadOnlyList<PipelineStep>> GetByPipelineAsync(Guid pipelineId, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // There is no OrderBy, so the database decides the order; use GetOrderedByPipelineAsync
        // when the sequence matters.
        return await db.PipelineSteps.AsNoTracking().Where(s => s.PipelineId == pipelineId).ToListAsync(ct);
    }

    /// <summary>The pipeline's steps by Order (ties by Id, so the order is stable).</summary>
    public async Task<IReadOnlyList<PipelineStep>> GetOrderedByPipelineAsync(Guid pipelineId, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.PipelineSteps.AsNoTracking().Where(s => s.PipelineId == pipelineId).OrderBy(s => s.Order).ThenBy(s => s.Id).ToListAsync(ct);
    }

    public async Task AddAsync(PipelineStep step, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        db.PipelineSteps.Add(step);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(PipelineStep step, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Writes all mapped columns from the passed step, not just the ones that changed.
        db.PipelineSteps.Update(step);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Deletes only the step row; an unknown id affects no rows and raises no error.
        await db.PipelineSteps.Where(s => s.Id == id).ExecuteDeleteAsync(ct);
    }

    /// <summary>Replaces all steps of the pipeline with <paramref name="steps"/> in one save.</summary>
    public async Task ReplaceForPipelineAsync(Guid pipelineId, IReadOnlyList<PipelineStep> steps, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Old steps are queued for removal before the new ones are added, and both are saved by
        // the same SaveChangesAsync; an empty steps list leaves the pipeline with no steps.
        db.PipelineSteps.RemoveRange(await db.PipelineSteps.Where(s => s.PipelineId == pipelineId).ToListAsync(ct));
        foreach (var step in steps)
        {
            // Overwrites PipelineId on the caller's objects, so every added step belongs to this
            // pipeline whatever value it held before.
            step.PipelineId = pipelineId;
            db.PipelineSteps.Add(step);
        }
        await db.SaveChangesAsync(ct);
    }
}
