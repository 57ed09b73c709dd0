/*
 * Storage contract for registered runners, found by id, name or token hash, with full-row writes
 * and two writes keyed by runner id.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IRunnerRepository
{
    Task<Runner?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<Runner?> GetByNameAsync(string name, CancellationToken ct = default);
    Task<Runner?> GetByTokenHashAsync(string tokenHash, CancellationToken ct = default);
    Task<IReadOnlyList<Runner>> GetAllAsync(CancellationToken ct = default);
    Task AddAsync(Runner runner, CancellationToken ct = default);
    Task UpdateAsync(Runner runner, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Heartbeat write: the last-seen time plus performance and capabilities JSON, either of which
    /// may be null.
    /// </summary>
    Task UpdateHeartbeatAsync(Guid runnerId, DateTimeOffset seenAt, string? performanceJson, string? capabilitiesJson, CancellationToken ct = default);
    /// <summary>
    /// Takes only a time, for contact that brings no performance or capabilities data.
    /// </summary>
    Task TouchLastSeenAsync(Guid runnerId, DateTimeOffset seenAt, CancellationToken ct = default);
}
