/*
 * Stores store jobs and lets workers claim due work. Recent jobs for an account are listed newest
 * first by creation time, capped at the limit. Claiming reads the earliest due queued job, then
 * flips it to running with a conditional bulk update, so two workers racing for the same row
 * cannot both win.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Microsoft.EntityFrameworkCore;

namespace BrinoRex.DeployCenter.Storage;

public sealed class StoreJobRepository(IDbContextFactory<DeployCenterDbContext> factory) : IStoreJobRepository
{
    public async Task AddAsync(StoreJob job, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        db.StoreJobs.Add(job);
        await db.SaveChangesAsync(ct);
    }

    public async Task<StoreJob?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.StoreJobs.AsNoTracking().FirstOrDefaultAsync(j => j.Id == id, ct);
    }

    public async Task<IReadOnlyList<StoreJob>> GetRecentByStoreAccountAsync(Guid storeAccountId, int limit, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.StoreJobs.AsNoTracking().Where(j => j.StoreAccountId == storeAccountId)
            .OrderByDescending(j => j.CreatedAt).Take(limit).ToListAsync(ct);
    }

    public async Task<StoreJob?> TryClaimNextDueAsync(DateTimeOffset now, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Only the id is fetched, cast to nullable so that "no due job" comes back as null rather
        // than Guid.Empty.
        var candidate = await db.StoreJobs.AsNoTracking()
            .Where(j => j.Status == StoreJobStatus.Queued && j.NextRunAt <= now)
            .OrderBy(j => j.NextRunAt).Select(j => (Guid?)j.Id).FirstOrDefaultAsync(ct);
        if (candidate is not { } id) return null;
        // The Queued check is repeated inside the update. If another worker claimed the row after
        // the read, zero rows change. The attempt counter is incremented in the database itself,
        // for example from 2 to 3.
        var claimed = await db.StoreJobs
            .Where(j => j.Id == id && j.Status == StoreJobStatus.Queued)
            .ExecuteUpdateAsync(s => s
                .SetProperty(j => j.Status, StoreJobStatus.Running)
                .SetProperty(j => j.Attempt, j => j.Attempt + 1)
                .SetProperty(j => j.StartedAt, now)
                .SetProperty(j => j.UpdatedAt, now), ct);
        // A lost race returns null instead of trying the next candidate. A won claim re-reads the
        // row so the caller sees the status, attempt and timestamps just written.
        return claimed == 1 ? await db.StoreJobs.AsNoTracking().FirstAsync(j => j.Id == id, ct) : null;
    }

    public async Task UpdateAsync(StoreJob job, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        db.StoreJobs.Update(job);
        await db.SaveChangesAsync(ct);
    }
}
