namespace BrinoRex.DeployCenter.Application;

using BrinoRex.DeployCenter.Domain;

public interface IProjectRepository
{
    /// <summary>Active (not archived) projects, by key.</summary>
    Task<IReadOnlyList<Project>> GetAllAsync(CancellationToken ct = default);
    Task<IReadOnlyList<Project>> GetAllIncludingArchivedAsync(CancellationToken ct = default);
    Task<Project?> GetByIdAsync(Guid id, CancellationToken ct = default);
    /// <summary>Looks at archived projects too, so an archived key is not reused.</summary>
    Task<Project?> GetByKeyAsync(string key, CancellationToken ct = default);
    Task AddAsync(Project project, CancellationToken ct = default);
    Task UpdateAsync(Project project, CancellationToken ct = default);
    Task ArchiveAsync(Guid id, CancellationToken ct = default);
}
