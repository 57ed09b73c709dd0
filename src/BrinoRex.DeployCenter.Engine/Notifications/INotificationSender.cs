using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Engine.Notifications;

public interface INotificationSender
{
    NotificationChannelKind Kind { get; }

    /// <summary>Delivers the event; throws (an <see cref="InvalidOperationException"/> with a safe message) when it could not.</summary>
    Task<NotificationDeliveryResult> SendAsync(NotificationChannel channel, DeploymentEvent evt, string? secret, CancellationToken ct = default);
}
