/*
 * Mutable entity for a store account on one platform, with the project ids it may serve and the
 * time and error of its last sync.
 */
namespace BrinoRex.DeployCenter.Domain;

public sealed class StoreAccount
{
    public Guid Id { get; set; }
    public StorePlatform Platform { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<Guid> AllowedProjectIds { get; set; } = [];
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset? LastSyncAt { get; set; }
    public string? LastSyncError { get; set; }
}
