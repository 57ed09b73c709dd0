using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Engine.Scheduling;

/// <summary>Rolls an execution's status up from its jobs.</summary>
public static class JobGraphStatusEvaluator
{
    public static DeploymentStatus Evaluate(IReadOnlyList<DeploymentJobExecution> jobs)
    {
        if (jobs.Count == 0) return DeploymentStatus.Succeeded;
        if (jobs.All(j => JobGraphOps.IsTerminal(j.Status)))
            // A job that failed, was cancelled (rejected gate, timeout) or skipped fails the run.
            return jobs.Any(j => j.Status is JobExecutionStatus.Failed or JobExecutionStatus.Cancelled or JobExecutionStatus.Skipped)
                ? DeploymentStatus.Failed
                : DeploymentStatus.Succeeded;
        if (jobs.Any(j => j.Status == JobExecutionStatus.WaitingApproval))
            return DeploymentStatus.WaitingForApproval;
        if (jobs.Any(j => j.Status is JobExecutionStatus.Assigned or JobExecutionStatus.Running || JobGraphOps.IsTerminal(j.Status)))
            return DeploymentStatus.Running;
        return jobs.Any(j => j.Status == JobExecutionStatus.Queued) ? DeploymentStatus.Queued : DeploymentStatus.Pending;
    }
}
