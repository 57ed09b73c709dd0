using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Storage;

namespace BrinoRex.DeployCenter.Web;

/// <summary>Deployment unit export / import — projects, environments, pipelines, triggers and placeholders.</summary>
public static partial class DeployCenterBundleEndpoints
{
    private static async Task<IResult> ExportBundleAsync(
        Guid projectId,
        IProjectRepository projects,
        IProjectEnvironmentRepository environments,
        IEnvironmentSecretRepository environmentSecrets,
        IPipelineRepository pipelines,
        IPipelineJobRepository jobs,
        IPipelineStepRepository steps,
        IPipelineTriggerRepository triggers,
        IDbContextFactory<DeployCenterDbContext> dbFactory,
        IStoreAccountRepository storeAccounts,
        IServiceMonitorRepository monitors,
        INotificationChannelRepository notificationChannels,
        IRunnerRepository runners,
        IStepTemplateRepository stepTemplates,
        RunnerProvisioningOptions provisioningOptions,
        CancellationToken ct)
    {
        Dictionary<string, BundleParameter> parameterMap = [];

        void AddParameter(string name, string kind, string scope, bool isRequired)
        {
            string mapKey = $"{scope}:{kind}:{name}";
            if (parameterMap.TryGetValue(mapKey, out BundleParameter existingParameter))
            {
                parameterMap[mapKey] = existingParameter with { Required = existingParameter.Required | isRequired };
                return;
            }
            parameterMap[mapKey] = new BundleParameter(name, kind, scope, isRequired, null);
        }

        void CollectPlaceholders(string? text, string scope)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            foreach (Match match in SettingPlaceholderPattern().Matches(text))
                AddParameter(match.Groups[1].Value.Trim(), "setting", scope, true);
            foreach (Match match in SecretPlaceholderPattern().Matches(text))
                AddParameter(match.Groups[1].Value.Trim(), "secret", scope, true);
        }

        Project? project = await projects.GetByIdAsync(projectId, ct);
        if (project is null) return Results.NotFound();

        List<BundleEnvironment> bundleEnvironments = [];
        Dictionary<Guid, ProjectEnvironment> environmentById = [];
        IReadOnlyList<ProjectEnvironment> projectEnvironments = await environments.ListForProjectAsync(projectId, ct);
        foreach (ProjectEnvironment environment in projectEnvironments)
        {
            JsonObject variables = new();
            if (!string.IsNullOrWhiteSpace(environment.VariablesJson))
            {
                try { variables = JsonNode.Parse(environment.VariablesJson!) as JsonObject ?? new(); }
                catch { variables = new(); }
            }
            IReadOnlyList<EnvironmentSecret> secrets = await environmentSecrets.ListForEnvironmentAsync(environment.Id, ct);
            bundleEnvironments.Add(new BundleEnvironment(environment.Name, environment.Slug, environment.Position, variables, secrets
                .Where(secret => !string.Equals(secret.Key, "StoreCredentials", StringComparison.OrdinalIgnoreCase))
                .Select(secret => new BundleEnvironmentSecret(secret.Key, secret.ValueProtected))
                .ToList(), environment.StoreAccountId is null ? null : environment.StoreAccountId.ToString()));
            environmentById[environment.Id] = environment;
        }

        List<BundlePipeline> bundlePipelines = [];
        IReadOnlyList<Pipeline> projectPipelines = await pipelines.ListForProjectAsync(projectId, ct);
        foreach (Pipeline pipeline in projectPipelines)
        {
            (List<PipelineJob> pipelineJobs, IReadOnlyList<PipelineStep> pipelineSteps, Dictionary<Guid, string> stepJobKeys) =
                await jobs.ListAndStepsAsync(pipeline.Id, steps, ct);
            bundlePipelines.Add(new BundlePipeline(
                pipeline.Name,
                pipeline.Description,
                pipeline.Spec,
                pipelineJobs.Select(job => new BundleJob(job.Key, job.Name, job.Position)).ToList(),
                pipelineSteps.Select(step => new BundleStep(
                    stepJobKeys.GetValueOrDefault(step.JobId, string.Empty),
                    step.Key,
                    step.Name,
                    step.Type,
                    step.Position,
                    step.OnFailure,
                    step.Phase,
                    step.Cron,
                    step.Timezone,
                    step.Description,
                    step.Icon,
                    step.TemplateId is null ? null : Clean(step.Params),
                    step.IfExpression,
                    step.TimeoutSeconds,
                    step.RetryCount,
                    step.RunnerId is null ? null : step.RunnerId.ToString(),
                    step.Type is nameof(PipelineStepType.Release) or nameof(PipelineStepType.Deploy) ? BundleAdmin.WithoutStoreEnvironmentOverride(step.Params) : BundleAdmin.WithoutStoreCredentialDependencies(step.Params))).ToList()));
        }

        IReadOnlyList<PipelineTrigger> projectTriggers = await triggers.ListForProjectAsync(projectId, ct);
        List<BundleTrigger> bundleTriggers = projectTriggers.Select(trigger => new BundleTrigger(
            trigger.Type,
            trigger.Name,
            trigger.Enabled,
            trigger.Overlap,
            trigger.ConfigJson,
            trigger.VariablesJson,
            trigger.PipelineId is null ? null : projectPipelines.FirstOrDefault(pipeline => pipeline.Id == trigger.PipelineId)?.Name,
            trigger.EnvironmentId is null ? null : environmentById.GetValueOrDefault(trigger.EnvironmentId.Value)?.Name)).ToList();

