/*
 * Immutable records that hold one job definition and its ordered steps. Nullable members keep an
 * unset value distinct from an explicit zero, false or empty one.
 */
using System.Text.Json.Nodes;

namespace BrinoRex.DeployCenter.Web;

public sealed record JobYaml
{
    public string? Key { get; init; }
    public string? Name { get; init; }
    public int? Order { get; init; }
    public int? Priority { get; init; }
    public IReadOnlyList<string>? PreferredLabels { get; init; }
    public IReadOnlyList<string>? DependsOn { get; init; }
    public IReadOnlyList<BrinoRex.DeployCenter.Engine.Scheduling.RequirementDefinition>? Requirements { get; init; }
    public IReadOnlyList<BrinoRex.DeployCenter.Engine.Scheduling.ArtifactInputDefinition>? ArtifactInputs { get; init; }
    public int? TimeoutMinutes { get; init; }
    public bool? RetryOnRunnerLoss { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a job that lists no steps has zero steps rather than null.
    /// </summary>
    public IReadOnlyList<StepYaml> Steps { get; init; } = Array.Empty<StepYaml>();
}

public sealed record StepYaml
{
    public int? Order { get; init; }
    public string? Name { get; init; }
    public string? Handler { get; init; }
    /// <summary>
    /// Held as untyped JSON, so each handler's settings can take any shape.
    /// </summary>
    public JsonNode? Config { get; init; }
    public JsonNode? Assertions { get; init; }
    public int? TimeoutMinutes { get; init; }
}
