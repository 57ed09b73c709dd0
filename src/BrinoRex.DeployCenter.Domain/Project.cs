/*
 * A project with a key kept unique even against archived projects, a name, a type defaulting to
 * "Web" and an optional description.
 */
namespace BrinoRex.DeployCenter.Domain;

public sealed class Project
{
    public Guid Id { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ProjectType { get; set; } = "Web";
    public string? Description { get; set; }
    /// <summary>False once the project is archived.</summary>
    public bool IsActive { get; set; } = true;
}
