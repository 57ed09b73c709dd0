/*
 * Persists store releases through per-call contexts. Releases are listed per app with the most
 * recently updated first, looked up by app plus external release id, or gathered across all apps
 * while in the Uploaded or Submitted state. Add and update save immediately.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Microsoft.EntityFrameworkCore;

namespace BrinoRex.DeployCenter.Storage;

public sealed class StoreReleaseRepository(IDbContextFactory<DeployCenterDbContext> factory) : IStoreReleaseRepository
{
    public async Task<IReadOnlyList<StoreRelease>> GetByStoreAppAsync(Guid storeAppId, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.StoreReleases.AsNoTracking().Where(r => r.StoreAppId == storeAppId)
            .OrderByDescending(r => r.UpdatedAt).ToListAsync(ct);
    }

    public async Task<StoreRelease?> GetByExternalReleaseIdAsync(Guid storeAppId, string externalReleaseId, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.StoreReleases.AsNoTracking()
            .FirstOrDefaultAsync(r => r.StoreAppId == storeAppId && r.ExternalReleaseId == externalReleaseId, ct);
    }

    public async Task<IReadOnlyList<StoreRelease>> GetUnsettledAsync(CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // This query is neither filtered by app nor ordered, so the result covers every release in
        // either of the two states.
        return await db.StoreReleases.AsNoTracking()
            .Where(r => r.State == StoreReleaseState.Uploaded || r.State == StoreReleaseState.Submitted).ToListAsync(ct);
    }

    public async Task AddAsync(StoreRelease release, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        db.StoreReleases.Add(release);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(StoreRelease release, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        db.StoreReleases.Update(release);
        await db.SaveChangesAsync(ct);
    }
}
