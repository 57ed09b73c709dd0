/*
 * Contract for Parallels runner provisioning: describing a plan, running it from this host, or
 * preparing a session for a remote provisioner.
 */
namespace BrinoRex.DeployCenter.Web;

public interface IRunnerProvisioningService
{
    bool UsesRemoteProvisioner { get; }

    RunnerProvisioningPlanDto BuildParallelsPlan(RunnerProvisioningRequest request);

    Task<RunnerProvisioningRunResultDto> RunParallelsAsync(RunnerProvisioningRequest request, CancellationToken ct = default);

    Task<RemoteRunnerProvisioningSession> PrepareRemoteParallelsAsync(RunnerProvisioningRequest request, CancellationToken ct = default);
}
