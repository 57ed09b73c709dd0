namespace BrinoRex.DeployCenter.Engine.Notifications;

/// <summary>What a sender learned from a successful delivery; safe to show (no URLs, tokens or full recipient lists).</summary>
public sealed record NotificationDeliveryResult(
    string? ReceiptId,
    int? DeliveredCount,
    string? Audience,
    bool IdempotentReplay,
    string? Detail);
