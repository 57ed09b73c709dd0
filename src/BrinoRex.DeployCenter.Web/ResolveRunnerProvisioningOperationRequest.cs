/*
 * Record carrying a single boolean flag, ConfirmVmState, for a request that resolves a
 * provisioning operation.
 */
namespace BrinoRex.DeployCenter.Web;

public sealed record ResolveRunnerProvisioningOperationRequest(bool ConfirmVmState);
