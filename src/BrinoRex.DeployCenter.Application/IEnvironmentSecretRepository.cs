/*
 * Stores an environment's secrets keyed by name: list them, fetch one, upsert one, delete one by
 * name, or delete every secret of an environment at once.
 */
namespace BrinoRex.DeployCenter.Application;

using BrinoRex.DeployCenter.Domain;

public interface IEnvironmentSecretRepository
{
    Task<IReadOnlyList<EnvironmentSecret>> GetByEnvironmentAsync(Guid environmentId, CancellationToken ct = default);
    Task<EnvironmentSecret?> GetByEnvironmentAndNameAsync(Guid environmentId, string name, CancellationToken ct = default);
    Task UpsertAsync(EnvironmentSecret secret, CancellationToken ct = default);
    Task DeleteAsync(Guid environmentId, string name, CancellationToken ct = default);
    Task DeleteByEnvironmentAsync(Guid environmentId, CancellationToken ct = default);
}
