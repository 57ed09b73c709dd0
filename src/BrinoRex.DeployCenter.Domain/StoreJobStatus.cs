/*
 * States of a store job; Queued is the zero value and so the default.
 */
namespace BrinoRex.DeployCenter.Domain;

public enum StoreJobStatus
{
    Queued,
    Running,
    Succeeded,
    Failed,
}
