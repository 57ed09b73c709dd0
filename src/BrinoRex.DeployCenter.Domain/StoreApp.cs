/*
 * Mutable entity for an app inside a store account. The app is identified there by ExternalAppId
 * and is optionally linked to a project, with a test channel. IsActive starts false.
 */
namespace BrinoRex.DeployCenter.Domain;

public sealed class StoreApp
{
    public Guid Id { get; set; }
    public Guid StoreAccountId { get; set; }
    public Guid? ProjectId { get; set; }
    public string ExternalAppId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? TestChannel { get; set; }
    public bool IsActive { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
