using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Engine.Scheduling;

/// <summary>Dependency rules of an execution's job graph (jobs name their dependencies by key).</summary>
public static class JobGraphOps
{
    public static bool IsTerminal(JobExecutionStatus status) =>
        status is JobExecutionStatus.Succeeded or JobExecutionStatus.Failed or JobExecutionStatus.Cancelled or JobExecutionStatus.Skipped;

    public static bool DependenciesSucceeded(DeploymentJobExecution job, IReadOnlyList<DeploymentJobExecution> all) =>
        JobGraphJson.ParseDependsOn(job.DependsOnJson).All(key =>
            all.Any(other => other.JobKey == key && other.Status == JobExecutionStatus.Succeeded));

    /// <summary>
    /// Marks Pending/Queued jobs whose dependencies failed, were cancelled or skipped as Skipped (transitively),
    /// changing the instances in <paramref name="all"/>; returns the jobs it changed.
    /// </summary>
    public static IEnumerable<DeploymentJobExecution> PropagateSkips(IReadOnlyList<DeploymentJobExecution> all, DateTimeOffset now)
    {
        var changed = new List<DeploymentJobExecution>();
        bool again;
        do
        {
            again = false;
            foreach (var job in all.Where(j => j.Status is JobExecutionStatus.Pending or JobExecutionStatus.Queued))
            {
                var blocked = JobGraphJson.ParseDependsOn(job.DependsOnJson).FirstOrDefault(key =>
                    all.Any(o => o.JobKey == key && o.Status is JobExecutionStatus.Failed or JobExecutionStatus.Cancelled or JobExecutionStatus.Skipped));
                if (blocked is null) continue;
                job.Status = JobExecutionStatus.Skipped;
                job.FinishedAt = now;
                job.Error = $"Skipped: dependency '{blocked}' did not succeed.";
                changed.Add(job);
                again = true;
            }
        } while (again);
        return changed;
    }
}
