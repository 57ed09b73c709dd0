/*
 * A project's pipeline, identified by key, targeting one environment and enabled by default.
 */
namespace BrinoRex.DeployCenter.Domain;

public sealed class Pipeline
{
    public Guid Id { get; set; }
    public Guid ProjectId { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public Guid TargetEnvironmentId { get; set; }
    public bool IsEnabled { get; set; } = true;
}
