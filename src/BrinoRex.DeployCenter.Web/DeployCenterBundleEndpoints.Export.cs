/*
 * Exports one project as a portable bundle built from repositories, the database and provisioning
 * options: environments, pipelines with triggers, store accounts, monitors, notification channels,
 * runner profiles, step templates and runner provisioning targets. While walking them, the local
 * AddParameter gathers one parameter list so the importer learns which settings, secrets and
 * integration credentials it must supply. Secret ciphers are turned into has-secret flags and
 * parameter names rather than copied, and pipeline ids are mapped to pipeline keys through a
 * shared lookup. A literal secret found in environment settings, step definitions, notification
 * config or template config stops the export with a validation problem under the "secrets" key.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine;
using BrinoRex.DeployCenter.Engine.Scheduling;
using BrinoRex.DeployCenter.Storage;

namespace BrinoRex.DeployCenter.Web;

public static partial class DeployCenterBundleEndpoints
{
    /// <summary>
    /// Returns 404 when the project is missing, a validation problem on the first group of literal
    /// secrets found, otherwise 200 with the bundle; the early returns mean no partial bundle is
    /// produced.
    /// </summary>
    private static async Task<IResult> BundleAsync(
        Guid projectId,
        IProjectRepository projects,
        IProjectEnvironmentRepository environments,
        IEnvironmentSecretRepository environmentSecrets,
        IPipelineRepository pipelines,
        IPipelineJobRepository jobs,
        IPipelineStepRepository steps,
        IPipelineTriggerRepository triggers,
        IStepTemplateRepository stepTemplates,
        IDbContextFactory<DeployCenterDbContext> dbFactory,
        RunnerProvisioningOptions provisioningOptions,
        CancellationToken ct)
    {
        var project = await projects.GetByIdAsync(projectId, ct);
        if (project is null)
            return TypedResults.NotFound();

        // Keyed by "scope:kind:name" ignoring case, so "prod:secret:DB" and "prod:secret:db"
        // collapse into one entry whose name keeps the casing of the last call.
        var parameterMap = new Dictionary<string, BundleParameter>(StringComparer.OrdinalIgnoreCase);
        var bundleEnvironments = new List<BundleEnvironment>();
        // Lets pipelines resolve their target environment id to an environment key without another
        // query.
        var environmentsById = new Dictionary<Guid, ProjectEnvironment>();

        foreach (var environment in await environments.GetByProjectAsync(projectId, ct))
        {
            environmentsById[environment.Id] = environment;
            var settings = ParseObject(environment.SettingsJson);
            // Checked before any parameter from this environment is recorded; a hit ends the whole
            // export.
            var literals = FindLiteralSecrets(settings, $"environment '{environment.EnvironmentKey}' settings", true);
            if (literals.Count > 0)
                return TypedResults.ValidationProblem(
                    new Dictionary<string, string[]> { ["secrets"] = literals.ToArray() });

            // Each top-level settings key becomes an optional setting parameter scoped to the
            // environment key.
            foreach (var key in settings.Select(pair => pair.Key))
                AddParameter(key, "setting", environment.EnvironmentKey, secret: false);
            // Secret names referenced from the settings are required; stored secret names added
            // below are passed as optional, so they only stay required when a reference already
            // made them so.
            foreach (var name in FindEnvironmentSecretNameReferences(settings))
                AddParameter(name, "secret", environment.EnvironmentKey, secret: true);

            // Only secret names are read, sorted case-insensitively; their values do not enter the
            // bundle.
            var secretNames = (await environmentSecrets.GetByEnvironmentAsync(environment.Id, ct))
                .Select(secret => secret.Name)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            foreach (var name in secretNames)
                AddParameter(name, "secret", environment.EnvironmentKey, secret: false);

            bundleEnvironments.Add(new BundleEnvironment(
                environment.EnvironmentKey,
                environment.EnvironmentName,
                settings,
                secretNames));
        }

        var bundlePipelines = new List<BundlePipeline>();
        var pipelineKeyById = new Dictionary<Guid, string>();
        foreach (var pipeline in await pipelines.GetByProjectAsync(projectId, ct))
        {
            pipelineKeyById[pipeline.Id] = pipeline.Key;
            // A pipeline whose target is not among this project's environments gets an empty key,
            // and its placeholder references are then scoped to "" rather than to an environment.
            var environmentKey = environmentsById.TryGetValue(pipeline.TargetEnvironmentId, out var targetEnvironment)
                ? targetEnvironment.EnvironmentKey
                : string.Empty;
            var graph = await PipelineYamlEndpoints.LoadGraphAsync(pipeline.Id, jobs, steps, ct);
            var stepDefinitions = graph.Steps;

            // All step definitions of the pipeline are scanned before any of their references are
            // collected.
            var pipelineLiterals = FindLiteralSecrets(stepDefinitions);
            if (pipelineLiterals.Count > 0)
                return TypedResults.ValidationProblem(
                    new Dictionary<string, string[]> { ["secrets"] = pipelineLiterals.ToArray() });

            // Placeholders in both handler config and assertions count, scoped to the pipeline's
            // environment so they merge with that environment's own parameters.
            foreach (var step in stepDefinitions)
                foreach (var document in new[] { step.HandlerConfigJson, step.AssertionsJson })
                    AddReferencesFromDocument(document, environmentKey);

            var bundleTriggers = new List<BundleTrigger>();
            var triggerPosition = 0;
            foreach (var trigger in await triggers.GetByPipelineAsync(pipeline.Id, ct))
            {
                // Positions start at 1 and follow repository order, so the second trigger of
                // pipeline "build" with a secret yields "trigger.build.2.hmac"; reordering
                // triggers changes these names.
                var position = ++triggerPosition;
                if (!string.IsNullOrEmpty(trigger.SecretCipher))
                    AddParameter($"trigger.{pipeline.Key}.{position}.hmac", "integrationSecret", "project", secret: true);

                // Only whether a secret exists is exported; the cipher itself is not.
                bundleTriggers.Add(new BundleTrigger(
                    trigger.Kind.ToString(),
                    trigger.Description,
                    trigger.IsEnabled,
                    trigger.CronExpression,
                    trigger.RefPattern,
                    trigger.EventFilter,
                    !string.IsNullOrEmpty(trigger.SecretCipher)));
            }

            // The pipeline body goes through the portable YAML export with the resolved
            // environment key and the graph's step-to-job origin mapping.
            bundlePipelines.Add(new BundlePipeline(
                pipeline.Key,
                pipeline.Name,
                environmentKey,
                pipeline.IsEnabled,
                PipelineYamlSerializer.ExportPortable(pipeline, environmentKey, graph.Jobs, stepDefinitions, graph.StepOriginJobKeys),
                bundleTriggers));
        }

        // One context serves every remaining direct query and is disposed when the method returns.
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // All accounts are loaded, then filtered in memory on AllowedProjectIds, dropping those
        // not shared with this project.
        var accounts = (await db.StoreAccounts
                .AsNoTracking()
                .ToListAsync(ct))
            .Where(item => item.AllowedProjectIds.Contains(projectId))
            .ToList();
        var bundleAccounts = new List<BundleStoreAccount>();
        var accountApps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var account in accounts)
        {
            // Only the first credentials row per account is read, and only its identifier fields
            // are copied.
            var credentials = await db.StoreAccountCredentials
                .AsNoTracking()
                .FirstOrDefaultAsync(item => item.StoreAccountId == account.Id, ct);
            // Apps are limited to this account and this project and projected to bundle records
            // inside the query.
            var apps = await db.StoreApps
                .AsNoTracking()
                .Where(app => app.StoreAccountId == account.Id && app.ProjectId == projectId)
                .Select(app => new BundleStoreApp(
                    app.ExternalAppId,
                    app.DisplayName,
                    app.IsActive,
                    app.TestChannel))
                .ToListAsync(ct);
            // Collects external app ids across this project's accounts; the monitor filter below
            // uses them.
            accountApps.UnionWith(apps.Select(app => app.ExternalAppId));

            // Every included account gets a required credentials parameter, whether or not a
            // credentials row exists; two account names with the same slug share one parameter.
            AddParameter(
                $"store.{Slug(account.Name)}.credentials",
                "integrationSecret",
                "project",
                secret: true);
            bundleAccounts.Add(new BundleStoreAccount(
                account.Name,
                account.Platform.ToString(),
                apps,
                credentials?.AppleIssuerId,
                credentials?.AppleKeyId,
                credentials?.MicrosoftTenantId,
                credentials?.MicrosoftClientId,
                true));
        }

        var monitors = new List<BundleMonitor>();
        // Monitors are not filtered by project in the query; relevance is decided from their
        // probes.
        foreach (var monitor in await db.ServiceMonitors
                     .AsNoTracking()
                     .OrderBy(item => item.Name)
                     .ToListAsync(ct))
        {
            var probes = ParseObject(monitor.ProbesJson);
            // Keeps a monitor only when ReferencesProjectMonitor matches its probes against this
            // project's pipeline ids and store app ids.
            if (!ReferencesProjectMonitor(probes, pipelineKeyById.Keys.ToHashSet(), accountApps))
                continue;
            // Pipeline ids are swapped for keys first, and placeholders in monitor probes are
            // scoped to "project".
            var sanitizedProbes = ReplacePipelineIdsWithKeys(probes, pipelineKeyById);
            AddReferencesFromDocument(sanitizedProbes.ToJsonString(), "project");
            monitors.Add(new BundleMonitor(monitor.Name, monitor.IsEnabled, sanitizedProbes));
        }

        var notifications = new List<BundleNotificationChannel>();
        foreach (var channel in await db.NotificationChannels
                     .AsNoTracking()
                     .Where(item => item.ProjectId == projectId)
                     .OrderBy(item => item.Name)
                     .ToListAsync(ct))
        {
            // A blank config exports as null and skips the literal check.
            var config = string.IsNullOrWhiteSpace(channel.ConfigJson)
                ? null
                : ParseObject(channel.ConfigJson);
            var literals = config is null
                ? []
                : FindLiteralSecrets(config, $"notification '{channel.Name}'");
            if (literals.Count > 0)
                return TypedResults.ValidationProblem(
                    new Dictionary<string, string[]> { ["secrets"] = literals.ToArray() });
            // Mirrors triggers: a cipher becomes a required "notification.<slug>.secret" parameter
            // plus a has-secret flag.
            if (!string.IsNullOrEmpty(channel.SecretCipher))
                AddParameter($"notification.{Slug(channel.Name)}.secret", "integrationSecret", "project", secret: true);

            notifications.Add(new BundleNotificationChannel(
                channel.Name,
                channel.Kind.ToString(),
                channel.IsEnabled,
                config,
                channel.Events,
                !string.IsNullOrEmpty(channel.SecretCipher)));
        }

        var runnerProfiles = new List<BundleRunnerProfile>();
        foreach (var runner in await db.Runners
                     .AsNoTracking()
                     .OrderBy(item => item.Name)
                     .ToListAsync(ct))
        {
            // Allowed pipeline ids from other projects are dropped, the rest mapped to keys and
            // sorted case-insensitively.
            var allowed = JobGraphJson.ParseAllowedPipelines(runner.AllowedPipelinesJson)
                .Where(pipelineKeyById.ContainsKey)
                .Select(id => pipelineKeyById[id])
                .OrderBy(key => key, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The "provisioner" comparison below relies on this normalized role.
            var role = RunnerRole.Normalize(runner.Role);

            // A pipeline runner is exported only when bound to this project's pipelines; the shared
            // remote provisioner is always exported.
            if (allowed.Count == 0 && role != "provisioner")
                continue;

            runnerProfiles.Add(new BundleRunnerProfile(
                runner.Name,
                runner.Description,
                runner.Slots,
                JobGraphJson.ParseCapabilities(runner.CapabilitiesJson),
                allowed,
                role));
        }

        var bundleStepTemplates = new List<BundleStepTemplate>();
        // Templates come from GetAllAsync without a project filter, so each template and each of
        // its versions goes into the bundle.
        foreach (var template in await stepTemplates.GetAllAsync(ct))
        {
            var versions = new List<BundleStepTemplateVersion>();
            foreach (var version in await stepTemplates.GetVersionsAsync(template.Id, ct))
            {
                if (!string.IsNullOrWhiteSpace(version.HandlerConfigJson))
                {
                    // A document that parses to JSON null yields no literals; invalid JSON makes
                    // JsonNode.Parse throw.
                    var handlerConfig = JsonNode.Parse(version.HandlerConfigJson);
                    var literals = handlerConfig is null
                        ? []
                        : FindLiteralSecrets(handlerConfig, $"step template '{template.Key}' v{version.Version}");
                    if (literals.Count > 0)
                        return TypedResults.ValidationProblem(
                            new Dictionary<string, string[]> { ["secrets"] = literals.ToArray() });
                }

                // Handler config and assertions are exported as raw strings after the check, and
                // no parameters are collected from them.
                versions.Add(new BundleStepTemplateVersion(
                    version.Version,
                    version.DefaultStepName,
                    version.HandlerConfigJson,
                    version.AssertionsJson,
                    version.TimeoutMinutes));
            }

            bundleStepTemplates.Add(new BundleStepTemplate(
                template.Key, template.Name, template.HandlerType, template.Description, versions));
        }

        // Each target keeps only allowed pipeline ids of this project, mapped to distinct sorted
        // keys; a target left with none is omitted, and missing labels become an empty map.
        var runnerProvisioningTargets = provisioningOptions.Targets
            .Select(target => new
            {
                Target = target,
                PipelineKeys = (target.AllowedPipelineIds ?? [])
                    .Where(pipelineKeyById.ContainsKey)
                    .Select(id => pipelineKeyById[id])
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(key => key, StringComparer.OrdinalIgnoreCase)
                    .ToList()
            })
            .Where(item => item.PipelineKeys.Count > 0)
            .Select(item => new BundleRunnerProvisioningTarget(
                item.Target.VmName,
                item.Target.RunnerName,
                item.Target.OperatingSystem,
                item.Target.Slots,
                item.Target.Description,
                item.Target.Labels ?? new Dictionary<string, string>(),
                item.Target.WorkRoot,
                item.PipelineKeys,
                item.Target.GuestUser,
                item.Target.BuildMaxCpu,
                item.Target.VmCpuCount,
                item.Target.VmMemoryMiB))
            .ToList();

        // Stamped with the current UTC time; parameters are ordered by scope, kind and name so
        // their order does not depend on discovery order, while the remote provisioner name and
        // allowed VM names are copied from options unfiltered.
        var bundle = new DeployCenterBundle(
            BundleSchema,
            DateTimeOffset.UtcNow,
            new BundleProject(project.Key, project.Name, project.Description, project.ProjectType, project.IsActive),
            parameterMap.Values
                .OrderBy(item => item.Scope)
                .ThenBy(item => item.Kind)
                .ThenBy(item => item.Name)
                .ToList(),
            bundleEnvironments,
            bundlePipelines,
            bundleAccounts,
            monitors,
            notifications,
            runnerProfiles,
            bundleStepTemplates,
            new BundleRunnerProvisioning(
                provisioningOptions.RemoteProvisionerName,
                provisioningOptions.AllowedRemoteVmNames,
                runnerProvisioningTargets));
        return TypedResults.Ok(bundle);

        // Replaces any entry with the same scope, kind and name, so repeated discoveries leave one
        // parameter.
        void AddParameter(string name, string kind, string scope, bool secret)
        {
            var key = $"{scope}:{kind}:{name}";
            // Required is sticky: once any call passes secret true the flag stays true, e.g. a
            // reference to secret "Db" followed by stored secret "Db" with false remains required.
            parameterMap[key] = new BundleParameter(name, kind, scope, secret || (parameterMap.TryGetValue(key, out var known) && known.Required));
        }

        void AddReferencesFromDocument(string? json, string scope)
        {
            // Null json counts as empty; only matches whose first group is "secret" or "setting"
            // are recorded, group 2 giving the name, and only secret references are required.
            foreach (System.Text.RegularExpressions.Match match in Engine.Execution.TemplatePlaceholders.Pattern().Matches(json ?? ""))
                if (match.Groups[1].Value is "secret" or "setting")
                    AddParameter(match.Groups[2].Value, match.Groups[1].Value, scope, secret: match.Groups[1].Value == "secret");
        }
    }
}
