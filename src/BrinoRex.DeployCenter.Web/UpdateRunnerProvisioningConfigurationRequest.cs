/*
 * Record for changing provisioning settings; Targets and ExpectedRevision default to null, so
 * callers may leave them out.
 */
namespace BrinoRex.DeployCenter.Web;

public sealed record UpdateRunnerProvisioningConfigurationRequest(
    string RemoteProvisionerName,
    IReadOnlyList<string> AllowedRemoteVmNames,
    IReadOnlyList<RunnerProvisioningTargetRequest>? Targets = null,
    long? ExpectedRevision = null);
