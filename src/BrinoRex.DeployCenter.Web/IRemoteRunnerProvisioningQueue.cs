/*
 * Contract for handing provisioning operations to a remote provisioner. It covers running an
 * operation, letting a provisioner runner claim a lease and report completion, inspecting or
 * abandoning an operation for manual recovery, and revoking orphaned registration tokens.
 */
namespace BrinoRex.DeployCenter.Web;

public interface IRemoteRunnerProvisioningQueue
{
    Task<RunnerProvisioningRunResultDto> ExecuteAsync(
        Guid operationId,
        IRunnerProvisioningService service,
        RunnerProvisioningRequest request,
        CancellationToken ct = default);

    Task RevokeOrphanedRegistrationTokensAsync(CancellationToken ct = default);

    Task<RemoteRunnerProvisioningRecoveryState?> GetRecoveryStateAsync(Guid operationId, CancellationToken ct = default);

    Task<RemoteRunnerProvisioningRecoveryState?> AbandonForManualRecoveryAsync(Guid operationId, CancellationToken ct = default);

    Task<RemoteRunnerProvisioningLeaseDto?> ClaimAsync(Guid provisionerRunnerId, CancellationToken ct = default);

    Task<IResult> CompleteAsync(
        Guid provisionerRunnerId,
        Guid operationId,
        RemoteRunnerProvisioningCompletionDto completion,
        CancellationToken ct = default);
}
