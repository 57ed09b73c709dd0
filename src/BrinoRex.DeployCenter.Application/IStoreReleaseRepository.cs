/*
 * Stores releases per store app: list an app's releases, find one by the store's external release
 * id, list unsettled ones, and add or update them.
 */
namespace BrinoRex.DeployCenter.Application;

using BrinoRex.DeployCenter.Domain;

public interface IStoreReleaseRepository
{
    Task<IReadOnlyList<StoreRelease>> GetByStoreAppAsync(Guid storeAppId, CancellationToken ct = default);
    /// <summary>
    /// The external release id is looked up within the given app only.
    /// </summary>
    Task<StoreRelease?> GetByExternalReleaseIdAsync(Guid storeAppId, string externalReleaseId, CancellationToken ct = default);
    /// <summary>Releases still moving through the store (Uploaded or Submitted).</summary>
    Task<IReadOnlyList<StoreRelease>> GetUnsettledAsync(CancellationToken ct = default);
    Task AddAsync(StoreRelease release, CancellationToken ct = default);
    Task UpdateAsync(StoreRelease release, CancellationToken ct = default);
}
