/*
 * Per-pipeline record of the active and previous slot and the last successful execution, replaced
 * as a whole through UpsertAsync.
 */
namespace BrinoRex.DeployCenter.Domain;

public sealed class DeploymentReleaseState
{
    public Guid Id { get; set; }
    public Guid PipelineId { get; set; }
    public string ActiveSlot { get; set; } = "";
    public string PreviousSlot { get; set; } = "";
    public Guid? LastSuccessfulExecutionId { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
