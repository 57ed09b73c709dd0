/*
 * Reports what an import created for one project: per-category counts plus the names of missing
 * secrets.
 */
namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// The last three parameters are optional, defaulting to zero counts and a null pending list.
/// </summary>
public sealed record DeployCenterBundleImportResult(Guid ProjectId, int Environments, int Pipelines, int Triggers, int Stores, int Monitors, IReadOnlyList<string> MissingSecrets, int StepTemplates = 0, int RunnerProfiles = 0, IReadOnlyList<string>? PendingRunnerProfiles = null);