        await using DeployCenterDbContext db = await dbFactory.CreateDbContextAsync(ct);
        Dictionary<Guid, Guid> stepToPipeline = await db.PipelineSteps.AsNoTracking()
            .Where(step => step.Job.Pipeline.ProjectId == projectId)
            .Select(step => new { step.Id, PipelineId = step.Job.PipelineId })
            .ToDictionaryAsync(step => step.Id, step => step.PipelineId, ct);

        List<StoreAccount> accountList = await storeAccounts.ListAsync(ct);

        List<BundleStoreAccount> bundleAccounts = [];
        foreach (BundleStoreAccount storeAccount in (await BundleAdmin.ReferencedStoreAccountsAsync(projectEnvironments, projectPipelines, storeAccounts, dbFactory, ct)).Templates)
            bundleAccounts.Add(storeAccount);

        List<BundleMonitor> bundleMonitors = [];
        IReadOnlyList<ServiceMonitor> projectMonitors = await monitors.ListForProjectAsync(projectId, ct);
        foreach (ServiceMonitor monitor in projectMonitors)
        {
            string? pipelineName = monitor.PrimaryStepId is null || !stepToPipeline.TryGetValue(monitor.PrimaryStepId.Value, out Guid pid) ? null : projectPipelines.FirstOrDefault(p => p.Id == pid)?.Name;
            bundleMonitors.Add(new BundleMonitor(monitor.Name, monitor.Region, monitor.DataCenter, monitor.ExecutionMode, monitor.IntervalSeconds, monitor.ServiceCheckJson, monitor.TerritoryJson, pipelineName));
        }
        List<BundleNotificationChannel> bundleChannels = [];
        foreach (NotificationChannel channel in await notificationChannels.ListForProjectAsync(projectId, ct))
            bundleChannels.Add(new BundleNotificationChannel(channel.Name, channel.Type, channel.ConfigJson, channel.EventsJson, channel.Mode));

        List<BundleRunnerProfile> bundleRunnerProfiles = [];
        foreach (Runner runner in await runners.ListForProjectAsync(projectId, ct))
            bundleRunnerProfiles.Add(new(runner.Name, runner.Mode, runner.Environment, runner.Tags, runner.CachesJson, runner.IsDefault));

        IReadOnlyList<BrinoRex.DeployCenter.Domain.StepTemplate> templateList =
            await stepTemplates.ListAsync(projectId, null, 200, null, ct);
        HashSet<Guid> exportedTemplates = [];
        foreach (BundlePipeline bundlePipeline in bundlePipelines)
            foreach (BundleStep bundleStep in bundlePipeline.ImportSteps ?? Enumerable.Empty<BundleStep>())
                if (bundleStep.TemplateKey != 0)
                {
                    BrinoRex.DeployCenter.Domain.StepTemplate? template = templateList.FirstOrDefault(candidate => candidate.Key == bundleStep.TemplateKey);
                    if (template is null) continue;
                    if (template.OwnerProjectId == projectId)
                        exportedTemplates.Add(template.Id);
                }
        List<BundleStepTemplate> bundleStepTemplates = [];
        foreach (BrinoRex.DeployCenter.Domain.StepTemplate template in templateList)
        {
            if (!exportedTemplates.Contains(template.Id)) continue;
            IReadOnlyList<BrinoRex.DeployCenter.Domain.StepTemplateVersion> versions =
                await stepTemplates.ListVersionsAsync(template.Id, null, ct);
            List<BundleStepTemplateVersion> bundleVersions = [];
            foreach (BrinoRex.DeployCenter.Domain.StepTemplateVersion version in versions)
                bundleVersions.Add(new BundleStepTemplateVersion(version.Version, version.Name,
                    version.Description, version.Icon, version.Category, version.Source));
            StepTemplateDraft? draft = template.OwnerProjectId == projectId ? template.Draft : null;
            bundleStepTemplates.Add(new BundleStepTemplate(template.Key, template.Name, template.Description,
                template.Icon, template.Category, template.Source,
                draft is null ? null : new BundleStepTemplateDraft(draft.Name, draft.Description, draft.Icon, draft.Category, draft.Source, draft.Explicit),
                bundleVersions));
        }

        return Results.Text(
            JsonSerializer.Serialize(new DeploymentUnitDto(project.Name, project.Slug, project.Description, bundleEnvironments, bundlePipelines,
                bundleTriggers, bundleAccounts, bundleMonitors, bundleChannels,
                BundleAdmin.ExportEnterprisePolicies(provisioningOptions, bundleEnvironments.Count,
                    environments: bundleEnvironments.Select(environment => environment.Slug)),
                BundleRunners: await BundleAdmin.ExportRunnerInstructions(provisioningOptions, bundleEnvironments.Count,
                    bundlePipelines.SelectMany(pipeline => pipeline.RunnerStepRefs ?? Enumerable.Empty<BundleRunnerStepRef>())
                        .Select(reference => $"{reference.EnvSlug}/{reference.RunnerStepKey}")),
                BundleRunnerProfiles: bundleRunnerProfiles)),
            "application/json", System.Text.Encoding.UTF8);
    }
}
