/*
 * Stores pipeline triggers and answers the lookups used to fire them: by id, by pipeline, by token
 * and by due schedule. Each call opens its own context, reads are untracked, and updates write the
 * whole entity.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Microsoft.EntityFrameworkCore;

namespace BrinoRex.DeployCenter.Storage;

public sealed class PipelineTriggerRepository(IDbContextFactory<DeployCenterDbContext> factory) : IPipelineTriggerRepository
{
    public async Task<PipelineTrigger?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.PipelineTriggers.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id, ct);
    }

    public async Task<IReadOnlyList<PipelineTrigger>> GetByPipelineAsync(Guid pipelineId, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Oldest trigger first, by CreatedAt.
        return await db.PipelineTriggers.AsNoTracking().Where(t => t.PipelineId == pipelineId).OrderBy(t => t.CreatedAt).ToListAsync(ct);
    }

    public async Task<IReadOnlyList<PipelineTrigger>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.PipelineTriggers.AsNoTracking().OrderBy(t => t.CreatedAt).ToListAsync(ct);
    }

    public async Task<PipelineTrigger?> GetByTokenAsync(string token, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Requires an exact match on Token and returns null when no trigger carries it.
        return await db.PipelineTriggers.AsNoTracking().FirstOrDefaultAsync(t => t.Token == token, ct);
    }

    public async Task<IReadOnlyList<PipelineTrigger>> GetDueSchedulesAsync(DateTimeOffset now, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // A trigger is due only if it is an enabled Schedule trigger whose NextDueAt is set and
        // not later than now. With now at 12:00, a trigger due at 11:59 or 12:00 is returned, one
        // due at 12:01 is not, and one with a null NextDueAt never is. Results come earliest-due
        // first. Nothing is marked here, so a trigger is returned on every call until its
        // NextDueAt moves past now or it is disabled.
        return await db.PipelineTriggers.AsNoTracking()
            .Where(t => t.Kind == PipelineTriggerKind.Schedule && t.IsEnabled && t.NextDueAt != null && t.NextDueAt <= now)
            .OrderBy(t => t.NextDueAt)
            .ToListAsync(ct);
    }

    public async Task AddAsync(PipelineTrigger trigger, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        db.PipelineTriggers.Add(trigger);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(PipelineTrigger trigger, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Writes every mapped column from the passed trigger.
        db.PipelineTriggers.Update(trigger);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        await db.PipelineTriggers.Where(t => t.Id == id).ExecuteDeleteAsync(ct);
    }
}
