/*
 * Declares the deployment operations callers use: triggering an execution, listing recent ones
 * overall or for one pipeline, cancelling one, and three retry variants that each return a
 * DeploymentExecution.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IDeploymentService
{
    Task<DeploymentExecution> TriggerDeploymentAsync(TriggerDeploymentRequest request, CancellationToken ct = default);
    Task<IReadOnlyList<DeploymentExecution>> GetRecentExecutionsAsync(int limit, CancellationToken ct = default);
    Task<IReadOnlyList<DeploymentExecution>> GetRecentExecutionsByPipelineAsync(Guid pipelineId, int limit, CancellationToken ct = default);
    Task<bool> CancelDeploymentAsync(Guid executionId, CancellationToken ct = default);
    /// <summary>
    /// The three retry methods share their trailing parameters: who triggered the retry, an
    /// optional note, and a cancellation token.
    /// </summary>
    Task<DeploymentExecution> RetryDeploymentAsync(Guid executionId, string triggeredBy, string? note = null, CancellationToken cancellationToken = default);
    Task<DeploymentExecution> RetryFromStepAsync(Guid executionId, int order, string triggeredBy, string? note = null, CancellationToken cancellationToken = default);
    Task<DeploymentExecution> RetryFailedJobsAsync(Guid executionId, string triggeredBy, string? note = null, CancellationToken cancellationToken = default);
}
