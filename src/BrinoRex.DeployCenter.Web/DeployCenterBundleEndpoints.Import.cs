/*
 * Imports a configuration bundle into one project within a single database transaction. After
 * checking the schema, administrator rights and store test channels, it upserts the project and
 * then, in order: environments and their secrets, step templates, pipelines with their YAML and
 * triggers, store accounts, monitors, notification channels, runner profiles, and runner
 * provisioning topology. It saves and commits once at the end. Every repository parameter is
 * replaced by one bound to the transaction's context, and lookups by key (environmentByKey,
 * pipelineByKey) carry results from earlier stages into later ones. An early validation return
 * disposes the transaction without committing it. The result lists the counts and the required
 * secrets still missing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine;
using BrinoRex.DeployCenter.Storage;

namespace BrinoRex.DeployCenter.Web;

public static partial class DeployCenterBundleEndpoints
{
    /// <summary>
    /// When httpContext is null, both administrator checks below are skipped.
    /// </summary>
    internal static async Task<IResult> ImportAsync(
        DeployCenterBundleImportRequest request,
        IProjectRepository projects,
        IProjectEnvironmentRepository environments,
        IEnvironmentSecretRepository environmentSecrets,
        IPipelineRepository pipelines,
        IPipelineJobRepository jobs,
        IPipelineStepRepository steps,
        IPipelineTriggerRepository triggers,
        IStepTemplateRepository stepTemplates,
        IEnumerable<IDeploymentHandler> handlers,
        ISecretCipher cipher,
        Services.StoreSecretsEncryption storeEncryption,
        IDbContextFactory<DeployCenterDbContext> dbFactory,
        RunnerProvisioningOptions provisioningOptions,
        CancellationToken ct = default,
        HttpContext? httpContext = null)
    {
        // The schema must match exactly, including case.
        if (!string.Equals(request.Bundle.Schema, BundleSchema, StringComparison.Ordinal))
            return TypedResults.ValidationProblem(new Dictionary<string, string[]> { ["schema"] = ["Expected bundle schema 'brinorex.deploycenter/bundle/v1'."] });

        // Bundles that touch stores, runner profiles or runner provisioning require an
        // administrator; bundles limited to the project do not.
        if (httpContext is not null && (request.Bundle.Stores.Count > 0 || request.Bundle.RunnerProfiles.Count > 0 || request.Bundle.RunnerProvisioning is not null) && !await IsAdministratorAsync(httpContext).ConfigureAwait(false))
            return TypedResults.Forbid();

        // Validate distribution test channels up-front so one bad entry fails the
        // whole import without leaving half-applied stores behind.
        foreach (var account in request.Bundle.Stores)
        {
            // A store whose platform cannot be parsed is skipped here, and it is skipped again in
            // the store loop below, so it is silently ignored.
            if (!Enum.TryParse<StorePlatform>(account.Platform, true, out var platform)) continue;
            foreach (var app in account.Apps)
                try { _ = StoreTestChannelPolicy.NormalizeOrThrow(platform, app.TestChannel ?? StoreTestChannelPolicy.DefaultFor(platform)); }
                catch (InvalidOperationException error)
                {
                    // The error key names the account and the app, for example
                    // stores.main.com.app.id.testChannel.
                    return TypedResults.ValidationProblem(new Dictionary<string, string[]> { [$"stores.{account.Name}.{app.ExternalAppId}.testChannel"] = [error.Message] });
                }
        }

        // Constructed directly (rather than injected) because the target runner provisioning
        // import must also persist an atomic recovery intent in this same transaction.
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        await using var transaction = await db.Database.BeginTransactionAsync(ct);
        {
            // From here on, the injected repositories are no longer used; every read and write
            // goes through the transaction's context.
            var scoped = new BundleImportRepositories(db);
            projects = scoped;
            environments = scoped;
            environmentSecrets = scoped;
            pipelines = scoped;
            jobs = scoped;
            steps = scoped;
            triggers = scoped;
            stepTemplates = scoped;
        }

        // The project is matched by key, and an existing project has its fields overwritten from
        // the bundle.
        var project = await projects.GetByKeyAsync(request.Bundle.Project.Key, ct);
        if (project is null)
        {
            project = new Project { Id = Guid.NewGuid(), Key = request.Bundle.Project.Key };
            ApplyProject(project, request.Bundle.Project);
            await projects.AddAsync(project, ct);
        }
        else
        {
            ApplyProject(project, request.Bundle.Project);
            await projects.UpdateAsync(project, ct);
        }

        var environmentByKey = new Dictionary<string, ProjectEnvironment>(StringComparer.OrdinalIgnoreCase);
        var environmentSecretNameReferences = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in request.Bundle.Environments)
        {
            var environment = await environments.GetByProjectAndKeyAsync(project.Id, source.Key, ct) ?? new ProjectEnvironment { Id = Guid.NewGuid(), ProjectId = project.Id, EnvironmentKey = source.Key };
            // A freshly created environment and a fetched one both carry this project's id, so
            // only the lookup by id tells them apart.
            var isNew = environment.ProjectId == project.Id && await environments.GetByIdAsync(environment.Id, ct) is null;
            environment.EnvironmentName = source.Name;
            // The settings are cloned so that overrides do not alter the request's own bundle.
            var settings = (JsonObject)source.Settings.DeepClone();
            // Overrides replace top-level settings by name, and a null override stores a JSON
            // null.
            if (request.SettingsOverrides?.TryGetValue(source.Key, out var overrides) == true)
                foreach (var (name, value) in overrides) settings[name] = value?.DeepClone();
            // The literal-secret check runs after the overrides are applied, so an override cannot
            // slip a plain secret past it.
            var literalSettings = FindLiteralSecrets(settings, $"environment '{source.Key}' settings", true);
            if (literalSettings.Count > 0) return TypedResults.ValidationProblem(new Dictionary<string, string[]> { ["secrets"] = literalSettings.ToArray() });
            environment.SettingsJson = settings.ToJsonString();
            if (isNew) await environments.AddAsync(environment, ct); else await environments.UpdateAsync(environment, ct);
            environmentByKey[source.Key] = environment;
            // Secret names referenced in the settings are recorded so that unsupplied ones can be
            // reported at the end.
            environmentSecretNameReferences[source.Key] = FindEnvironmentSecretNameReferences(settings);
            if (request.EnvironmentSecrets?.TryGetValue(source.Key, out var suppliedSecrets) == true)
                foreach (var (name, value) in suppliedSecrets)
                    await environmentSecrets.UpsertAsync(new EnvironmentSecret { Id = Guid.NewGuid(), ProjectEnvironmentId = environment.Id, Name = name, CipherText = cipher.Protect(value), UpdatedAt = DateTimeOffset.UtcNow }, ct);
        }

        // manual.approval is always accepted, even though no handler is registered for it.
        var knownHandlers = new HashSet<string>(handlers.Select(handler => handler.Type), StringComparer.OrdinalIgnoreCase) { "manual.approval" };
        var importedTemplateCount = 0;

        foreach (var source in request.Bundle.StepTemplates ?? [])
        {
            // The handler type is checked against registered handlers before any template is
            // written.
            if (!knownHandlers.Contains(source.HandlerType))
                return TypedResults.ValidationProblem(new Dictionary<string, string[]> { ["stepTemplate." + source.Key + ".handlerType"] = ["Unknown handler type '" + source.HandlerType + "'."] });
            var template = await stepTemplates.GetByKeyAsync(source.Key, ct);
            if (template is null)
            {
                template = new StepTemplate { Id = Guid.NewGuid(), Key = source.Key, Name = source.Name, HandlerType = source.HandlerType, Description = source.Description, CreatedAt = DateTimeOffset.UtcNow };
                await stepTemplates.AddAsync(template, ct);
            }
            else if (!string.Equals(template.HandlerType, source.HandlerType, StringComparison.OrdinalIgnoreCase))
                return TypedResults.Conflict(new ApiMessage($"Step template '{source.Key}' already uses handler '{template.HandlerType}'."));

            var existingVersions = await stepTemplates.GetVersionsAsync(template.Id, ct);
            // Versions are applied in ascending version number. A version that matches any stored
            // version on step name, config, assertions (all ordinal) and timeout is skipped, so
            // re-importing the same bundle adds no versions. The version number itself is not
            // compared.
            foreach (var sourceVersion in source.Versions.OrderBy(item => item.Version))
            {
                var literalSecrets = FindLiteralSecrets(sourceVersion.HandlerConfigJson, $"step template '{source.Key}' version {sourceVersion.Version}")
                    .Concat(FindLiteralSecrets(sourceVersion.AssertionsJson, $"step template '{source.Key}' version {sourceVersion.Version} assertions")).ToList();
                if (literalSecrets.Count > 0) return TypedResults.ValidationProblem(new Dictionary<string, string[]> { ["secrets"] = literalSecrets.ToArray() });
                var alreadyImported = existingVersions.Any(existing =>
                    string.Equals(existing.DefaultStepName, sourceVersion.DefaultStepName, StringComparison.Ordinal)
                    && string.Equals(existing.HandlerConfigJson, sourceVersion.HandlerConfigJson, StringComparison.Ordinal)
                    && string.Equals(existing.AssertionsJson, sourceVersion.AssertionsJson, StringComparison.Ordinal)
                    && existing.TimeoutMinutes == sourceVersion.TimeoutMinutes);
                if (alreadyImported) continue;
                await stepTemplates.AddVersionAsync(template.Id, new StepTemplateVersion
                {
                    Id = Guid.NewGuid(),
                    TemplateId = template.Id,
                    HandlerType = template.HandlerType,
                    DefaultStepName = sourceVersion.DefaultStepName,
                    HandlerConfigJson = sourceVersion.HandlerConfigJson,
                    AssertionsJson = sourceVersion.AssertionsJson,
                    TimeoutMinutes = sourceVersion.TimeoutMinutes,
                    CreatedBy = "bundle-import",
                    CreatedAt = DateTimeOffset.UtcNow
                }, ct);
            }
            // The count includes templates whose versions were all skipped.
            importedTemplateCount++;
        }

        var pipelineByKey = new Dictionary<string, Pipeline>(StringComparer.OrdinalIgnoreCase);
        var importedTriggerCount = 0;
        foreach (var source in request.Bundle.Pipelines)
        {
            // The target environment must be among this bundle's environments, not merely exist in
            // the database.
            if (!environmentByKey.TryGetValue(source.EnvironmentKey, out var environment))
                return TypedResults.ValidationProblem(new Dictionary<string, string[]> { ["pipeline." + source.Key + ".environmentKey"] = ["Environment '" + source.EnvironmentKey + "' is not in the bundle."] });

            var existingPipeline = await pipelines.GetByKeyAsync(source.Key, ct);
            // Pipeline keys are looked up without a project filter, so a key already used by
            // another project is refused.
            if (existingPipeline is not null && existingPipeline.ProjectId != project.Id) return TypedResults.Conflict(new ApiMessage($"Pipeline key '{source.Key}' belongs to another project."));
            var pipeline = existingPipeline ?? new Pipeline { Id = Guid.NewGuid(), ProjectId = project.Id, Key = source.Key };
            pipeline.Name = source.Name;
            pipeline.TargetEnvironmentId = environment.Id;
            pipeline.IsEnabled = source.IsEnabled;
            if (existingPipeline is null) await pipelines.AddAsync(pipeline, ct); else await pipelines.UpdateAsync(pipeline, ct);
            pipelineByKey[source.Key] = pipeline;

            // Only a ValidationProblem result stops the import; any other result lets it continue.
            var import = await PipelineYamlEndpoints.ApplyYamlAsync(pipeline.Id, source.DefinitionYaml, pipelines, jobs, steps, knownHandlers, ct);
            if (import is ValidationProblem validation) return validation;
            var importedSteps = await steps.GetByPipelineAsync(pipeline.Id, ct);
            // Secrets are checked on the steps stored after the YAML was applied.
            var literalSecrets = FindLiteralSecrets(importedSteps);
            if (literalSecrets.Count > 0) return TypedResults.ValidationProblem(new Dictionary<string, string[]> { ["secrets"] = literalSecrets.ToArray() });
            // Triggers added below are appended to this list, so two bundle triggers with the same
            // kind and description end up as one trigger, updated by the later entry.
            var existingTriggers = (await triggers.GetByPipelineAsync(pipeline.Id, ct)).ToList();
            for (var index = 0; index < source.Triggers.Count; index++)
            {
                var sourceTrigger = source.Triggers[index];
                if (!Enum.TryParse<PipelineTriggerKind>(sourceTrigger.Kind, true, out var kind))
                    return TypedResults.ValidationProblem(new Dictionary<string, string[]> { [$"pipeline.{source.Key}.triggers.{index}"] = ["Unknown trigger kind '" + sourceTrigger.Kind + "'."] });
                // Triggers are matched by kind and description, ignoring case. An existing webhook
                // keeps its token, and only new webhook triggers get a fresh one.
                var trigger = existingTriggers.FirstOrDefault(item => item.Kind == kind && string.Equals(item.Description, sourceTrigger.Description, StringComparison.OrdinalIgnoreCase)) ?? new PipelineTrigger { Id = Guid.NewGuid(), PipelineId = pipeline.Id, Kind = kind, Token = kind == PipelineTriggerKind.Webhook ? PipelineTriggerEndpoints.NewToken() : null, CreatedAt = DateTimeOffset.UtcNow };
                var existing = existingTriggers.Any(item => item.Id == trigger.Id);
                trigger.Description = sourceTrigger.Description; trigger.CronExpression = sourceTrigger.CronExpression; trigger.RefPattern = sourceTrigger.RefPattern; trigger.EventFilter = sourceTrigger.EventFilter; trigger.UpdatedAt = DateTimeOffset.UtcNow;
                if (kind == PipelineTriggerKind.Schedule)
                {
                    // Validate the requested expression (not just any non-empty value) so an
                    // imported schedule cannot land in the unacknowledged @0 sentinel.
                    if (!CronSchedule.TryGetNextOccurrence(sourceTrigger.CronExpression, trigger.UpdatedAt, out var nextDue))
                        return TypedResults.ValidationProblem(new Dictionary<string, string[]> { [$"pipeline.{source.Key}.triggers.{index}.cronExpression"] = ["A valid five-field cron expression (minute hour day month weekday) is required for schedule triggers."] });
                    trigger.NextDueAt = nextDue;
                    // A schedule trigger loses its token and cipher here, although a supplied HMAC
                    // secret below sets the cipher again.
                    trigger.Token = null;
                    trigger.SecretCipher = null;
                }
                else
                {
                    // Non-schedule triggers must not inherit a stale schedule sentinel.
                    trigger.NextDueAt = null;
                }
                // The secret key uses a 1-based index while the error keys use a 0-based one: the
                // second trigger of pipeline deploy reads trigger.deploy.2.hmac.
                var key = $"trigger.{source.Key}.{index + 1}.hmac"; string? secret = null; request.IntegrationSecrets?.TryGetValue(key, out secret);
                var hasSecret = !string.IsNullOrWhiteSpace(secret); if (hasSecret) trigger.SecretCipher = cipher.Protect(secret!);
                // A cipher stored by an earlier import does not count, so a trigger that requires
                // a secret is disabled unless this request supplies one.
                trigger.IsEnabled = sourceTrigger.IsEnabled && (!sourceTrigger.RequiresSecret || hasSecret);
                if (existing) await triggers.UpdateAsync(trigger, ct); else { await triggers.AddAsync(trigger, ct); existingTriggers.Add(trigger); }
                importedTriggerCount++;
            }
        }

        foreach (var source in request.Bundle.Stores)
        {
            if (!Enum.TryParse<StorePlatform>(source.Platform, true, out var platform)) continue;
            // Accounts are matched by name and platform. The project is added to the allowed list
            // once, and other projects already listed are kept.
            var account = await db.StoreAccounts.FirstOrDefaultAsync(item => item.Name == source.Name && item.Platform == platform, ct);
            if (account is null)
            {
                account = new StoreAccount { Id = Guid.NewGuid(), Name = source.Name, Platform = platform, CreatedAt = DateTimeOffset.UtcNow };
                db.StoreAccounts.Add(account);
            }
            if (!account.AllowedProjectIds.Contains(project.Id)) account.AllowedProjectIds.Add(project.Id);
            account.UpdatedAt = DateTimeOffset.UtcNow;

            foreach (var sourceApp in source.Apps)
            {
                // An app is matched by account and external id, and it is reassigned to this
                // project even if it belonged to another.
                var app = await db.StoreApps.FirstOrDefaultAsync(item => item.StoreAccountId == account.Id && item.ExternalAppId == sourceApp.ExternalAppId, ct);
                if (app is null)
                {
                    app = new StoreApp { Id = Guid.NewGuid(), StoreAccountId = account.Id, ExternalAppId = sourceApp.ExternalAppId, CreatedAt = DateTimeOffset.UtcNow };
                    db.StoreApps.Add(app);
                }
                app.ProjectId = project.Id;
                app.DisplayName = sourceApp.DisplayName;
                // The channels were validated up-front, so this call does not throw for the same
                // input.
                app.TestChannel = StoreTestChannelPolicy.NormalizeOrThrow(platform, sourceApp.TestChannel ?? StoreTestChannelPolicy.DefaultFor(platform));
                app.IsActive = sourceApp.IsActive;
                app.UpdatedAt = DateTimeOffset.UtcNow;
            }

            var credentialKey = $"store.{Slug(source.Name)}.credentials";
            // Credentials are touched only when a secret is supplied under this key; otherwise
            // stored credentials stay as they are.
            if (request.IntegrationSecrets?.TryGetValue(credentialKey, out string? secret) == true)
            {
                var credentials = await db.StoreAccountCredentials.FirstOrDefaultAsync(item => item.StoreAccountId == account.Id, ct);
                if (credentials is null)
                {
                    credentials = new StoreAccountCredentials { Id = Guid.NewGuid(), StoreAccountId = account.Id, CreatedAt = DateTimeOffset.UtcNow };
                    db.StoreAccountCredentials.Add(credentials);
                }
                // Each platform stores the secret, encrypted with storeEncryption, in its own
                // field, together with that platform's identifiers from the bundle.
                switch (platform)
                {
                    case StorePlatform.AppleAppStore:
                        credentials.AppleIssuerId = source.AppleIssuerId;
                        credentials.AppleKeyId = source.AppleKeyId;
                        credentials.ApplePrivateKeyPemEncrypted = storeEncryption.Encrypt(secret!);
                        break;
                    case StorePlatform.GooglePlay:
                        credentials.GoogleServiceAccountJsonEncrypted = storeEncryption.Encrypt(secret!);
                        break;
                    case StorePlatform.MicrosoftStore:
                        credentials.MicrosoftTenantId = source.MicrosoftTenantId;
                        credentials.MicrosoftClientId = source.MicrosoftClientId;
                        credentials.MicrosoftClientSecretEncrypted = storeEncryption.Encrypt(secret!);
                        break;
                }
                credentials.UpdatedAt = DateTimeOffset.UtcNow;
            }
        }

        foreach (var source in request.Bundle.Monitors)
        {
            // Monitor names are matched across all projects.
            var monitor = await db.ServiceMonitors.FirstOrDefaultAsync(item => item.Name == source.Name, ct);
            // Overwriting a monitor that belongs to another project asks for Admin, like the other global objects.
            if (monitor is not null && httpContext is not null
                && !ReferencesProjectMonitor(ParseObject(monitor.ProbesJson), pipelineByKey.Values.Select(pipeline => pipeline.Id).ToHashSet(), new HashSet<string>())
                && !await IsAdministratorAsync(httpContext).ConfigureAwait(false))
                return TypedResults.Forbid();
            if (monitor is null)
            {
                monitor = new ServiceMonitor { Id = Guid.NewGuid(), Name = source.Name, CreatedAt = DateTimeOffset.UtcNow };
                db.ServiceMonitors.Add(monitor);
            }
            monitor.IsEnabled = source.IsEnabled;
            // Pipeline keys in the probes are replaced by the ids resolved during this import.
            monitor.ProbesJson = ReplacePipelineKeysWithIds(source.Probes, pipelineByKey).ToJsonString();
            monitor.UpdatedAt = DateTimeOffset.UtcNow;
        }

        foreach (var source in request.Bundle.NotificationChannels)
        {
            // Unknown channel kinds are skipped without error.
            if (!Enum.TryParse<NotificationChannelKind>(source.Kind, true, out var kind)) continue;
            var channel = await db.NotificationChannels.FirstOrDefaultAsync(item => item.Name == source.Name && item.ProjectId == project.Id, ct);
            if (channel is null)
            {
                channel = new NotificationChannel { Id = Guid.NewGuid(), ProjectId = project.Id, Name = source.Name, CreatedAt = DateTimeOffset.UtcNow };
                db.NotificationChannels.Add(channel);
            }
            channel.Kind = kind;
            channel.ConfigJson = source.Config?.ToJsonString();
            // The config is assigned before this check, but a rejection returns before commit, so
            // nothing is saved.
            var literalChannelSecrets = source.Config is null ? [] : FindLiteralSecrets(source.Config, $"notification '{source.Name}' configuration", allowLegacyWebhookUrl: false);
            if (literalChannelSecrets.Count > 0) return TypedResults.ValidationProblem(new Dictionary<string, string[]> { ["secrets"] = literalChannelSecrets.ToArray() });
            channel.Events = source.Events;
            channel.UpdatedAt = DateTimeOffset.UtcNow;
            var secretKey = $"notification.{Slug(source.Name)}.secret";
            string? notificationSecret = null;
            request.IntegrationSecrets?.TryGetValue(secretKey, out notificationSecret);
            var hasSecret = !string.IsNullOrWhiteSpace(notificationSecret);
            if (hasSecret) channel.SecretCipher = cipher.Protect(notificationSecret!);
            // The enabling rule is the same as for triggers: a required secret must arrive with
            // this request.
            channel.IsEnabled = source.IsEnabled && (!source.RequiresSecret || hasSecret);
        }

        // Missing runners enter with a withheld one-time token; existing runners only
        // update profile metadata and never have their token rotated by a bundle.
        var appliedRunnerProfiles = 0;
        var pendingRunnerProfiles = new List<string>();
        foreach (var source in request.Bundle.RunnerProfiles)
        {
            // Establish and validate the role before mutating runner bookkeeping.
            var role = RunnerRole.Normalize(source.Role);
            if (!RunnerRole.IsKnown(role))
                return TypedResults.ValidationProblem(new Dictionary<string, string[]> { ["runnerProfiles"] = [$"Runner profile '{source.Name}' has unsupported role '{source.Role}'."] });
            // Names are compared case-insensitively by lower-casing both sides.
            var runner = await db.Runners.FirstOrDefaultAsync(item => item.Name.ToLower() == source.Name.ToLower(), ct);
            if (runner is null)
            {
                runner = new Runner
                {
                    Id = Guid.NewGuid(),
                    Name = source.Name,
                    TokenHash = RunnerTokens.Hash(RunnerTokens.Generate()),
                    CapabilitiesJson = Engine.Scheduling.JobGraphJson.SerializeCapabilities(source.Capabilities),
                    IsEnabled = false,
                    RegisteredAt = DateTimeOffset.UtcNow,
                    LastSeenAt = DateTimeOffset.MinValue
                };
                db.Runners.Add(runner);
                pendingRunnerProfiles.Add(source.Name);
            }

            runner.Description = source.Description;
            // The slot count is at least 1, so 0 or a negative value becomes 1.
            runner.Slots = Math.Max(1, source.Slots);
            runner.Role = role;
            // Only execution runners get a pipeline allow-list, and unknown keys are dropped
            // silently. Runners with any other role have the list cleared.
            runner.AllowedPipelinesJson = role == "execution"
                ? Engine.Scheduling.JobGraphJson.SerializeAllowedPipelines(source.AllowedPipelineKeys.Where(pipelineByKey.ContainsKey).Select(key => pipelineByKey[key].Id).ToList())
                : null;
            // Compose imported labels with the runner's other capabilities; replacing the
            // whole set here would silently withdraw non-label capabilities from a runner.
            var runnerCapabilities = new Dictionary<string, string>(Engine.Scheduling.JobGraphJson.ParseCapabilities(runner.CapabilitiesJson), StringComparer.OrdinalIgnoreCase);
            // Only label: entries are replaced. For example, a runner with os=linux and
            // label:gpu=true importing label:arm=true ends with os=linux and label:arm=true.
            foreach (var key in runnerCapabilities.Keys.Where(key => key.StartsWith("label:", StringComparison.OrdinalIgnoreCase)).ToList())
                runnerCapabilities.Remove(key);
            foreach (var (key, value) in source.Capabilities.Where(item => item.Key.StartsWith("label:", StringComparison.OrdinalIgnoreCase)))
                runnerCapabilities[key] = value;
            runner.CapabilitiesJson = Engine.Scheduling.JobGraphJson.SerializeCapabilities(runnerCapabilities);
            appliedRunnerProfiles++;
        }

        // Snapshot the resident provisioner topology in this same unit of work. If the
        // database transaction fails, the in-memory update is disposed before apply.
        RunnerProvisioningOptions.StagedPortableSettings? stagedProvisioning = null;
        RunnerProvisioningOptions.RunnerProvisioningTopologyUpdate? topologyUpdate = null;
        RunnerProvisioningTopologyIntent? topologyImportIntent = null;
        try
        {
            if (request.Bundle.RunnerProvisioning is { } runnerProvisioning)
            {
                // The topology update begins only when the bundle carries provisioning; otherwise
                // both stay null.
                topologyUpdate = provisioningOptions.BeginTopologyUpdate();
                var current = topologyUpdate.Snapshot;
                if (runnerProvisioning.Targets is null)
                {
                    // Without targets, only the provisioner name and the allowed VM names are
                    // staged.
                    stagedProvisioning = topologyUpdate.Stage(runnerProvisioning.RemoteProvisionerName, runnerProvisioning.AllowedRemoteVmNames);
                }
                else
                {
                    // Unknown keys are de-duplicated and sorted so that the error message is
                    // stable.
                    var unknownPipelines = runnerProvisioning.Targets
                        .SelectMany(target => target.AllowedPipelineKeys)
                        .Where(key => !pipelineByKey.ContainsKey(key))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(key => key, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    if (unknownPipelines.Count > 0)
                    {
                        return TypedResults.ValidationProblem(new Dictionary<string, string[]>
                        {
                            ["runnerProvisioning.targets"] = ["Unknown pipeline keys: " + string.Join(", ", unknownPipelines)]
                        });
                    }

                    var projectPipelineIds = pipelineByKey.Values.Select(pipeline => pipeline.Id).ToHashSet();
                    // Every key is known at this point, so each one resolves to a pipeline id.
                    var importedTargets = runnerProvisioning.Targets.Select(target => new RunnerProvisioningTargetRequest(
                        target.VmName,
                        target.RunnerName,
                        target.OperatingSystem,
                        target.Slots,
                        target.Description,
                        target.Labels,
                        target.WorkRoot,
                        target.AllowedPipelineKeys.Select(key => pipelineByKey[key].Id).ToList(),
                        target.GuestUser,
                        target.BuildMaxCpu,
                        target.VmCpuCount,
                        target.VmMemoryMiB)).ToList();
                    // The bundle carries this project's desired supply contract, not the
                    // host-global graph.  It therefore replaces entries owned only by this
                    // exact create-or-attach target identity and inherits compatible host
                    // data; unrelated entries owned by other projects/runners survive.
                    if (!TryMergeProjectScopedProvisioningTargets(current.Targets, importedTargets, projectPipelineIds, out var mergedTargets, out var remoteTopologyChanged, out var mergeError))
                    {
                        return TypedResults.ValidationProblem(new Dictionary<string, string[]>
                        {
                            ["runnerProvisioning.targets"] = [mergeError!]
                        });
                    }
                    // When the merge reports a remote topology change, the current provisioner
                    // name and allowed names are kept. Otherwise the bundle's name is used and the
                    // current allowed names are dropped.
                    var remoteProvisionerName = remoteTopologyChanged ? current.RemoteProvisionerName : runnerProvisioning.RemoteProvisionerName;
                    var allowedRemoteVmNames = remoteTopologyChanged
                        ? current.AllowedRemoteVmNames
                        : Array.Empty<string>();
                    // For example, no remote change, bundle names [vm-b] and target VMs [vm-a,
                    // vm-b] give [vm-a, vm-b].
                    var allowedVmNames = allowedRemoteVmNames
                        .Concat(runnerProvisioning.AllowedRemoteVmNames)
                        .Concat(mergedTargets.Select(target => target.VmName).OfType<string>())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    stagedProvisioning = topologyUpdate.Stage(remoteProvisionerName, allowedVmNames, mergedTargets);
                }
            }

            // For durable topology, a recovery intent row joins this same transaction.
            if (stagedProvisioning is not null && stagedProvisioning.UsesDurableTopology)
            {
                var intentId = Guid.NewGuid();
                var topologyPayload = stagedProvisioning.ArmCommittedImportRecovery(intentId);
                topologyImportIntent = new RunnerProvisioningTopologyIntent
                {
                    Id = intentId,
                    TopologyJson = JsonSerializer.Serialize(topologyPayload),
                    CreatedAt = DateTimeOffset.UtcNow
                };
                db.RunnerProvisioningTopologyIntents.Add(topologyImportIntent);
            }

            // Everything staged above is written by this single save and commit.
            await db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
            // The order matters: the database commit is marked first, then the in-memory topology
            // is committed, and only then is the intent row removed in a second save. A failure
            // between those steps leaves the row in the database.
            if (topologyImportIntent is not null)
                stagedProvisioning!.MarkTopologyImportDatabaseCommitted();
            stagedProvisioning?.Commit();
            if (topologyImportIntent is not null)
            {
                db.RunnerProvisioningTopologyIntents.Remove(topologyImportIntent);
                await db.SaveChangesAsync(ct);
                stagedProvisioning!.CompleteTopologyImportRecovery();
            }
        }
        finally
        {
            // This runs on every path, including validation returns inside the try, so an
            // uncommitted staging is always disposed.
            stagedProvisioning?.Dispose();
            topologyUpdate?.Dispose();
        }

        // A required parameter whose kind contains "secret" is pending unless supplied. Kind
        // "secret" is looked up in EnvironmentSecrets under its scope; other secret kinds are
        // looked up by name in IntegrationSecrets. For example, prod/DB_PASSWORD with nothing
        // supplied gives prod:DB_PASSWORD.
        var pendingSecrets = request.Bundle.Parameters
            .Where(parameter => parameter.Required && parameter.Kind.Contains("secret", StringComparison.OrdinalIgnoreCase))
            .Where(parameter => parameter.Kind == "secret"
                ? request.EnvironmentSecrets?.TryGetValue(parameter.Scope, out var suppliedSecrets) != true || !suppliedSecrets.ContainsKey(parameter.Name)
                : request.IntegrationSecrets?.ContainsKey(parameter.Name) != true)
            .Select(parameter => parameter.Scope + ":" + parameter.Name)
            .Concat(environmentSecretNameReferences.SelectMany(pair => pair.Value
                .Where(name => request.EnvironmentSecrets?.TryGetValue(pair.Key, out var suppliedSecrets) != true || !suppliedSecrets.ContainsKey(name))
                .Select(name => pair.Key + ":" + name)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The store and monitor counts are the bundle's counts, so they include stores skipped for
        // an unknown platform.
        return TypedResults.Ok(new DeployCenterBundleImportResult(project.Id, environmentByKey.Count, pipelineByKey.Count, importedTriggerCount, request.Bundle.Stores.Count, request.Bundle.Monitors.Count, pendingSecrets, importedTemplateCount, appliedRunnerProfiles, pendingRunnerProfiles));
    }

}
