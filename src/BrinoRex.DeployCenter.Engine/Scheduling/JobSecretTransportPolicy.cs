using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine.Execution;

namespace BrinoRex.DeployCenter.Engine.Scheduling;

/// <summary>A job whose steps reference environment secrets may only run on a runner reached over HTTPS.</summary>
public static class JobSecretTransportPolicy
{
    public static bool RequiresSecureRunnerTransport(IReadOnlyList<PipelineStep> jobSteps) =>
        jobSteps.Any(step => TemplatePlaceholders.ReferencesSecret(step.HandlerConfigJson)
                             || TemplatePlaceholders.ReferencesSecret(step.AssertionsJson));
}
