namespace BrinoRex.DeployCenter.Domain;

/// <summary>A runner topology import committed with the database but not yet replayed into the topology file.</summary>
public sealed class RunnerProvisioningTopologyIntent
{
    public Guid Id { get; set; }
    public string TopologyJson { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
}
