namespace BrinoRex.DeployCenter.Engine.Notifications;

/// <summary>What happened. Every name but <see cref="Started"/> (used by channel test sends) can be subscribed to by a channel.</summary>
public enum DeploymentEventKind
{
    Started,
    Succeeded,
    Failed,
    Cancelled,
    WaitingApproval,
    Down,
    Recovered,
    Timeout
}
