/*
 * Storage contract for store apps, found by id, per store account or by the store's own app id.
 */
namespace BrinoRex.DeployCenter.Application;

using BrinoRex.DeployCenter.Domain;

public interface IStoreAppRepository
{
    Task<StoreApp?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<StoreApp>> GetByStoreAccountAsync(Guid storeAccountId, CancellationToken ct = default);
    /// <summary>
    /// External ids are matched within one store account, not across accounts.
    /// </summary>
    Task<StoreApp?> GetByExternalAppIdAsync(Guid storeAccountId, string externalAppId, CancellationToken ct = default);
    Task AddAsync(StoreApp app, CancellationToken ct = default);
    Task UpdateAsync(StoreApp app, CancellationToken ct = default);
    /// <summary>Deletes the app with its releases and jobs.</summary>
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
