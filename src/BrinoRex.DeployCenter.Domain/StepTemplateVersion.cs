/*
 * Mutable entity for one numbered version of a step template, linked through TemplateId. It
 * carries its own handler type, default step name, handler config JSON (an empty object by
 * default), optional assertions JSON, optional timeout and author.
 */
namespace BrinoRex.DeployCenter.Domain;

public sealed class StepTemplateVersion
{
    public Guid Id { get; set; }
    public Guid TemplateId { get; set; }
    /// <summary>1 for the first version, then latest + 1.</summary>
    public int Version { get; set; }
    public string HandlerType { get; set; } = string.Empty;
    public string DefaultStepName { get; set; } = string.Empty;
    public string HandlerConfigJson { get; set; } = "{}";
    public string? AssertionsJson { get; set; }
    public int? TimeoutMinutes { get; set; }
    public string? CreatedBy { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
