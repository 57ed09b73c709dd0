/*
 * One step's run within an execution, optionally tied to a job run; its Status uses
 * DeploymentStatus and its Log grows through AppendLogAsync.
 */
namespace BrinoRex.DeployCenter.Domain;

public sealed class DeploymentStepExecution
{
    public Guid Id { get; set; }
    public Guid DeploymentExecutionId { get; set; }
    public Guid? JobExecutionId { get; set; }
    public Guid PipelineStepId { get; set; }
    public int Order { get; set; }
    public DeploymentStatus Status { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public string? Log { get; set; }
}
