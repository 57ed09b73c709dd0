namespace BrinoRex.DeployCenter.Application;

using BrinoRex.DeployCenter.Domain;

public interface IPublisherRepository
{
    /// <summary>Publishers that are not archived (IsActive), by short name.</summary>
    Task<IReadOnlyList<Publisher>> GetAllAsync(CancellationToken ct = default);
    Task<IReadOnlyList<Publisher>> GetAllIncludingArchivedAsync(CancellationToken ct = default);
    Task<Publisher?> GetByIdAsync(Guid id, CancellationToken ct = default);
    /// <summary>Archived publishers included, so a short name stays unique.</summary>
    Task<Publisher?> GetByShortNameAsync(string shortName, CancellationToken ct = default);
    Task AddAsync(Publisher publisher, CancellationToken ct = default);
    Task UpdateAsync(Publisher publisher, CancellationToken ct = default);
    Task ArchiveAsync(Guid id, CancellationToken ct = default);
}
