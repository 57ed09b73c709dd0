/*
 * Creates the job rows of one execution from a pipeline's job definitions, all Pending with the
 * same queued time, copying keys, settings and JSON columns verbatim. A pipeline with no jobs gets
 * a single job keyed "default" with no dependencies or requirements. Replan copies an existing job
 * row under a new id for another execution, resetting status and queued time.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Engine.Scheduling;

/// <summary>Turns a pipeline's job graph into the job rows of one execution (one "default" job for legacy pipelines).</summary>
public sealed class JobPlanner
{
    /// <summary>
    /// Key of the single job planned for a pipeline that defines no jobs.
    /// </summary>
    public const string DefaultJobKey = "default";

    public IReadOnlyList<DeploymentJobExecution> Plan(DeploymentExecution execution, IReadOnlyList<PipelineJob> pipelineJobs, DateTimeOffset now)
    {
        if (pipelineJobs.Count == 0)
            return [new DeploymentJobExecution
            {
                // A new id on every call, so planning twice for one execution yields distinct
                // rows.
                Id = Guid.NewGuid(),
                DeploymentExecutionId = execution.Id,
                JobKey = DefaultJobKey,
                Name = "Default",
                Status = JobExecutionStatus.Pending,
                QueuedAt = now
            }];

        // Sorted by Order, so jobs with orders 2 and 1 come back as the order-1 job first, and
        // ties keep input order; dependency JSON is copied without being checked.
        return pipelineJobs.OrderBy(j => j.Order).Select(j => new DeploymentJobExecution
        {
            Id = Guid.NewGuid(),
            DeploymentExecutionId = execution.Id,
            PipelineJobId = j.Id,
            JobKey = j.Key,
            Name = j.Name,
            Order = j.Order,
            Priority = j.Priority,
            DependsOnJson = j.DependsOnJson,
            RequirementsJson = j.RequirementsJson,
            ArtifactInputsJson = j.ArtifactInputsJson,
            PreferredLabelsJson = j.PreferredLabelsJson,
            TimeoutMinutes = j.TimeoutMinutes,
            RetryOnRunnerLoss = j.RetryOnRunnerLoss,
            Status = JobExecutionStatus.Pending,
            QueuedAt = now
        }).ToList();
    }

    /// <summary>A fresh Pending copy of <paramref name="source"/> for a retry execution.</summary>
    public DeploymentJobExecution Replan(DeploymentJobExecution source, Guid executionId, DateTimeOffset now) => new()
    {
        Id = Guid.NewGuid(),
        DeploymentExecutionId = executionId,
        PipelineJobId = source.PipelineJobId,
        JobKey = source.JobKey,
        Name = source.Name,
        Order = source.Order,
        Priority = source.Priority,
        DependsOnJson = source.DependsOnJson,
        RequirementsJson = source.RequirementsJson,
        ArtifactInputsJson = source.ArtifactInputsJson,
        PreferredLabelsJson = source.PreferredLabelsJson,
        TimeoutMinutes = source.TimeoutMinutes,
        RetryOnRunnerLoss = source.RetryOnRunnerLoss,
        Status = JobExecutionStatus.Pending,
        QueuedAt = now
    };
}
