using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Engine.Scheduling;

/// <summary>A job leased to a runner, with the pipeline steps it has to run (in order).</summary>
public sealed record JobClaim(DeploymentExecution Execution, DeploymentJobExecution Job, IReadOnlyList<PipelineStep> Steps);
