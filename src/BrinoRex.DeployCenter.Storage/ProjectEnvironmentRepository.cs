/*
 * Reads and writes per-project environments, each identified within its project by EnvironmentKey.
 * Deleting an environment also deletes the secrets stored for it, with both deletes inside one
 * transaction.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Microsoft.EntityFrameworkCore;

namespace BrinoRex.DeployCenter.Storage;

public sealed class ProjectEnvironmentRepository(IDbContextFactory<DeployCenterDbContext> factory) : IProjectEnvironmentRepository
{
    public async Task<ProjectEnvironment?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.ProjectEnvironments.AsNoTracking().FirstOrDefaultAsync(e => e.Id == id, ct);
    }

    public async Task<ProjectEnvironment?> GetByProjectAndKeyAsync(Guid projectId, string environmentKey, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.ProjectEnvironments.AsNoTracking()
            .FirstOrDefaultAsync(e => e.ProjectId == projectId && e.EnvironmentKey == environmentKey, ct);
    }

    public async Task<IReadOnlyList<ProjectEnvironment>> GetByProjectAsync(Guid projectId, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Sorted by EnvironmentKey.
        return await db.ProjectEnvironments.AsNoTracking().Where(e => e.ProjectId == projectId).OrderBy(e => e.EnvironmentKey).ToListAsync(ct);
    }

    public async Task AddAsync(ProjectEnvironment environment, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        db.ProjectEnvironments.Add(environment);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(ProjectEnvironment environment, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Writes all mapped columns from the passed object.
        db.ProjectEnvironments.Update(environment);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Deletes the environment and its secrets together.</summary>
    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // ExecuteDeleteAsync sends both deletes immediately, so the transaction is what keeps them
        // together; if either fails before the commit, disposing the transaction rolls both back.
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // Secrets are removed first so none are left pointing at a deleted environment.
        await db.EnvironmentSecrets.Where(s => s.ProjectEnvironmentId == id).ExecuteDeleteAsync(ct);
        await db.ProjectEnvironments.Where(e => e.Id == id).ExecuteDeleteAsync(ct);
        await tx.CommitAsync(ct);
    }
}
