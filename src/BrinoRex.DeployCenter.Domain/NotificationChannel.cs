/*
 * A notification target of one Kind, optionally bound to a project, carrying JSON config, a
 * protected secret, subscribed event names and the last delivery receipt.
 */
namespace BrinoRex.DeployCenter.Domain;

public sealed class NotificationChannel
{
    public Guid Id { get; set; }
    public Guid? ProjectId { get; set; }
    public string Name { get; set; } = string.Empty;
    public NotificationChannelKind Kind { get; set; }
    public bool IsEnabled { get; set; }
    public string? ConfigJson { get; set; }
    public string? SecretCipher { get; set; }
    /// <summary>Comma-separated subscribed event names (DeploymentEventKind names).</summary>
    public string? Events { get; set; }
    public string? LastDeliveryReceiptJson { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
