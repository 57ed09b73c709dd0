using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IDeploymentExecutionRepository
{
    Task<DeploymentExecution?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<DeploymentExecution?> GetByIdempotencyKeyAsync(Guid pipelineId, string idempotencyKey, CancellationToken ct = default);
    /// <summary>Newest first, archived rows left out.</summary>
    Task<IReadOnlyList<DeploymentExecution>> GetRecentAsync(int limit, CancellationToken ct = default);
    Task<IReadOnlyList<DeploymentExecution>> GetRecentIncludingArchivedAsync(int limit, CancellationToken ct = default);
    Task<IReadOnlyList<DeploymentExecution>> GetRecentByPipelineAsync(Guid pipelineId, int limit, CancellationToken ct = default);
    /// <summary>The whole retry chain of <paramref name="rootId"/>, root included, oldest first.</summary>
    Task<IReadOnlyList<DeploymentExecution>> GetChainByRootIdAsync(Guid rootId, CancellationToken ct = default);
    Task AddAsync(DeploymentExecution execution, CancellationToken ct = default);
    Task UpdateAsync(DeploymentExecution execution, CancellationToken ct = default);
    /// <summary>
    /// Atomically moves the status to <paramref name="to"/> when it is one of <paramref name="from"/>; sets StartedAt
    /// when it is still empty and FinishedAt to <paramref name="finishedAt"/>.
    /// </summary>
    Task<bool> TryTransitionAsync(Guid id, IReadOnlyCollection<DeploymentStatus> from, DeploymentStatus to, DateTimeOffset? startedAt, DateTimeOffset? finishedAt, CancellationToken ct = default);
    Task ArchiveAsync(Guid id, CancellationToken ct = default);
    Task UnarchiveAsync(Guid id, CancellationToken ct = default);
    /// <summary>Deletes the execution with its job and step rows.</summary>
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
