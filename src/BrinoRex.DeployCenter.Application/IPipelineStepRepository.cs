/*
 * Storage contract for pipeline steps: single lookups, per-pipeline lists, single-row writes and a
 * bulk replace of a pipeline's steps.
 */
namespace BrinoRex.DeployCenter.Application;

using BrinoRex.DeployCenter.Domain;

public interface IPipelineStepRepository
{
    Task<PipelineStep?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<PipelineStep>> GetByPipelineAsync(Guid pipelineId, CancellationToken ct = default);
    Task<IReadOnlyList<PipelineStep>> GetOrderedByPipelineAsync(Guid pipelineId, CancellationToken ct = default);
    Task AddAsync(PipelineStep step, CancellationToken ct = default);
    Task UpdateAsync(PipelineStep step, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Takes the pipeline's full step list rather than single changes, so callers pass every step
    /// the pipeline should keep.
    /// </summary>
    Task ReplaceForPipelineAsync(Guid pipelineId, IReadOnlyList<PipelineStep> steps, CancellationToken ct = default);
}
