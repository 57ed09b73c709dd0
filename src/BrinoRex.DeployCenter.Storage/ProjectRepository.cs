/*
 * Reads and writes projects, treating archiving as a soft delete: ArchiveAsync clears IsActive
 * instead of removing the row. GetAllAsync hides archived projects and
 * GetAllIncludingArchivedAsync shows them. The single-item lookups return a project whether or not
 * it is archived.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Microsoft.EntityFrameworkCore;

namespace BrinoRex.DeployCenter.Storage;

public sealed class ProjectRepository(IDbContextFactory<DeployCenterDbContext> factory) : IProjectRepository
{
    public async Task<IReadOnlyList<Project>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Only active projects, ordered by Key.
        return await db.Projects.AsNoTracking().Where(p => p.IsActive).OrderBy(p => p.Key).ToListAsync(ct);
    }

    public async Task<IReadOnlyList<Project>> GetAllIncludingArchivedAsync(CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.Projects.AsNoTracking().OrderBy(p => p.Key).ToListAsync(ct);
    }

    public async Task<Project?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.Projects.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id, ct);
    }

    public async Task<Project?> GetByKeyAsync(string key, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // There is no IsActive filter, so an archived project is still found by its key.
        return await db.Projects.AsNoTracking().FirstOrDefaultAsync(p => p.Key == key, ct);
    }

    public async Task AddAsync(Project project, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        db.Projects.Add(project);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(Project project, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        db.Projects.Update(project);
        await db.SaveChangesAsync(ct);
    }

    public async Task ArchiveAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Clears IsActive in one UPDATE without loading the row; archiving a project that is
        // already archived, or an unknown id, changes nothing.
        await db.Projects.Where(p => p.Id == id).ExecuteUpdateAsync(s => s.SetProperty(p => p.IsActive, false), ct);
    }
}
