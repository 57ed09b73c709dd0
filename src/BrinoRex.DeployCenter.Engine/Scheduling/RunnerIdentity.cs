using BrinoRex.DeployCenter.Application;

namespace BrinoRex.DeployCenter.Engine.Scheduling;

/// <summary>What the scheduler knows about a runner asking for work.</summary>
public sealed record RunnerIdentity(
    Guid Id,
    string Name,
    IReadOnlyDictionary<string, string> Capabilities,
    IReadOnlyList<Guid> AllowedPipelines,
    bool IsEnabled,
    RunnerPerformanceSnapshot? Performance)
{
    /// <summary>The engine-hosted runner is unrestricted; every other runner claims only jobs of its allowed pipelines.</summary>
    public bool IsEmbedded => string.Equals(Name, "embedded", StringComparison.OrdinalIgnoreCase);

    public bool MayRunPipeline(Guid pipelineId) => IsEmbedded || AllowedPipelines.Contains(pipelineId);
}
