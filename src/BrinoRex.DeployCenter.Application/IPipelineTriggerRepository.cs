/*
 * Stores pipeline triggers: fetch by id or webhook token, list by pipeline or in full, list
 * schedules due at a given time, and add, update or delete them.
 */
namespace BrinoRex.DeployCenter.Application;

using BrinoRex.DeployCenter.Domain;

public interface IPipelineTriggerRepository
{
    Task<PipelineTrigger?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<PipelineTrigger>> GetByPipelineAsync(Guid pipelineId, CancellationToken ct = default);
    Task<IReadOnlyList<PipelineTrigger>> GetAllAsync(CancellationToken ct = default);
    /// <summary>
    /// The token here is a webhook trigger's delivery token; schedule triggers have none.
    /// </summary>
    Task<PipelineTrigger?> GetByTokenAsync(string token, CancellationToken ct = default);
    Task<IReadOnlyList<PipelineTrigger>> GetDueSchedulesAsync(DateTimeOffset now, CancellationToken ct = default);
    Task AddAsync(PipelineTrigger trigger, CancellationToken ct = default);
    Task UpdateAsync(PipelineTrigger trigger, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
