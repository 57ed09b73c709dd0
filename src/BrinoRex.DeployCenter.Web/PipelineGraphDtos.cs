using BrinoRex.DeployCenter.Engine.Scheduling;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// Per-job view of the pipeline graph for a single version. Exposes the scheduling
/// contract (requirements / artifact inputs / labels / timeout / retry / priority)
/// and the job's dependencies.
/// </summary>
public sealed record PipelineJobGraphNodeDto(
    Guid? Id,
    string Key,
    string Name,
    int Order,
    IReadOnlyList<string> DependsOn,
    IReadOnlyList<RequirementDefinition> Requirements,
    IReadOnlyList<ArtifactInputDefinition> ArtifactInputs,
    int? TimeoutMinutes,
    bool RetryOnRunnerLoss,
    int Priority = 0,
    IReadOnlyList<string>? PreferredLabels = null);

/// <summary>
/// Response payload for the pipeline graph read endpoint.
/// </summary>
public sealed record PipelineGraphDto(
    bool IsLegacyDefault,
    IReadOnlyList<PipelineJobGraphNodeDto> Jobs,
    IReadOnlyDictionary<Guid, string> StepAssignments);

/// <summary>
/// Request body for the pipeline graph write endpoint.
/// </summary>
public sealed record PipelineGraphWriteRequest(
    IReadOnlyList<PipelineJobGraphNodeDto> Jobs,
    IReadOnlyDictionary<Guid, string> StepAssignments,
    IReadOnlyList<Guid>? DeletedStepIds = null);
