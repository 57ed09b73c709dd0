namespace BrinoRex.DeployCenter.Domain;

public sealed class ServiceMonitor
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public string ProbesJson { get; set; } = "{}";
    /// <summary>"Up", "Down" or "Invalid" after the last check; null before the first.</summary>
    public string? LastStatus { get; set; }
    public DateTimeOffset? LastCheckedAt { get; set; }
    /// <summary>Per-probe outcome of the last check (JSON array), read back for Down/Recovered transitions.</summary>
    public string? LastResultJson { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
