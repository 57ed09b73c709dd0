/*
 * Stores one-time runner registration tokens, which are looked up by their stored hash. Revocation
 * and consumption are each a single conditional UPDATE, so the state check and the write happen in
 * one statement rather than a read followed by a save.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Microsoft.EntityFrameworkCore;

namespace BrinoRex.DeployCenter.Storage;

public sealed class RunnerRegistrationTokenRepository(IDbContextFactory<DeployCenterDbContext> factory) : IRunnerRegistrationTokenRepository
{
    public async Task<RunnerRegistrationToken?> GetByHashAsync(string tokenHash, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.RunnerRegistrationTokens.AsNoTracking().FirstOrDefaultAsync(t => t.TokenHash == tokenHash, ct);
    }

    public async Task<RunnerRegistrationToken?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.RunnerRegistrationTokens.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id, ct);
    }

    public async Task<IReadOnlyList<RunnerRegistrationToken>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Newest tokens first.
        return await db.RunnerRegistrationTokens.AsNoTracking().OrderByDescending(t => t.CreatedAt).ToListAsync(ct);
    }

    public async Task AddAsync(RunnerRegistrationToken token, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        db.RunnerRegistrationTokens.Add(token);
        await db.SaveChangesAsync(ct);
    }

    public async Task RevokeAsync(Guid id, DateTimeOffset revokedAt, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Matches only tokens not yet revoked, so the first revocation time is kept and later
        // calls change nothing.
        await db.RunnerRegistrationTokens.Where(t => t.Id == id && t.RevokedAt == null)
            .ExecuteUpdateAsync(s => s.SetProperty(t => t.RevokedAt, revokedAt), ct);
    }

    public async Task<bool> TryConsumeAsync(Guid tokenId, Guid runnerId, DateTimeOffset now, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // A token qualifies only if it is unconsumed, unrevoked, and either has no ExpiresAt or
        // expires strictly after now; a token expiring exactly at now is refused. The result is
        // true only when exactly one row was updated. Once a call has set ConsumedAt, later calls
        // no longer match the row and get false, and the row records which runner consumed it.
        return await db.RunnerRegistrationTokens
            .Where(t => t.Id == tokenId && t.ConsumedAt == null && t.RevokedAt == null && (t.ExpiresAt == null || t.ExpiresAt > now))
            .ExecuteUpdateAsync(s => s
                .SetProperty(t => t.ConsumedAt, now)
                .SetProperty(t => t.ConsumedByRunnerId, runnerId)
                .SetProperty(t => t.LastUsedAt, now), ct) == 1;
    }
}
