/*
 * Stores store accounts: list, fetch by id, add and update; deleting an account also removes its
 * apps, releases and jobs.
 */
namespace BrinoRex.DeployCenter.Application;

using BrinoRex.DeployCenter.Domain;

public interface IStoreAccountRepository
{
    Task<IReadOnlyList<StoreAccount>> GetAllAsync(CancellationToken ct = default);
    Task<StoreAccount?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task AddAsync(StoreAccount account, CancellationToken ct = default);
    Task UpdateAsync(StoreAccount account, CancellationToken ct = default);
    /// <summary>Deletes the account with its apps, releases and jobs.</summary>
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
