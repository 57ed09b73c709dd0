/*
 * Stores encrypted environment secrets keyed by environment and name. Reads return detached rows
 * sorted by name; UpsertAsync keeps at most one row per environment-and-name pair by looking one
 * up before inserting, and the deletes run as single statements.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Microsoft.EntityFrameworkCore;

namespace BrinoRex.DeployCenter.Storage;

public sealed class EnvironmentSecretRepository(IDbContextFactory<DeployCenterDbContext> factory) : IEnvironmentSecretRepository
{
    public async Task<IReadOnlyList<EnvironmentSecret>> GetByEnvironmentAsync(Guid environmentId, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.EnvironmentSecrets.AsNoTracking().Where(s => s.ProjectEnvironmentId == environmentId).OrderBy(s => s.Name).ToListAsync(ct);
    }

    public async Task<EnvironmentSecret?> GetByEnvironmentAndNameAsync(Guid environmentId, string name, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.EnvironmentSecrets.AsNoTracking().FirstOrDefaultAsync(s => s.ProjectEnvironmentId == environmentId && s.Name == name, ct);
    }

    /// <summary>Inserts (filling Id and CreatedAt) or changes only CipherText; UpdatedAt is always set.</summary>
    public async Task UpsertAsync(EnvironmentSecret secret, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        var now = DateTimeOffset.UtcNow;
        // The lookup key is the environment and name, not the caller's Id, so an Id on the passed
        // object does not choose the row.
        var existing = await db.EnvironmentSecrets.FirstOrDefaultAsync(s => s.ProjectEnvironmentId == secret.ProjectEnvironmentId && s.Name == secret.Name, ct);
        if (existing is null)
        {
            // Caller-supplied Id and CreatedAt are kept; only empty or default values are filled.
            if (secret.Id == Guid.Empty) secret.Id = Guid.NewGuid();
            if (secret.CreatedAt == default) secret.CreatedAt = now;
            secret.UpdatedAt = now;
            db.EnvironmentSecrets.Add(secret);
        }
        else
        {
            // On update every other field of the passed object is ignored, including its Id and
            // CreatedAt.
            existing.CipherText = secret.CipherText;
            existing.UpdatedAt = now;
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Deleting a name that does not exist removes nothing and raises no error.
    /// </summary>
    public async Task DeleteAsync(Guid environmentId, string name, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        await db.EnvironmentSecrets.Where(s => s.ProjectEnvironmentId == environmentId && s.Name == name).ExecuteDeleteAsync(ct);
    }

    public async Task DeleteByEnvironmentAsync(Guid environmentId, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        await db.EnvironmentSecrets.Where(s => s.ProjectEnvironmentId == environmentId).ExecuteDeleteAsync(ct);
    }
}
