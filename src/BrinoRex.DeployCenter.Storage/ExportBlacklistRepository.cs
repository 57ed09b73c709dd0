/*
 * Stores per-publisher export blacklist entries, each a path pattern. Single entries are added,
 * updated and deleted one at a time, while ReplacePublisherBlacklistAsync swaps a publisher's
 * whole list for a normalized set of paths in one save.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Microsoft.EntityFrameworkCore;

namespace BrinoRex.DeployCenter.Storage;

public sealed class ExportBlacklistRepository(IDbContextFactory<DeployCenterDbContext> factory) : IExportBlacklistRepository
{
    public async Task<IReadOnlyList<ExportBlacklist>> GetAllByPublisherAsync(Guid publisherId, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.ExportBlacklists.AsNoTracking().Where(b => b.PublisherId == publisherId).OrderBy(b => b.PathPattern).ToListAsync(ct);
    }

    public async Task<ExportBlacklist?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.ExportBlacklists.AsNoTracking().FirstOrDefaultAsync(b => b.Id == id, ct);
    }

    public async Task AddAsync(ExportBlacklist entry, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        db.ExportBlacklists.Add(entry);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Saves the entry and stamps UpdatedAt.</summary>
    public async Task UpdateAsync(ExportBlacklist entry, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        entry.UpdatedAt = DateTimeOffset.UtcNow;
        db.ExportBlacklists.Update(entry);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        await db.ExportBlacklists.Where(b => b.Id == id).ExecuteDeleteAsync(ct);
    }

    /// <summary>
    /// Removals and inserts go through one SaveChangesAsync, so the old list is not lost if the new
    /// one fails to save. An empty paths list leaves the publisher with no entries, and every
    /// replaced entry gets a new Id and CreatedAt.
    /// </summary>
    public async Task ReplacePublisherBlacklistAsync(Guid publisherId, IReadOnlyList<string> paths, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        var now = DateTimeOffset.UtcNow;
        db.ExportBlacklists.RemoveRange(await db.ExportBlacklists.Where(b => b.PublisherId == publisherId).ToListAsync(ct));
        // Blank paths are dropped, the rest trimmed and given forward slashes, then deduplicated
        // case-sensitively: [" a\b ", "a/b", ""] becomes one row "a/b".
        foreach (var path in paths.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim().Replace('\\', '/')).Distinct(StringComparer.Ordinal))
        {
            db.ExportBlacklists.Add(new ExportBlacklist { Id = Guid.NewGuid(), PublisherId = publisherId, PathPattern = path, IsActive = true, CreatedAt = now, UpdatedAt = now });
        }
        await db.SaveChangesAsync(ct);
    }
}
