/*
 * Records for notification channel write requests and for the channel data returned to clients.
 */
namespace BrinoRex.DeployCenter.Web;

public sealed record NotificationChannelWriteRequest(
    string Name,
    string Kind,
    string? ConfigJson,
    string? Secret,
    IReadOnlyList<string>? Events,
    bool? IsEnabled,
    Guid? ProjectId = null);

/// <summary>
/// The returned shape reports HasSecret and carries no secret value, and Events is non-nullable
/// here.
/// </summary>
public sealed record NotificationChannelDto(
    Guid Id,
    Guid? ProjectId,
    string Name,
    string Kind,
    bool IsEnabled,
    string? ConfigJson,
    bool HasSecret,
    IReadOnlyList<string> Events,
    NotificationDeliveryReceiptDto? LastDelivery,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
