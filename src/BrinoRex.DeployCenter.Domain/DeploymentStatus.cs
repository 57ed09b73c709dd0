namespace BrinoRex.DeployCenter.Domain;

/// <summary>Status of an execution and of a step slice. One success value: Succeeded.</summary>
public enum DeploymentStatus
{
    Pending,
    Queued,
    Running,
    WaitingForApproval,
    Succeeded,
    Failed,
    Cancelled
}
