namespace BrinoRex.DeployCenter.Domain;

public sealed class PipelineJob
{
    public Guid Id { get; set; }
    public Guid PipelineId { get; set; }
    /// <summary>Unique within the pipeline; dependencies and artifact inputs name jobs by key.</summary>
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Order { get; set; }
    public int Priority { get; set; }
    /// <summary>JSON columns, read and written through Engine.Scheduling.JobGraphJson; null reads as empty.</summary>
    public string? DependsOnJson { get; set; }
    public string? RequirementsJson { get; set; }
    public string? ArtifactInputsJson { get; set; }
    public string? PreferredLabelsJson { get; set; }
    public int? TimeoutMinutes { get; set; }
    public bool RetryOnRunnerLoss { get; set; }
}
