namespace BrinoRex.DeployCenter.Application;

using BrinoRex.DeployCenter.Domain;

public interface IStoreJobRepository
{
    Task AddAsync(StoreJob job, CancellationToken ct = default);
    Task<StoreJob?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<StoreJob>> GetRecentByStoreAccountAsync(Guid storeAccountId, int limit, CancellationToken ct = default);
    /// <summary>Atomically moves the oldest due Queued job to Running (Attempt + 1) and returns it.</summary>
    Task<StoreJob?> TryClaimNextDueAsync(DateTimeOffset now, CancellationToken ct = default);
    Task UpdateAsync(StoreJob job, CancellationToken ct = default);
}
