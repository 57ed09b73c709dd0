namespace BrinoRex.DeployCenter.Domain;

public sealed class DeploymentJobExecution
{
    public Guid Id { get; set; }
    public Guid DeploymentExecutionId { get; set; }
    /// <summary>Null for the legacy single "default" job.</summary>
    public Guid? PipelineJobId { get; set; }
    public string JobKey { get; set; } = "default";
    public string Name { get; set; } = "";
    public int Order { get; set; }
    public int Priority { get; set; }
    public JobExecutionStatus Status { get; set; }
    public string? DependsOnJson { get; set; }
    public string? RequirementsJson { get; set; }
    public string? ArtifactInputsJson { get; set; }
    public string? PreferredLabelsJson { get; set; }
    public int? TimeoutMinutes { get; set; }
    public bool RetryOnRunnerLoss { get; set; }
    public Guid? RunnerId { get; set; }
    public string? RunnerName { get; set; }
    public int Attempt { get; set; }
    public DateTimeOffset? QueuedAt { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public DateTimeOffset? LeaseUntil { get; set; }
    public string? Error { get; set; }
    /// <summary>Set when a retry copied this succeeded job from an earlier run instead of re-running it.</summary>
    public Guid? SourceJobExecutionId { get; set; }
    /// <summary>Bumped on every write; the optimistic-concurrency token of TryUpdateAsync.</summary>
    public int Version { get; set; }
}
