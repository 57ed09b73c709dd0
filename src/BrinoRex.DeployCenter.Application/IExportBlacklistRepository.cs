namespace BrinoRex.DeployCenter.Application;

using BrinoRex.DeployCenter.Domain;

public interface IExportBlacklistRepository
{
    Task<IReadOnlyList<ExportBlacklist>> GetAllByPublisherAsync(Guid publisherId, CancellationToken ct = default);
    Task<ExportBlacklist?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task AddAsync(ExportBlacklist entry, CancellationToken ct = default);
    Task UpdateAsync(ExportBlacklist entry, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
    /// <summary>Replaces the publisher's whole list with active entries for the given paths (trimmed, '/'-normalized, blanks and repeats dropped).</summary>
    Task ReplacePublisherBlacklistAsync(Guid publisherId, IReadOnlyList<string> paths, CancellationToken ct = default);
}
