/*
 * Input to TriggerDeploymentAsync; its defaults describe a manual trigger with no ref, commit,
 * idempotency key or verified signature.
 */
namespace BrinoRex.DeployCenter.Application;

public sealed record TriggerDeploymentRequest(
    Guid PipelineId,
    string? TriggeredBy = null,
    string? Note = null,
    string TriggerKind = "manual",
    string? TriggerRef = null,
    string? TriggerCommitSha = null,
    string? TriggerEvent = null,
    string? IdempotencyKey = null,
    bool SignatureVerified = false);
