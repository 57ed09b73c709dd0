/*
 * Reads and writes runner records and the liveness data that runners report. Each call uses its
 * own context. Heartbeat and last-seen writes are narrow UPDATE statements that touch only their
 * own columns and leave the rest of the runner as stored.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Microsoft.EntityFrameworkCore;

namespace BrinoRex.DeployCenter.Storage;

public sealed class RunnerRepository(IDbContextFactory<DeployCenterDbContext> factory) : IRunnerRepository
{
    public async Task<Runner?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.Runners.AsNoTracking().FirstOrDefaultAsync(r => r.Id == id, ct);
    }

    public async Task<Runner?> GetByNameAsync(string name, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // The argument is lowercased once in memory and the column is lowercased in the query, so
        // "Build-01" finds a runner stored as "build-01".
        var lower = name.ToLower();
        return await db.Runners.AsNoTracking().FirstOrDefaultAsync(r => r.Name.ToLower() == lower, ct);
    }

    public async Task<Runner?> GetByTokenHashAsync(string tokenHash, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Requires an exact match on the stored hash and returns null when no runner has it.
        return await db.Runners.AsNoTracking().FirstOrDefaultAsync(r => r.TokenHash == tokenHash, ct);
    }

    public async Task<IReadOnlyList<Runner>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Sorted by Name.
        return await db.Runners.AsNoTracking().OrderBy(r => r.Name).ToListAsync(ct);
    }

    public async Task AddAsync(Runner runner, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        db.Runners.Add(runner);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(Runner runner, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Writes every mapped column from the passed runner, including LastSeenAt and both JSON
        // fields.
        db.Runners.Update(runner);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        await db.Runners.Where(r => r.Id == id).ExecuteDeleteAsync(ct);
    }

    public async Task UpdateHeartbeatAsync(Guid runnerId, DateTimeOffset seenAt, string? performanceJson, string? capabilitiesJson, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // LastSeenAt is always set. Each JSON column is replaced only when its argument is
        // non-null, because the null-coalesce runs in the database and falls back to the current
        // value. For example, a heartbeat carrying only performance data keeps the stored
        // capabilities.
        await db.Runners.Where(r => r.Id == runnerId).ExecuteUpdateAsync(s => s
            .SetProperty(r => r.LastSeenAt, seenAt)
            .SetProperty(r => r.PerformanceJson, r => performanceJson ?? r.PerformanceJson)
            .SetProperty(r => r.CapabilitiesJson, r => capabilitiesJson ?? r.CapabilitiesJson), ct);
    }

    public async Task TouchLastSeenAsync(Guid runnerId, DateTimeOffset seenAt, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Updates LastSeenAt alone, for a contact that carries no performance or capability data.
        await db.Runners.Where(r => r.Id == runnerId).ExecuteUpdateAsync(s => s.SetProperty(r => r.LastSeenAt, seenAt), ct);
    }
}
