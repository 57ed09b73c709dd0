/*
 * Immutable records carry deployment execution data: step records nest inside job records, and
 * both sit in the details record beside a chain of execution summaries, while a separate request
 * lists ids to archive together.
 */
namespace BrinoRex.DeployCenter.Web;

public sealed record DeploymentStepExecutionDto(
    Guid Id,
    Guid PipelineStepId,
    int Order,
    string? StepName,
    string Status,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt,
    string? Log);

/// <summary>
/// SchedulingBlocker is the only optional parameter and becomes null when omitted.
/// </summary>
public sealed record DeploymentJobExecutionDto(
    Guid Id,
    string JobKey,
    string Name,
    int Order,
    string Status,
    IReadOnlyList<string> DependsOn,
    Guid? RunnerId,
    string? RunnerName,
    int Attempt,
    DateTimeOffset? QueuedAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt,
    string? Error,
    bool Ready,
    bool NoMatchingRunner,
    IReadOnlyList<DeploymentStepExecutionDto> Steps,
    string? SchedulingBlocker = null);

/// <summary>
/// Jobs defaults to null, so readers must handle its absence as well as an empty list.
/// </summary>
public sealed record DeploymentExecutionDetailsDto(
    DeploymentExecutionSummaryDto Execution,
    IReadOnlyList<DeploymentStepExecutionDto> Steps,
    IReadOnlyList<DeploymentExecutionSummaryDto> Chain,
    IReadOnlyList<DeploymentJobExecutionDto>? Jobs = null);

public sealed record BatchArchiveRequest(IReadOnlyList<Guid> Ids);
