/*
 * Mutable entity for a registered runner. It holds the runner's role, token hash, capability, slot
 * and pipeline settings, and its last-seen time, which IsOnline compares against the fixed
 * 90-second window.
 */
namespace BrinoRex.DeployCenter.Domain;

public sealed class Runner
{
    /// <summary>A runner counts as online while it was seen (heartbeat, claim poll, registration) within this window.</summary>
    public static readonly TimeSpan OnlineWindow = TimeSpan.FromSeconds(90);

    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Role { get; set; } = RunnerRole.Execution;
    public string TokenHash { get; set; } = string.Empty;
    public string CapabilitiesJson { get; set; } = "{}";
    public int Slots { get; set; } = 1;
    public bool IsEnabled { get; set; } = true;
    public string? AllowedPipelinesJson { get; set; }
    public string? Version { get; set; }
    public DateTimeOffset RegisteredAt { get; set; }
    public DateTimeOffset LastSeenAt { get; set; }
    public string? PerformanceJson { get; set; }

    /// <summary>
    /// LastSeenAt left at MinValue means the runner was never seen, so it is always offline.
    /// Otherwise it is online while at most 90 seconds have passed: seen at 10:00:00, it is online
    /// at 10:01:30 and offline at 10:01:31. A LastSeenAt later than now gives a negative gap, which
    /// also counts as online.
    /// </summary>
    public bool IsOnline(DateTimeOffset now) => LastSeenAt > DateTimeOffset.MinValue && now - LastSeenAt <= OnlineWindow;
}
