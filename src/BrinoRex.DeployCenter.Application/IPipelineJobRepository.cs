/*
 * Storage contract for a pipeline's jobs, read singly or per pipeline and rewritten in bulk
 * together with their step-to-job links.
 */
namespace BrinoRex.DeployCenter.Application;

using BrinoRex.DeployCenter.Domain;

public interface IPipelineJobRepository
{
    Task<PipelineJob?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<PipelineJob>> GetByPipelineAsync(Guid pipelineId, CancellationToken ct = default);
    Task ReplaceGraphAsync(Guid pipelineId, IReadOnlyList<PipelineJob> jobs, IReadOnlyDictionary<Guid, Guid> stepJobAssignments, IReadOnlyCollection<Guid> deletedStepIds, CancellationToken ct = default);
    /// <summary>
    /// Unlike ReplaceGraphAsync it also takes the step list, so steps, jobs and assignments are
    /// handed over in one call.
    /// </summary>
    Task ReplacePipelineDefinitionAsync(Guid pipelineId, IReadOnlyList<PipelineStep> steps, IReadOnlyList<PipelineJob> jobs, IReadOnlyDictionary<Guid, Guid> stepJobAssignments, CancellationToken ct = default);
}
