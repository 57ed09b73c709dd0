/*
 * Persists each pipeline's release state, read by pipeline id (null when nothing is stored) and
 * written by an insert-or-replace upsert.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IDeploymentReleaseStateRepository
{
    Task<DeploymentReleaseState?> GetByPipelineAsync(Guid pipelineId, CancellationToken ct = default);
    /// <summary>Inserts or replaces the pipeline's release state.</summary>
    Task UpsertAsync(DeploymentReleaseState state, CancellationToken ct = default);
}
