using BrinoRex.DeployCenter.Engine.Scheduling;

namespace BrinoRex.DeployCenter.Engine.ArtifactStorage;

/// <summary>Artifacts filed per deployment execution and job key.</summary>
public interface IArtifactStore
{
    IReadOnlyList<ArtifactEntry> ListAll(Guid executionId);

    IReadOnlyList<ArtifactEntry> List(Guid executionId, string jobKey);

    /// <summary>Download by name alone: the legacy <c>default</c> job first, then any job holding that name.</summary>
    Task<ArtifactDownload?> OpenDownloadAsync(Guid executionId, string name, CancellationToken ct = default) =>
        ListAll(executionId).OrderBy(a => a.JobKey != JobPlanner.DefaultJobKey)
            .FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.Ordinal)) is { } hit
            ? OpenDownloadAsync(executionId, hit.JobKey, name, ct)
            : Task.FromResult<ArtifactDownload?>(null);

    Task<ArtifactDownload?> OpenDownloadAsync(Guid executionId, string jobKey, string name, CancellationToken ct = default);

    /// <summary>Reads an artifact in-process (embedded runner inputs); null when absent.</summary>
    Task<Stream?> OpenReadAsync(Guid executionId, string jobKey, string name, CancellationToken ct = default);

    Task<ArtifactEntry> SaveStreamAsync(Guid executionId, string jobKey, string name, Stream body, CancellationToken ct = default);

    bool SupportsPresignedUpload { get; }

    PresignedUpload? PresignUpload(Guid executionId, string jobKey, string name);

    /// <summary>Removes every execution's artifacts last written before <paramref name="cutoff"/>; returns how many executions.</summary>
    Task<int> DeleteExpiredAsync(DateTimeOffset cutoff, CancellationToken ct = default);
}
