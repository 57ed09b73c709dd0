/*
 * Release states of a store build; Uploaded is the zero value and default.
 */
namespace BrinoRex.DeployCenter.Domain;

public enum StoreReleaseState
{
    Uploaded,
    Submitted,
    ReadyForDistribution,
    Rejected,
}
