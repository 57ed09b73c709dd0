/*
 * Persists the credentials of store accounts, opening a fresh database context from the factory
 * for each call so that no tracked state carries over between operations. Reads are untracked. Add
 * and update save the given entity at once. Delete runs as a set-based statement keyed on the
 * store account id.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Microsoft.EntityFrameworkCore;

namespace BrinoRex.DeployCenter.Storage;

public sealed class StoreAccountCredentialsRepository(IDbContextFactory<DeployCenterDbContext> factory) : IStoreAccountCredentialsRepository
{
    public async Task<StoreAccountCredentials?> GetByStoreAccountIdAsync(Guid storeAccountId, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Returns null when no row matches. The entity is untracked, so changes to it persist only
        // through UpdateAsync.
        return await db.StoreAccountCredentials.AsNoTracking().FirstOrDefaultAsync(c => c.StoreAccountId == storeAccountId, ct);
    }

    public async Task AddAsync(StoreAccountCredentials credentials, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        db.StoreAccountCredentials.Add(credentials);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(StoreAccountCredentials credentials, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        db.StoreAccountCredentials.Update(credentials);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteByStoreAccountIdAsync(Guid storeAccountId, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Deletes directly in the database without loading the rows first. Finding no matching row
        // is not an error.
        await db.StoreAccountCredentials.Where(c => c.StoreAccountId == storeAccountId).ExecuteDeleteAsync(ct);
    }
}
