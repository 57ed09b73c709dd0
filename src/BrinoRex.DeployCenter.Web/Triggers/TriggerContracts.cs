namespace BrinoRex.DeployCenter.Web;

public sealed record PipelineTriggerDto(
    Guid Id,
    Guid PipelineId,
    string Kind,
    bool IsEnabled,
    bool HasSecret,
    string? CronExpression,
    DateTimeOffset? NextDueAt,
    DateTimeOffset? LastFiredAt,
    string? LastError,
    string? Description,
    string? RefPattern,
    string? EventFilter,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

public sealed record PipelineTriggerCreatedDto(PipelineTriggerDto Trigger, string? Token, string? HookUrl);

public sealed record TriggerTokenDto(Guid Id, string Token, string HookUrl);

public sealed record ProviderWebhookSyncDto(
    string Provider, string ExternalWebhookId, bool Updated, string DeliveryUrl, DateTimeOffset SynchronizedAt);

/// <summary>
/// The answer to an inbound delivery: the trigger run it produced, or
/// "accepted but not for us" for a ping or an event the filter rejects.
/// </summary>
public sealed record WebhookAcceptedDto(Guid? ExecutionId, bool Skipped = false);
