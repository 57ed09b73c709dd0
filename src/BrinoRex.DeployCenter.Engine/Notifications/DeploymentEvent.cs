namespace BrinoRex.DeployCenter.Engine.Notifications;

/// <summary>
/// One notifiable event. <paramref name="SourceId"/> is the deployment execution, or the service monitor for
/// Down/Recovered; <paramref name="PipelineId"/> decides the project whose channels are notified.
/// </summary>
public sealed record DeploymentEvent(
    Guid SourceId,
    Guid PipelineId,
    DeploymentEventKind Kind,
    string TriggeredBy,
    string? Message,
    DateTimeOffset OccurredAt);
