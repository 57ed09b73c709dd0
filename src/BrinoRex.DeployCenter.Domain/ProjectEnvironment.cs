/*
 * One environment of a project, looked up by its key within the project and shown by its name.
 */
namespace BrinoRex.DeployCenter.Domain;

public sealed class ProjectEnvironment
{
    public Guid Id { get; set; }
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    public string EnvironmentKey { get; set; } = string.Empty;
    /// <summary>A JSON object of settings.</summary>
    public string? SettingsJson { get; set; }
}
