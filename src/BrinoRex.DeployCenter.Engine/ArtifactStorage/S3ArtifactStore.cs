/*
 * Maps artifacts onto object keys built from the root prefix, the execution guid, the job key and
 * the name. Listing, existence checks and retention all work from the object store's prefix
 * listing. Downloads become presigned GET redirects when the object store can presign, and
 * otherwise a stream opened on demand. Saves buffer the body in a self-deleting temp file so the
 * PUT gets a seekable stream.
 */
namespace BrinoRex.DeployCenter.Engine.ArtifactStorage;

/// <summary>Artifacts in an object store under <c>{Prefix}/{executionId}/{jobKey}/{name}</c>; downloads are presigned redirects.</summary>
public sealed class S3ArtifactStore(IObjectStore objects, S3ArtifactStoreOptions options) : IArtifactStore
{
    /// <summary>
    /// Slashes are trimmed and one is appended, so "/artifacts/" gives "artifacts/". A blank prefix
    /// puts execution folders at the top level of the store.
    /// </summary>
    private string Root => string.IsNullOrWhiteSpace(options.Prefix) ? "" : options.Prefix.Trim('/') + "/";
    private string ExecutionPrefix(Guid executionId) => $"{Root}{executionId:N}/";
    private string Key(Guid executionId, string jobKey, string name) => $"{ExecutionPrefix(executionId)}{jobKey}/{name}";

    private IReadOnlyList<ArtifactEntry> ListPrefix(Guid executionId, string prefix)
    {
        var execPrefix = ExecutionPrefix(executionId);
        // This blocks on the asynchronous listing because the List methods it serves are
        // synchronous. Keys are split after the execution prefix, and only job/name pairs with
        // exactly two segments count, so deeper keys are ignored. For example,
        // "artifacts/{guid}/build/app.zip" yields job "build" and name "app.zip".
        return [.. objects.ListAsync(prefix).GetAwaiter().GetResult()
            .Select(o => (o, parts: o.Key[execPrefix.Length..].Split('/')))
            .Where(x => x.parts.Length == 2)
            .Select(x => new ArtifactEntry(x.parts[1], x.o.Size, x.o.LastModified, x.parts[0]))
            .OrderBy(a => a.JobKey, StringComparer.OrdinalIgnoreCase).ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase)];
    }

    public IReadOnlyList<ArtifactEntry> ListAll(Guid executionId) => ListPrefix(executionId, ExecutionPrefix(executionId));

    public IReadOnlyList<ArtifactEntry> List(Guid executionId, string jobKey) =>
        ArtifactNames.IsSafe(jobKey) ? ListPrefix(executionId, $"{ExecutionPrefix(executionId)}{jobKey}/") : [];

    private async Task<string?> ExistingKeyAsync(Guid executionId, string jobKey, string name, CancellationToken ct)
    {
        if (!ArtifactNames.IsSafe(jobKey) || !ArtifactNames.IsSafe(name)) return null;
        var key = Key(executionId, jobKey, name);
        // Listing with the key itself as prefix also returns longer keys such as "app.zip.sig", so
        // only an exact key match counts.
        return (await objects.ListAsync(key, ct)).Any(o => o.Key == key) ? key : null;
    }

    public async Task<ArtifactDownload?> OpenDownloadAsync(Guid executionId, string jobKey, string name, CancellationToken ct = default)
    {
        if (await ExistingKeyAsync(executionId, jobKey, name, ct) is not { } key) return null;
        // The presigned URL lasts PresignTtl (15 minutes by default). The stream variant only
        // opens the object when its Open function is called.
        return objects.SupportsPresign
            ? new ArtifactDownload.RemoteUrl(objects.PresignGet(key, options.PresignTtl))
            : new ArtifactDownload.StreamContent(c => objects.OpenReadAsync(key, c));
    }

    public async Task<Stream?> OpenReadAsync(Guid executionId, string jobKey, string name, CancellationToken ct = default) =>
        await ExistingKeyAsync(executionId, jobKey, name, ct) is { } key ? await objects.OpenReadAsync(key, ct) : null;

    public async Task<ArtifactEntry> SaveStreamAsync(Guid executionId, string jobKey, string name, Stream body, CancellationToken ct = default)
    {
        var file = ArtifactNames.Sanitize(name);
        var key = Key(executionId, ArtifactNames.RequireSafe(jobKey), file);
        // The request body is not seekable and has no length: buffer it on disk before the PUT.
        await using var buffer = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.DeleteOnClose);
        // The copy throws once MaxFileBytes is exceeded. DeleteOnClose removes the temp file when
        // the buffer is disposed, on success or failure.
        var size = await ArtifactNames.CopyBoundedAsync(body, buffer, options.MaxFileBytes, ct);
        // Rewinds the buffer so PutAsync uploads from the first byte.
        buffer.Position = 0;
        await objects.PutAsync(key, buffer, ct);
        // The returned time is the local clock, while later listings report the store's own
        // modification time.
        return new ArtifactEntry(file, size, DateTimeOffset.UtcNow, jobKey);
    }

    public bool SupportsPresignedUpload => objects.SupportsPresign;

    public PresignedUpload? PresignUpload(Guid executionId, string jobKey, string name)
    {
        // Returns null when presigning is unsupported or the job key is unsafe, but an unsafe name
        // still throws from Sanitize.
        if (!objects.SupportsPresign || !ArtifactNames.IsSafe(jobKey)) return null;
        var key = Key(executionId, jobKey, ArtifactNames.Sanitize(name));
        return new PresignedUpload(objects.PresignPut(key, options.PresignTtl), "PUT", new Dictionary<string, string>(), key);
    }

    public async Task<int> DeleteExpiredAsync(DateTimeOffset cutoff, CancellationToken ct = default)
    {
        // Objects under the root are grouped by their first segment. A group named as an execution
        // guid expires only when even its newest object is older than the cutoff. Objects modified
        // on days 3 and 10 with a cutoff of day 8 therefore survive.
        var expired = (await objects.ListAsync(Root, ct))
            .GroupBy(o => o.Key[Root.Length..].Split('/')[0])
            .Where(g => Guid.TryParseExact(g.Key, "N", out _) && g.Max(o => o.LastModified) < cutoff)
            .Select(g => g.Key).ToList();
        foreach (var execution in expired)
            await objects.DeleteByPrefixAsync($"{Root}{execution}/", ct);
        // The count is of executions removed, not of objects.
        return expired.Count;
    }
}
