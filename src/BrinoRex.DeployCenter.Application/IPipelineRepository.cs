/*
 * Storage contract for pipelines, found by id, by string key or per project, plus add, update and
 * delete.
 */
namespace BrinoRex.DeployCenter.Application;

using BrinoRex.DeployCenter.Domain;

public interface IPipelineRepository
{
    Task<Pipeline?> GetByIdAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so callers must handle a key that matches no pipeline.
    /// </summary>
    Task<Pipeline?> GetByKeyAsync(string key, CancellationToken ct = default);
    Task<IReadOnlyList<Pipeline>> GetByProjectAsync(Guid projectId, CancellationToken ct = default);
    Task AddAsync(Pipeline pipeline, CancellationToken ct = default);
    Task UpdateAsync(Pipeline pipeline, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
