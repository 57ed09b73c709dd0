namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// Compact operational evidence for notification side effects that are safe to
/// publish to administrators. The receipt is useful for CI/admin auditability
/// without exposing webhook URLs, stream keys or full recipient token lists.
/// </summary>
public sealed record NotificationDeliveryReceiptDto(
    DateTimeOffset AttemptedAt,
    bool Success,
    string? ReceiptId,
    int? DeliveredCount,
    string? Audience,
    bool IdempotentReplay,
    string? Detail,
    string? Error);

public sealed record NotificationChannelTestResult(
    bool Success,
    string? Error,
    NotificationDeliveryReceiptDto? Receipt = null);
