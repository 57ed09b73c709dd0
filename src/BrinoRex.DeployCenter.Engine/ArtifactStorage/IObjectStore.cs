/*
 * Key-based object storage used by S3ArtifactStore: put, read, list by prefix and delete by
 * prefix. It also offers presigned PUT and GET URLs with a lifetime, meant for when
 * SupportsPresign is true.
 */
namespace BrinoRex.DeployCenter.Engine.ArtifactStorage;

/// <summary>Minimal object storage (S3 and compatibles) behind <see cref="S3ArtifactStore"/>.</summary>
public interface IObjectStore
{
    bool SupportsPresign { get; }
    Task PutAsync(string key, Stream content, CancellationToken ct = default);
    Task<Stream> OpenReadAsync(string key, CancellationToken ct = default);
    Task<IReadOnlyList<ObjectEntry>> ListAsync(string prefix, CancellationToken ct = default);
    Task DeleteByPrefixAsync(string prefix, CancellationToken ct = default);
    string PresignPut(string key, TimeSpan ttl);
    string PresignGet(string key, TimeSpan ttl);
}
