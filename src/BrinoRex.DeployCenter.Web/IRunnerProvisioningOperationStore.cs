/*
 * Contract for recording provisioning operations started from a request and retrieving them by id
 * or latest.
 */
namespace BrinoRex.DeployCenter.Web;

public interface IRunnerProvisioningOperationStore
{
    RunnerProvisioningOperationDto Start(RunnerProvisioningRequest request);

    bool TryGet(Guid id, out RunnerProvisioningOperationDto operation);

    RunnerProvisioningOperationDto? GetLatest();

    RunnerProvisioningOperationDto ResolveRecovery(Guid id);
}
