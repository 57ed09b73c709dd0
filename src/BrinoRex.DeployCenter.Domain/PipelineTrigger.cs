/*
 * A way to start a pipeline: a manual, webhook or schedule trigger, with a webhook token and
 * secret, cron schedule state, last-fire bookkeeping and optional filters.
 */
namespace BrinoRex.DeployCenter.Domain;

public sealed class PipelineTrigger
{
    public Guid Id { get; set; }
    public Guid PipelineId { get; set; }
    public PipelineTriggerKind Kind { get; set; }
    public bool IsEnabled { get; set; }
    /// <summary>Delivery token of a webhook trigger (<c>/api/hooks/{token}</c>); null for schedules.</summary>
    public string? Token { get; set; }
    public string? SecretCipher { get; set; }
    public string? CronExpression { get; set; }
    public DateTimeOffset? NextDueAt { get; set; }
    public DateTimeOffset? LastFiredAt { get; set; }
    public string? LastError { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Optional filters on incoming events, by ref pattern and by event name.
    /// </summary>
    public string? RefPattern { get; set; }
    public string? EventFilter { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
