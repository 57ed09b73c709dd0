/*
 * Mutable record of a runner registration token stored as a hash. It has optional expiry,
 * revocation, last-use and consumption times, plus the runner that consumed it. It also carries
 * the role, pipeline list, expected name, replace flag and capability profile to apply; the role
 * defaults to execution.
 */
namespace BrinoRex.DeployCenter.Domain;

public sealed class RunnerRegistrationToken
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string TokenHash { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }
    public DateTimeOffset? LastUsedAt { get; set; }
    public DateTimeOffset? ConsumedAt { get; set; }
    public Guid? ConsumedByRunnerId { get; set; }
    public string Role { get; set; } = RunnerRole.Execution;
    public string? AllowedPipelinesJson { get; set; }
    public string? ExpectedRunnerName { get; set; }
    public bool ReplaceExistingRunner { get; set; }
    public string? CapabilityProfileJson { get; set; }
}
