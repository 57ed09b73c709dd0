/*
 * Stores store accounts, with each call using its own short-lived context from the factory.
 * Listing sorts by name and lookups are untracked. Deleting an account removes its dependents
 * first, all inside one transaction: the releases of the account's apps, then its jobs, then its
 * apps, and finally the account row.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Microsoft.EntityFrameworkCore;

namespace BrinoRex.DeployCenter.Storage;

public sealed class StoreAccountRepository(IDbContextFactory<DeployCenterDbContext> factory) : IStoreAccountRepository
{
    public async Task<IReadOnlyList<StoreAccount>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.StoreAccounts.AsNoTracking().OrderBy(a => a.Name).ToListAsync(ct);
    }

    public async Task<StoreAccount?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.StoreAccounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == id, ct);
    }

    public async Task AddAsync(StoreAccount account, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        db.StoreAccounts.Add(account);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(StoreAccount account, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        db.StoreAccounts.Update(account);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Bulk deletes bypass change tracking, so only the transaction makes the four steps
        // all-or-nothing. If any step throws, the transaction is disposed uncommitted and the
        // earlier deletes are rolled back.
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // This stays an unexecuted query, so it becomes a subquery inside the release delete. It
        // is evaluated there, before the apps are deleted; after that, the releases could no
        // longer be matched to this account.
        var appIds = db.StoreApps.Where(a => a.StoreAccountId == id).Select(a => a.Id);
        await db.StoreReleases.Where(r => appIds.Contains(r.StoreAppId)).ExecuteDeleteAsync(ct);
        await db.StoreJobs.Where(j => j.StoreAccountId == id).ExecuteDeleteAsync(ct);
        await db.StoreApps.Where(a => a.StoreAccountId == id).ExecuteDeleteAsync(ct);
        await db.StoreAccounts.Where(a => a.Id == id).ExecuteDeleteAsync(ct);
        await tx.CommitAsync(ct);
    }
}
