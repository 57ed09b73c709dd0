/*
 * One run of a pipeline: its status, who or what triggered it, its timing, an archive flag, and
 * links used by retries.
 */
namespace BrinoRex.DeployCenter.Domain;

public sealed class DeploymentExecution
{
    public Guid Id { get; set; }
    public Guid PipelineId { get; set; }
    public DeploymentStatus Status { get; set; }
    public string TriggeredBy { get; set; } = "";
    public string? Note { get; set; }
    public string TriggerKind { get; set; } = "manual";
    public string? TriggerRef { get; set; }
    public string? TriggerCommitSha { get; set; }
    public string? TriggerEvent { get; set; }
    /// <summary>
    /// GetByIdempotencyKeyAsync looks executions up by this key within one pipeline.
    /// </summary>
    public string? IdempotencyKey { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public bool IsArchived { get; set; }
    public int? StartFromStepOrder { get; set; }
    /// <summary>
    /// GetChainByRootIdAsync loads a retry chain by this root id, root included, oldest first.
    /// </summary>
    public Guid? RootExecutionId { get; set; }
    public Guid? ParentExecutionId { get; set; }
}
