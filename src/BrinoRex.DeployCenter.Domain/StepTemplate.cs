/*
 * Mutable entity naming a reusable step template by key and display name, with its handler type
 * and creation time.
 */
namespace BrinoRex.DeployCenter.Domain;

public sealed class StepTemplate
{
    public Guid Id { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string HandlerType { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
