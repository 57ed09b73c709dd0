namespace BrinoRex.DeployCenter.Domain;

public sealed class PipelineStep
{
    public Guid Id { get; set; }
    public Guid PipelineId { get; set; }
    /// <summary>The PipelineJob holding the step; null while the pipeline has only the implicit default job.</summary>
    public Guid? JobId { get; set; }
    public int Order { get; set; }
    public string Name { get; set; } = string.Empty;
    public string HandlerType { get; set; } = string.Empty;
    public string? HandlerConfigJson { get; set; }
    public string? AssertionsJson { get; set; }
    public int? TimeoutMinutes { get; set; }
    public Guid? TemplateId { get; set; }
    public Guid? TemplateVersionId { get; set; }
}
