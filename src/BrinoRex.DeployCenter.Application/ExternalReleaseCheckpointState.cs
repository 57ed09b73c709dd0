/*
 * Declares three checkpoint states: Uploaded, Processing and Submitted, in that declaration order.
 */
namespace BrinoRex.DeployCenter.Application;

public enum ExternalReleaseCheckpointState
{
    Uploaded,
    Processing,
    Submitted,
}
