/*
 * Reads and writes store apps through per-call contexts. Apps can be looked up by id, by store
 * account (sorted by display name), or by the pair of store account and external app id, all
 * untracked. Deletion runs in a transaction that removes the app's releases and jobs before the
 * app row itself.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Microsoft.EntityFrameworkCore;

namespace BrinoRex.DeployCenter.Storage;

public sealed class StoreAppRepository(IDbContextFactory<DeployCenterDbContext> factory) : IStoreAppRepository
{
    public async Task<StoreApp?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.StoreApps.AsNoTracking().FirstOrDefaultAsync(a => a.Id == id, ct);
    }

    public async Task<IReadOnlyList<StoreApp>> GetByStoreAccountAsync(Guid storeAccountId, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.StoreApps.AsNoTracking().Where(a => a.StoreAccountId == storeAccountId)
            .OrderBy(a => a.DisplayName).ToListAsync(ct);
    }

    public async Task<StoreApp?> GetByExternalAppIdAsync(Guid storeAccountId, string externalAppId, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // An external app id is matched only within its store account. The same external id under
        // two accounts therefore resolves to different apps.
        return await db.StoreApps.AsNoTracking()
            .FirstOrDefaultAsync(a => a.StoreAccountId == storeAccountId && a.ExternalAppId == externalAppId, ct);
    }

    public async Task AddAsync(StoreApp app, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        db.StoreApps.Add(app);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(StoreApp app, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        db.StoreApps.Update(app);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // Releases and jobs go first so the app row is removed last. If a later step fails,
        // disposing the uncommitted transaction undoes the earlier ones.
        await db.StoreReleases.Where(r => r.StoreAppId == id).ExecuteDeleteAsync(ct);
        await db.StoreJobs.Where(j => j.StoreAppId == id).ExecuteDeleteAsync(ct);
        await db.StoreApps.Where(a => a.Id == id).ExecuteDeleteAsync(ct);
        await tx.CommitAsync(ct);
    }
}
