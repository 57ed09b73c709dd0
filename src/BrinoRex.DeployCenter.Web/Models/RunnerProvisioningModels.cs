/*
 * Immutable records for runner provisioning: a plan of targets, per-target outcomes, token audit
 * entries, a run result combining them, and an operation wrapper that tracks status and timing.
 */
namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// When omitted, ExecutionMode defaults to "local" and ProvisionerName to null.
/// </summary>
public sealed record RunnerProvisioningPlanDto(
    string EngineBaseUrl,
    string HostBaseUrl,
    bool HostExecutionAllowed,
    IReadOnlyList<RunnerProvisioningTargetPlanDto> Targets,
    string ExecutionMode = "local",
    string? ProvisionerName = null);

public sealed record RunnerProvisioningTargetResultDto(
    string VmName,
    string RunnerName,
    string OperatingSystem,
    string Status,
    bool Online,
    string? Message,
    string? Error);

public sealed record RunnerProvisioningTokenAuditDto(
    string Name,
    string TokenTail,
    DateTimeOffset ExpiresAt);

public sealed record RunnerProvisioningRunResultDto(
    string EngineBaseUrl,
    string HostBaseUrl,
    DateTimeOffset AssetExpiresAt,
    IReadOnlyList<RunnerProvisioningTokenAuditDto> Tokens,
    IReadOnlyList<RunnerProvisioningTargetResultDto> Targets);

/// <summary>
/// StartedAt, FinishedAt, Result and Error are nullable and can be unset.
/// </summary>
public sealed record RunnerProvisioningOperationDto(
    Guid Id,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt,
    RunnerProvisioningRunResultDto? Result,
    string? Error)
{
    /// <summary>
    /// Exact, case-sensitive match: only "Succeeded", "Failed" or "Canceled" yield true, so
    /// "Running" or "succeeded" count as non-terminal.
    /// </summary>
    public bool IsTerminal => Status is "Succeeded" or "Failed" or "Canceled";
}
