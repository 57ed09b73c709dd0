/*
 * Stores a project's environments: fetch one by id or by project plus environment key, list all of
 * a project, and add, update or delete them.
 */
namespace BrinoRex.DeployCenter.Application;

using BrinoRex.DeployCenter.Domain;

public interface IProjectEnvironmentRepository
{
    Task<ProjectEnvironment?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<ProjectEnvironment?> GetByProjectAndKeyAsync(Guid projectId, string environmentKey, CancellationToken ct = default);
    Task<IReadOnlyList<ProjectEnvironment>> GetByProjectAsync(Guid projectId, CancellationToken ct = default);
    Task AddAsync(ProjectEnvironment environment, CancellationToken ct = default);
    Task UpdateAsync(ProjectEnvironment environment, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
