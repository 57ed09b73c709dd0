/*
 * Immutable records carry runner job data: a claim response holds leased jobs with their steps and
 * job ids to cancel, while step status and log requests report progress back.
 */
namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// One concrete pipeline step inside a leased job execution.
/// </summary>
public sealed record RunnerJobLeaseStepDto(
    Guid PipelineStepId,
    int Order,
    string Name,
    string HandlerType,
    string HandlerConfigJson,
    string AssertionsJson,
    int? TimeoutMinutes,
    bool AlreadySucceeded);

/// <summary>
/// Groups a job's steps under one job execution; LeaseSeconds gives the lease length.
/// </summary>
public sealed record RunnerJobLeaseDto(
    Guid JobExecutionId,
    Guid ExecutionId,
    string JobKey,
    string JobName,
    int LeaseSeconds,
    IReadOnlyList<RunnerJobLeaseStepDto> Steps);

public sealed record RunnerClaimResponse(
    IReadOnlyList<RunnerJobLeaseDto> Jobs,
    IReadOnlyList<Guid> CancelJobIds);

/// <summary>
/// StepExecutionId is nullable, so a status report may omit it.
/// </summary>
public sealed record RunnerStepStatusRequest(
    Guid PipelineStepId,
    int Order,
    string Status,
    Guid? StepExecutionId);

/// <summary>
/// Status replies also carry job ids to cancel.
/// </summary>
public sealed record RunnerStepStatusResponse(
    Guid StepExecutionId,
    IReadOnlyList<Guid> CancelJobIds);

public sealed record RunnerStepLogRequest(Guid StepExecutionId, string Chunk);
