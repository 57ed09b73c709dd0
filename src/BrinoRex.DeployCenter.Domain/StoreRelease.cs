/*
 * Mutable entity for one release of a store app, keyed by the store's external release id. It
 * records version, build number, raw status text, metadata JSON and a release state.
 */
namespace BrinoRex.DeployCenter.Domain;

public sealed class StoreRelease
{
    public Guid Id { get; set; }
    public Guid StoreAppId { get; set; }
    public string ExternalReleaseId { get; set; } = string.Empty;
    public string? Version { get; set; }
    public string? BuildNumber { get; set; }
    public string? RawStatus { get; set; }
    public string? MetadataJson { get; set; }
    public StoreReleaseState State { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
