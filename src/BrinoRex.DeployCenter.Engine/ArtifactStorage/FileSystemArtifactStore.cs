/*
 * Stores deployment artifacts as files under the configured root, with one folder per execution
 * (its guid in N format) and one subfolder per job key. Reads go through ExistingFile, which
 * reports unsafe segments and missing files as null instead of throwing. Saves stream into a
 * temporary file beside the job folders, enforce the size limit, then move the file into place.
 * Retention deletes whole execution folders judged by their newest file. Presigned uploads are not
 * offered.
 */
using Microsoft.Extensions.Logging;

namespace BrinoRex.DeployCenter.Engine.ArtifactStorage;

/// <summary>Artifacts on disk: <c>Root/{executionId}/{jobKey}/{name}</c>.</summary>
public sealed class FileSystemArtifactStore(ArtifactStoreOptions options, ILogger<FileSystemArtifactStore> logger) : IArtifactStore
{
    /// <summary>
    /// The N format is 32 hex digits without dashes, and DeleteExpiredAsync only considers folders
    /// named this way.
    /// </summary>
    private string ExecutionDirectory(Guid executionId) => Path.Combine(options.Root, executionId.ToString("N"));

    public IReadOnlyList<ArtifactEntry> ListAll(Guid executionId)
    {
        var dir = ExecutionDirectory(executionId);
        // Each subfolder is listed as a job key through List, which re-checks the name. Loose
        // files at this level, such as an upload temp file, are never listed.
        return Directory.Exists(dir)
            ? [.. Directory.EnumerateDirectories(dir).SelectMany(d => List(executionId, Path.GetFileName(d)))]
            : [];
    }

    public IReadOnlyList<ArtifactEntry> List(Guid executionId, string jobKey)
    {
        // An unsafe job key such as ".." lists nothing instead of throwing, so listing cannot
        // reach outside the execution folder.
        if (!ArtifactNames.IsSafe(jobKey)) return [];
        var dir = new DirectoryInfo(Path.Combine(ExecutionDirectory(executionId), jobKey));
        return dir.Exists
            ? [.. dir.EnumerateFiles().OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .Select(f => new ArtifactEntry(f.Name, f.Length, new DateTimeOffset(f.LastWriteTimeUtc), jobKey))]
            : [];
    }

    private string? ExistingFile(Guid executionId, string jobKey, string name)
    {
        // Both job key and name must each be one safe path segment; otherwise the artifact is
        // reported absent.
        if (!ArtifactNames.IsSafe(jobKey) || !ArtifactNames.IsSafe(name)) return null;
        var path = Path.Combine(ExecutionDirectory(executionId), jobKey, name);
        return File.Exists(path) ? path : null;
    }

    public Task<ArtifactDownload?> OpenDownloadAsync(Guid executionId, string jobKey, string name, CancellationToken ct = default) =>
        Task.FromResult<ArtifactDownload?>(ExistingFile(executionId, jobKey, name) is { } path ? new ArtifactDownload.LocalPath(path) : null);

    public Task<Stream?> OpenReadAsync(Guid executionId, string jobKey, string name, CancellationToken ct = default) =>
        Task.FromResult<Stream?>(ExistingFile(executionId, jobKey, name) is { } path ? File.OpenRead(path) : null);

    public async Task<ArtifactEntry> SaveStreamAsync(Guid executionId, string jobKey, string name, Stream body, CancellationToken ct = default)
    {
        // Sanitize keeps only the last segment, so "build\out\app.zip" becomes "app.zip", and it
        // throws for a name like "..". RequireSafe throws for a bad job key before any folder is
        // created.
        var file = ArtifactNames.Sanitize(name);
        var jobDir = Directory.CreateDirectory(Path.Combine(ExecutionDirectory(executionId), ArtifactNames.RequireSafe(jobKey)));
        // Written beside the job folders first, so a half-written file is never listed.
        var temp = Path.Combine(ExecutionDirectory(executionId), $".upload-{Guid.NewGuid():N}");
        try
        {
            // The copy throws once MaxFileBytes is exceeded, and the finally block then removes
            // the partial temp file.
            await using (var output = File.Create(temp))
                await ArtifactNames.CopyBoundedAsync(body, output, options.MaxFileBytes, ct);
            var target = Path.Combine(jobDir.FullName, file);
            // Overwriting replaces an earlier artifact of the same name in this job.
            File.Move(temp, target, overwrite: true);
            var info = new FileInfo(target);
            logger.LogInformation("Stored artifact {Name} ({Size} bytes) for job {JobKey} of execution {ExecutionId}.", file, info.Length, jobKey, executionId);
            return new ArtifactEntry(file, info.Length, new DateTimeOffset(info.LastWriteTimeUtc), jobKey);
        }
        finally
        {
            // After a successful move the temp path no longer exists, and File.Delete ignores a
            // missing file, so this only cleans up after a failure.
            File.Delete(temp);
        }
    }

    public bool SupportsPresignedUpload => false;

    public PresignedUpload? PresignUpload(Guid executionId, string jobKey, string name) => null;

    public Task<int> DeleteExpiredAsync(DateTimeOffset cutoff, CancellationToken ct = default)
    {
        var removed = 0;
        if (!Directory.Exists(options.Root)) return Task.FromResult(0);
        foreach (var dir in new DirectoryInfo(options.Root).EnumerateDirectories())
        {
            ct.ThrowIfCancellationRequested();
            // Anything under the root not named as an N-format guid is left alone.
            if (!Guid.TryParseExact(dir.Name, "N", out _)) continue;
            var files = dir.EnumerateFiles("*", SearchOption.AllDirectories).ToList();
            // Age is taken from the newest file at any depth, and an empty folder uses its own
            // write time. Files written on days 1 and 20 with a cutoff of day 15 keep the folder.
            var newest = files.Count == 0 ? dir.LastWriteTimeUtc : files.Max(f => f.LastWriteTimeUtc);
            if (new DateTimeOffset(newest) >= cutoff) continue;
            dir.Delete(recursive: true);
            removed++;
            logger.LogInformation("Removed expired artifacts of execution {Execution}.", dir.Name);
        }
        return Task.FromResult(removed);
    }
}
