namespace BrinoRex.DeployCenter.Engine.Scheduling;

/// <summary>One job of a pipeline graph as <see cref="PipelineGraphValidator"/> sees it.</summary>
public sealed record GraphJobDefinition(
    string Key,
    IReadOnlyList<string> DependsOn,
    IReadOnlyList<string> ArtifactInputJobKeys,
    IReadOnlyList<string> StepHandlerTypes,
    IReadOnlyList<string?> StepHandlerConfigs,
    IReadOnlyList<RequirementDefinition>? Requirements);
