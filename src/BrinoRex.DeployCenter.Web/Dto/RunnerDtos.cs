using BrinoRex.DeployCenter.Application;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// One job a runner is running now, keyed by both the job execution and its parent execution.
/// </summary>
public sealed record RunnerActiveJobDto(
    Guid   JobExecutionId,
    Guid   ExecutionId,
    string JobKey,
    string JobName,
    string PipelineName);

/// <summary>
/// A runner as surfaced to the portal. Omits the stored token and the full detail log (individually requested).
/// <c>Performance</c> is the runner's live resource report (null until the first heartbeat after
/// the runner started reporting, or for runners that predate resource reporting).
/// </summary>
public sealed record RunnerSummaryDto(
    Guid   Id,
    string Name,
    string? Description,
    IReadOnlyDictionary<string, string> Capabilities,
    int    Slots,
    bool   IsEnabled,
    string? Version,
    DateTimeOffset RegisteredAt,
    DateTimeOffset LastSeenAt,
    bool   Online,
    IReadOnlyList<RunnerActiveJobDto> ActiveJobs,
    IReadOnlyList<Guid> AllowedPipelineIds,
    RunnerPerformanceSnapshot? Performance = null,
    string Role = "execution");

/// <summary>
/// Carries the runner's full allowed pipeline list, in the same shape as the summary's
/// AllowedPipelineIds.
/// </summary>
public sealed record SetRunnerAclRequest(IReadOnlyList<Guid> AllowedPipelineIds);

/// <summary>
/// Only the token's tail is exposed, so a token can be told apart without showing it. Role defaults
/// to "execution", matching RunnerSummaryDto's default.
/// </summary>
public sealed record RunnerRegistrationTokenDto(
    Guid              Id,
    string            Name,
    string            TokenTail,
    DateTimeOffset    CreatedAt,
    DateTimeOffset?   ExpiresAt,
    DateTimeOffset?   RevokedAt,
    DateTimeOffset?   LastUsedAt,
    DateTimeOffset?   ConsumedAt = null,
    Guid?             ConsumedByRunnerId = null,
    string            Role = "execution");
