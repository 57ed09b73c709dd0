namespace BrinoRex.DeployCenter.Application;

/// <summary>A runner's resource report, sent with its heartbeat; the server stamps <see cref="CollectedAt"/>.</summary>
public sealed record RunnerPerformanceSnapshot
{
    public DateTimeOffset? CollectedAt { get; init; }
    public double? CpuPercent { get; init; }
    public long? MemoryUsedMiB { get; init; }
    public long? MemoryTotalMiB { get; init; }
    public long? DiskFreeMiB { get; init; }
    public int? ActiveJobs { get; init; }
}
