namespace BrinoRex.DeployCenter.Engine.Notifications;

public interface IDeploymentNotifier
{
    /// <summary>Sends the event to every enabled channel of the pipeline's project subscribed to its kind. Never throws.</summary>
    Task NotifyAsync(DeploymentEvent evt, CancellationToken ct = default);
}
