namespace BrinoRex.DeployCenter.Domain;

/// <summary>Status of a job. One success value (Succeeded) and one approval-wait value (WaitingApproval).</summary>
public enum JobExecutionStatus
{
    Pending,
    Queued,
    Assigned,
    Running,
    WaitingApproval,
    Succeeded,
    Failed,
    Cancelled,
    Skipped
}
