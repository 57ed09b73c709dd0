/*
 * Mutable entity for a store job of one type against an account and optionally one app. It tracks
 * status, attempt count, the earliest next run time, start and finish times, and a result message
 * or error. A new instance starts Queued, the enum's zero value.
 */
namespace BrinoRex.DeployCenter.Domain;

public sealed class StoreJob
{
    public Guid Id { get; set; }
    public StoreJobType Type { get; set; }
    public StoreJobStatus Status { get; set; }
    public Guid StoreAccountId { get; set; }
    public Guid? StoreAppId { get; set; }
    public int Attempt { get; set; }
    public DateTimeOffset NextRunAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public string? ResultMessage { get; set; }
    public string? Error { get; set; }
}
