using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IDeploymentStepExecutionRepository
{
    Task<DeploymentStepExecution?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<DeploymentStepExecution>> GetByDeploymentAsync(Guid executionId, CancellationToken ct = default);
    /// <summary>Running step slices (for the step timeout monitor).</summary>
    Task<IReadOnlyList<DeploymentStepExecution>> GetRunningAsync(CancellationToken ct = default);
    Task AddAsync(DeploymentStepExecution step, CancellationToken ct = default);
    Task UpdateAsync(DeploymentStepExecution step, CancellationToken ct = default);
    /// <summary>Atomically closes a slice that is still Running; false when it was not.</summary>
    Task<bool> TryCloseRunningAsync(Guid id, DeploymentStatus status, DateTimeOffset finishedAt, CancellationToken ct = default);
    /// <summary>Appends text to the log in one statement.</summary>
    Task AppendLogAsync(Guid id, string text, CancellationToken ct = default);
}
