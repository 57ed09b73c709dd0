using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IRunnerRegistrationTokenRepository
{
    Task<RunnerRegistrationToken?> GetByHashAsync(string tokenHash, CancellationToken ct = default);
    Task<RunnerRegistrationToken?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<RunnerRegistrationToken>> GetAllAsync(CancellationToken ct = default);
    Task AddAsync(RunnerRegistrationToken token, CancellationToken ct = default);
    Task RevokeAsync(Guid id, DateTimeOffset revokedAt, CancellationToken ct = default);

    /// <summary>Atomically marks an unused, unrevoked, unexpired token consumed by <paramref name="runnerId"/>; false when another registration won.</summary>
    Task<bool> TryConsumeAsync(Guid tokenId, Guid runnerId, DateTimeOffset now, CancellationToken ct = default);
}
