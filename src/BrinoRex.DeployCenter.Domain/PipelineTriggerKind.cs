/*
 * The three ways a pipeline trigger can start a run.
 */
namespace BrinoRex.DeployCenter.Domain;

public enum PipelineTriggerKind
{
    Manual,
    Webhook,
    Schedule
}
