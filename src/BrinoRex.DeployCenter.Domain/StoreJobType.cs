/*
 * Kinds of work a store job does; TestConnection is the zero value and default.
 */
namespace BrinoRex.DeployCenter.Domain;

public enum StoreJobType
{
    TestConnection,
    SyncApps,
    SyncReleaseStatus,
    BrinoRexGetInformation,
}
