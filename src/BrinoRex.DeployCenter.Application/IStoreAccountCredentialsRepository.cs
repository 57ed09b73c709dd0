/*
 * Storage contract for a store account's credentials, keyed by store account id rather than by a
 * credentials id.
 */
namespace BrinoRex.DeployCenter.Application;

using BrinoRex.DeployCenter.Domain;

public interface IStoreAccountCredentialsRepository
{
    /// <summary>
    /// The result is nullable, since an account may have no credentials row.
    /// </summary>
    Task<StoreAccountCredentials?> GetByStoreAccountIdAsync(Guid storeAccountId, CancellationToken ct = default);
    Task AddAsync(StoreAccountCredentials credentials, CancellationToken ct = default);
    Task UpdateAsync(StoreAccountCredentials credentials, CancellationToken ct = default);
    Task DeleteByStoreAccountIdAsync(Guid storeAccountId, CancellationToken ct = default);
}
