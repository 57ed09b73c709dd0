/*
 * Record carrying provisioning settings with a Revision number, which an update request can match
 * through its ExpectedRevision.
 */
namespace BrinoRex.DeployCenter.Web;

public sealed record RunnerProvisioningConfigurationDto(
    string RemoteProvisionerName,
    IReadOnlyList<string> AllowedRemoteVmNames,
    IReadOnlyList<RunnerProvisioningTargetRequest> Targets,
    long Revision);
