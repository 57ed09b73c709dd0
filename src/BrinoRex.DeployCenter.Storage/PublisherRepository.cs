/*
 * Reads and writes publishers keyed by ShortName, using the same soft-delete scheme as projects:
 * ArchiveAsync clears IsActive, GetAllAsync omits archived rows, and the other reads include them.
 * Lists are ordered by ShortName.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Microsoft.EntityFrameworkCore;

namespace BrinoRex.DeployCenter.Storage;

public sealed class PublisherRepository(IDbContextFactory<DeployCenterDbContext> factory) : IPublisherRepository
{
    public async Task<IReadOnlyList<Publisher>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.Publishers.AsNoTracking().Where(p => p.IsActive).OrderBy(p => p.ShortName).ToListAsync(ct);
    }

    public async Task<IReadOnlyList<Publisher>> GetAllIncludingArchivedAsync(CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.Publishers.AsNoTracking().OrderBy(p => p.ShortName).ToListAsync(ct);
    }

    public async Task<Publisher?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.Publishers.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id, ct);
    }

    public async Task<Publisher?> GetByShortNameAsync(string shortName, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Requires an exact ShortName match and includes archived publishers.
        return await db.Publishers.AsNoTracking().FirstOrDefaultAsync(p => p.ShortName == shortName, ct);
    }

    public async Task AddAsync(Publisher publisher, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        db.Publishers.Add(publisher);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(Publisher publisher, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Writes every mapped column from the passed publisher, so UpdatedAt is stored as whatever
        // value the caller set.
        db.Publishers.Update(publisher);
        await db.SaveChangesAsync(ct);
    }

    public async Task ArchiveAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // One UPDATE clears IsActive and stamps UpdatedAt from this server's UTC clock; an unknown
        // id updates no rows, and archiving again refreshes UpdatedAt.
        await db.Publishers.Where(p => p.Id == id).ExecuteUpdateAsync(s => s
            .SetProperty(p => p.IsActive, false)
            .SetProperty(p => p.UpdatedAt, DateTimeOffset.UtcNow), ct);
    }
}
