/*
 * Registers the deploy center's services, authorization policies, deployment handlers and optional
 * background workers, then maps its HTTP API and health check and runs the startup storage
 * routine. The host calls AddBrinoRexDeployCenterServer during service registration, maps the API
 * and health routes on the built app, and awaits InitializeBrinoRexDeployCenterStorageAsync. One
 * data directory is resolved at registration time, and the key ring, runner work root,
 * provisioning state and artifact root place relative paths under it. The DeployCenterReadiness
 * singleton links startup and health: initialization marks it unavailable on failure, and the
 * health route answers 503 while its snapshot is not ready.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.Google;
using Microsoft.AspNetCore.Authentication.MicrosoftAccount;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Application.StoreConnectors;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine.ArtifactStorage;
using BrinoRex.DeployCenter.Engine.Execution;
using BrinoRex.DeployCenter.Engine.Handlers;
using BrinoRex.DeployCenter.Engine.Notifications;
using BrinoRex.DeployCenter.Engine.Scheduling;
using BrinoRex.DeployCenter.Engine.Services;
using BrinoRex.DeployCenter.Engine.StoreConnectors;
using BrinoRex.DeployCenter.Engine.Secrets;
using BrinoRex.DeployCenter.Engine.Workers;
using BrinoRex.DeployCenter.Storage;
using BrinoRex.DeployCenter.Web.Services;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System;

namespace BrinoRex.DeployCenter.Web;

public static class DeployCenterServerExtensions
{
    /// <summary>
    /// Registration is eager for paths and roles but lazy for the option factories below, which
    /// only run when a singleton is first resolved. Background workers are added only when the
    /// caller's options ask for them.
    /// </summary>
    public static IServiceCollection AddBrinoRexDeployCenterServer(
        this IServiceCollection services,
        IConfiguration configuration,
        IWebHostEnvironment environment,
        Action<DeployCenterServerOptions>? configure = null)
    {
        // The caller's callback runs before roles and the data directory are derived, so its
        // changes feed every later step.
        var options = new DeployCenterServerOptions();
        configure?.Invoke(options);
        var administratorRoles = ResolveAdministratorRoles(options);
        var developerOrAdministratorRoles = ResolveDeveloperOrAdministratorRoles(options);
        // Created now, at registration, so the factories and the key ring below can assume the
        // directory exists.
        var dataDirectory = ResolveDataDirectory(options.DataDirectory, environment.ContentRootPath);
        DeployCenterDataDirectory.EnsureExists(dataDirectory);

        // TryAdd keeps an AppRuntimeInfo the host registered earlier; otherwise each process start
        // gets a new 32-hex-digit id, which the health route reports as runtimeInstanceId.
        services.TryAddSingleton(new AppRuntimeInfo(Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow));

        services.ConfigureHttpJsonOptions(json =>
        {
            // Minimal API JSON then reads and writes enums as their names instead of numbers.
            json.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
        });

        // Keeping the key ring in the data directory lets values protected before a restart still
        // be unprotected after it. The fixed application name keeps the key isolation scope the
        // same even if the content root path changes.
        var keysDir = new DirectoryInfo(Path.Combine(dataDirectory, "keys"));
        DeployCenterDataDirectory.EnsureExists(keysDir.FullName);
        services.AddDataProtection()
            .SetApplicationName("BrinoRex.DeployCenter")
            .PersistKeysToFileSystem(keysDir);
        services.AddSingleton<StoreSecretsEncryption>();

        services.AddBrinoRexDeployCenterStorage(storage =>
        {
            // Values from the Storage section are bound first; a blank connection string falls
            // back to ConnectionStrings:BrinoRex, and then to an empty string.
            configuration.GetSection("Storage").Bind(storage);
            storage.ConnectionString = !string.IsNullOrWhiteSpace(storage.ConnectionString)
                ? storage.ConnectionString
                : configuration.GetConnectionString("BrinoRex") ?? string.Empty;
        });

        services.AddScoped<IStoreCredentialsProvider, DatabaseStoreCredentialsProvider>();
        services.AddScoped<IStorePublisherConnectorFactory, StorePublisherConnectorFactory>();
        services.AddScoped<AppleAppStoreConnector>();
        services.AddScoped<GooglePlayConnector>();
        services.AddScoped<MicrosoftStoreConnector>();
        // These forwarding registrations resolve the scoped concrete connectors, so within one
        // scope the enumerable of IStorePublisherConnector and a direct request for a concrete
        // connector share the same instance.
        services.AddScoped<IStorePublisherConnector>(sp => sp.GetRequiredService<AppleAppStoreConnector>());
        services.AddScoped<IStorePublisherConnector>(sp => sp.GetRequiredService<GooglePlayConnector>());
        services.AddScoped<IStorePublisherConnector>(sp => sp.GetRequiredService<MicrosoftStoreConnector>());
        services.AddHttpClient("service-monitor");
        services.AddHttpClient("store-publisher", client =>
            client.Timeout = StorePublisherHttpClientPolicy.RequestTimeout);
        // Redirects are not followed, so a 3xx answer reaches the registrar as-is; the 30 second
        // limit bounds each webhook call.
        services.AddHttpClient("bitbucket-server-webhook", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(30);
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            AllowAutoRedirect = false
        });
        services.AddScoped<IBitbucketServerWebhookRegistrar, BitbucketServerWebhookRegistrar>();
        services.AddScoped<ProviderWebhookSyncService>();
        services.AddHttpClient("deploy-notify", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(10);
        });
        services.AddScoped<IDeploymentService, DeploymentService>();
        services.AddSingleton<JobPlanner>();
        services.AddSingleton<JobScheduler>();
        services.AddScoped<ExecutionEnvironmentContextLoader>();
        services.AddScoped<JobStepExecutor>();
        services.AddSingleton<SecretMaskCache>();
        // WorkRoot resolution: a blank value goes to the transient directory helper, a relative
        // value is placed under the data directory, and an absolute one is kept. For example,
        // "runner/work" with data directory /srv/app/App_Data/deploycenter becomes
        // /srv/app/App_Data/deploycenter/runner/work.
        services.AddSingleton(sp =>
        {
            var runnerOptions = configuration.GetSection("DeployCenter:EmbeddedRunner").Get<EmbeddedRunnerOptions>()
                ?? new EmbeddedRunnerOptions();
            if (string.IsNullOrWhiteSpace(runnerOptions.WorkRoot))
            {
                runnerOptions.WorkRoot = DeployCenterDataDirectory.ResolveTransientDirectory(
                    configuration,
                    environment,
                    "DeployCenter:EmbeddedRunner:WorkRoot",
                    "work");
            }
            else if (!Path.IsPathRooted(runnerOptions.WorkRoot))
            {
                runnerOptions.WorkRoot = Path.GetFullPath(Path.Combine(dataDirectory, runnerOptions.WorkRoot));
            }
            DeployCenterDataDirectory.EnsureExists(runnerOptions.WorkRoot);
            return runnerOptions;
        });
        services.AddSingleton(sp =>
        {
            var provisioningOptions = configuration
                .GetSection("DeployCenter:RunnerProvisioning")
                .Get<RunnerProvisioningOptions>() ?? new RunnerProvisioningOptions();
            // This always overwrites whatever the RunnerProvisioning section bound, so the base
            // URL comes only from DeployCenter:PublicBaseUrl.
            provisioningOptions.ControlPlaneBaseUrl = configuration["DeployCenter:PublicBaseUrl"];
            // With no configured directory, state now lives under the data directory's
            // provisioning folder. The transient location is still resolved only as a source to
            // copy existing state files from.
            if (string.IsNullOrWhiteSpace(provisioningOptions.DataDirectory))
            {
                var legacyDirectory = DeployCenterDataDirectory.ResolveTransientDirectory(
                    configuration,
                    environment,
                    "DeployCenter:RunnerProvisioning:DataDirectory",
                    "provisioning");
                provisioningOptions.DataDirectory = Path.Combine(dataDirectory, "provisioning");
                MigrateRunnerProvisioningState(legacyDirectory, provisioningOptions.DataDirectory);
            }
            else if (!Path.IsPathRooted(provisioningOptions.DataDirectory))
            {
                provisioningOptions.DataDirectory = Path.GetFullPath(Path.Combine(dataDirectory, provisioningOptions.DataDirectory));
            }

            DeployCenterDataDirectory.EnsureExists(provisioningOptions.DataDirectory);
            // Runs after the directory is ensured, because it reads settings from that location.
            provisioningOptions.LoadPortableSettings();
            return provisioningOptions;
        });
        services.AddSingleton<IRunnerProvisioningAssetStore, RunnerProvisioningAssetStore>();
        services.AddSingleton<IRunnerProvisioningProcessRunner, RunnerProvisioningProcessRunner>();
        services.AddSingleton<IRemoteRunnerProvisioningQueue, RemoteRunnerProvisioningQueue>();
        services.AddSingleton<IRunnerProvisioningOperationStore, RunnerProvisioningOperationStore>();
        services.AddSingleton<RunnerProvisioningTopologyImportRecovery>();
        services.AddScoped<IRunnerProvisioningService, RunnerProvisioningService>();
        services.AddScoped<IAuthService, AuthService>();
        services.AddScoped<IPasswordValidator, PasswordValidator>();
        services.AddScoped<IFileFilterService, FileFilterService>();
        services.AddScoped<IExportService, ExportService>();
        services.AddRunnerAuthentication();
        // A relative artifact root is placed under the data directory and an absolute one is kept;
        // the directory is created before the options are handed out.
        services.AddSingleton(sp =>
        {
            var artifactOpts = new ArtifactStoreOptions();
            configuration.GetSection("Artifacts").Bind(artifactOpts);
            if (!Path.IsPathRooted(artifactOpts.Root))
            {
                artifactOpts.Root = Path.GetFullPath(Path.Combine(dataDirectory, artifactOpts.Root));
            }
            DeployCenterDataDirectory.EnsureExists(artifactOpts.Root);
            return artifactOpts;
        });
        // The Artifacts section is bound a second time into the backend options, which the factory
        // uses to choose the store implementation. The order of registration here does not matter:
        // the cipher registered below is only looked up when this factory runs.
        services.AddSingleton<IArtifactStore>(sp =>
        {
            var backendOpts = new ArtifactBackendOptions();
            configuration.GetSection("Artifacts").Bind(backendOpts);
            return ArtifactStoreFactory.Create(
                backendOpts,
                sp.GetRequiredService<ArtifactStoreOptions>(),
                sp.GetRequiredService<ILoggerFactory>(),
                sp.GetRequiredService<ISecretCipher>());
        });
        services.AddSingleton<ArtifactChainResolver>();
        services.AddSingleton<ISecretCipher, DataProtectionSecretCipher>();
        services.AddScoped<EnvironmentSecretResolver>();
        services.AddSingleton<DeployCenterReadiness>();
        // The legacy protectors are built from the same key directory, configuration and data
        // directory, so the migration can read values protected the old way and rewrite them with
        // the current cipher.
        services.AddSingleton(sp => new DeployCenterDataProtectionMigration(
            sp.GetRequiredService<IDbContextFactory<DeployCenterDbContext>>(),
            sp.GetRequiredService<ISecretCipher>(),
            sp.GetRequiredService<StoreSecretsEncryption>(),
            DeployCenterDataProtection.CreateLegacyProtectors(keysDir, configuration, environment, dataDirectory)));
        // Several senders share one interface; a consumer that resolves the enumerable gets each
        // of them.
        services.AddSingleton<INotificationSender, WebhookNotificationSender>();
        services.AddSingleton<INotificationSender, EmailNotificationSender>();
        services.AddBrinoRexInboxNotificationSender();
        services.AddSingleton<IDeploymentNotifier, DeploymentNotifier>();
        services.AddScoped<SeedDataService>();
        services.AddSingleton<ExternalReleaseCheckpointPersistence>();
        services.AddSingleton<IExternalReleaseCheckpointReporter, PersistentExternalReleaseCheckpointReporter>();
        // AdminOnly accepts the administrator role set and DeveloperOrAdmin accepts that set plus
        // Developer. Authenticated is configured without a role list.
        services.AddAuthorization(auth =>
        {
            auth.AddPolicy(
                "AdminOnly",
                policy => DeployCenterAuthorizationPolicies.Configure(policy, environment, administratorRoles));
            auth.AddPolicy("DeveloperOrAdmin", policy =>
                DeployCenterAuthorizationPolicies.Configure(policy, environment, developerOrAdministratorRoles));
            auth.AddPolicy(
                "Authenticated",
                policy => DeployCenterAuthorizationPolicies.Configure(policy, environment));
            auth.AddRunnerOnlyPolicy();
        });

        // Handlers are transient, so each resolution of the enumerable builds new handler
        // instances.
        services.AddSingleton<IDeploymentHandlerRegistry, DeploymentHandlerRegistry>();
        services.AddTransient<IDeploymentHandler, MockHandler>();
        services.AddTransient<IDeploymentHandler, DelayHandler>();
        services.AddTransient<IDeploymentHandler, FsCopyHandler>();
        services.AddTransient<IDeploymentHandler, ArtifactPublishHandler>();
        services.AddTransient<IDeploymentHandler, LocalShellHandler>();
        services.AddTransient<IDeploymentHandler, FtpUploadHandler>();
        services.AddTransient<IDeploymentHandler, SshExecHandler>();
        services.AddTransient<IDeploymentHandler, SshScpHandler>();
        services.AddTransient<IDeploymentHandler, SvnCheckoutHandler>();
        services.AddTransient<IDeploymentHandler, GitCheckoutHandler>();
        services.AddTransient<IDeploymentHandler, BrinoRexAppPublishHandler>();
        services.AddTransient<IDeploymentHandler, BrinoRexAppVerificationHandler>();
        services.AddTransient<IDeploymentHandler, DockerRunHandler>();
        services.AddTransient<IDeploymentHandler, BlueGreenDeployHandler>();
        services.AddTransient<IDeploymentHandler, CanaryDeployHandler>();
        services.AddTransient<IDeploymentHandler, RollbackDeployHandler>();

        // Without this flag the services are still registered, but none of these loops run in the
        // host.
        if (options.RegisterBackgroundWorkers)
        {
            services.AddHostedService<DeployCenterWorkerReadinessGate>();
            services.AddHostedService<EmbeddedRunnerWorker>();
            services.AddHostedService<RunnerLeaseMonitor>();
            services.AddHostedService<StepTimeoutMonitor>();
            services.AddHostedService<ServiceMonitorWorker>();
            services.AddHostedService<StoreJobWorker>();
            services.AddHostedService<StoreStatusRefreshWorker>();
            services.AddHostedService<ArtifactRetentionWorker>();
            services.AddHostedService<TriggerScheduleWorker>();
        }

        return services;
    }

    /// <summary>
    /// "Admin" is always included and comes first; configured extra roles are appended after it.
    /// </summary>
    internal static string[] ResolveAdministratorRoles(DeployCenterServerOptions options)
    {
        return ResolveRoles(["Admin"], options.AdditionalAdministratorRoles);
    }

    /// <summary>
    /// Builds on the administrator set, so any administrator role also passes the developer check.
    /// Example: extra roles [" Ops ", "admin", ""] give admin roles ["Admin", "Ops"] and developer
    /// roles ["Developer", "Admin", "Ops"].
    /// </summary>
    internal static string[] ResolveDeveloperOrAdministratorRoles(DeployCenterServerOptions options)
    {
        return ResolveRoles(["Developer"], ResolveAdministratorRoles(options));
    }

    /// <summary>
    /// Blank entries are dropped and the rest are trimmed before the case-insensitive Distinct.
    /// Distinct keeps the first occurrence, so the built-in spelling wins over a configured
    /// duplicate.
    /// </summary>
    private static string[] ResolveRoles(IEnumerable<string> requiredRoles, IEnumerable<string>? additionalRoles)
    {
        return requiredRoles.Concat(additionalRoles ?? [])
            .Where(role => !string.IsNullOrWhiteSpace(role))
            .Select(role => role.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static IEndpointRouteBuilder MapBrinoRexDeployCenterApi(this IEndpointRouteBuilder app)
    {
        app.MapPost("/api/deploy", async (
                TriggerDeploymentRequest request,
                IDeploymentService service,
                CancellationToken cancellationToken) =>
            {
                // Every trigger field is reset, so a manual call cannot pass itself off as a ref,
                // commit or event trigger, or reuse an idempotency key.
                var manualRequest = request with
                {
                    TriggerKind = "manual",
                    TriggerRef = null,
                    TriggerCommitSha = null,
                    TriggerEvent = null,
                    IdempotencyKey = null
                };
                try
                {
                    var deployment = await service.TriggerDeploymentAsync(manualRequest, cancellationToken).ConfigureAwait(false);
                    return Results.Ok(deployment);
                }
                catch (Exception ex) when (ex is ReleaseTagTriggerPolicyException or InvalidOperationException)
                {
                    return Results.BadRequest(new ApiMessage(ex.Message));
                }
            })
            .RequireAuthorization("DeveloperOrAdmin");

        app.MapGet("/api/deploy/recent", async (
                int? top,
                bool? includeArchived,
                Guid? pipelineId,
                IDeploymentService service,
                IDeploymentExecutionRepository executions,
                CancellationToken cancellationToken) =>
            {
                // A missing or zero top means 20; any other value is passed on unchanged.
                var limit = top is null or 0 ? 20 : top.Value;
                // A pipeline filter takes precedence, and includeArchived is ignored on that path.
                if (pipelineId.HasValue)
                {
                    var byPipeline = await service.GetRecentExecutionsByPipelineAsync(
                        pipelineId.Value,
                        limit,
                        cancellationToken).ConfigureAwait(false);
                    return Results.Ok(byPipeline);
                }
                // Archived executions come straight from the repository; the service path returns
                // only recent executions.
                var items = includeArchived == true
                    ? await executions.GetRecentIncludingArchivedAsync(limit, cancellationToken).ConfigureAwait(false)
                    : await service.GetRecentExecutionsAsync(limit, cancellationToken).ConfigureAwait(false);
                return Results.Ok(items);
            })
            .RequireAuthorization("Authenticated");

        app.MapGet("/api/dashboard/summary", async (
                IProjectRepository projects,
                IDeploymentExecutionRepository deployments,
                IServiceMonitorRepository monitors,
                CancellationToken cancellationToken) =>
            {
                var summary = await DeployCenterDashboard.BuildSummaryAsync(projects, deployments, monitors, cancellationToken).ConfigureAwait(false);
                return Results.Ok(summary);
            })
            .RequireAuthorization("Authenticated");

        // The remaining route groups are registered by their own extension methods.
        app.MapManagementEndpoints();
        app.MapManagementMonitorEndpoints();
        app.MapManagementPublisherEndpoints();
        app.MapManagementBlacklistEndpoints();
        app.MapManagementTemplateWriteEndpoints();
        app.MapManagementProjectWriteEndpoints();
        app.MapPipelineGraphEndpoints();
        app.MapPipelineYamlEndpoints();
        app.MapDeployCenterBundleEndpoints();
        app.MapDeploymentReleaseStateEndpoints();
        app.MapRunnerEndpoints();
        app.MapRunnerAdminEndpoints();
        app.MapRunnerProvisioningEndpoints();
        app.MapDeployOperationsEndpoints();
        app.MapDeployApprovalEndpoints();
        app.MapDeployArtifactEndpoints();
        app.MapDeployLogStreamEndpoints();
        app.MapPipelineTriggerApi();
        app.MapNotificationChannelApi();
        app.MapStoreAdminEndpoints();
        app.MapEnvironmentSecretApi();
        app.MapFileBrowserEndpoints();
        return app;
    }

    /// <summary>
    /// Anonymous, so probes need no credentials; it reports readiness and build identity only.
    /// </summary>
    public static IEndpointRouteBuilder MapBrinoRexDeployCenterHealth(this IEndpointRouteBuilder app, string route = "/health")
    {
        app.MapGet(route, (AppRuntimeInfo runtime, DeployCenterReadiness readiness) =>
            {
                // While the readiness snapshot is not ready, the snapshot's status is returned
                // with 503 and no runtime details.
                if (!readiness.Snapshot.IsReady)
                {
                    return Results.Json(
                        new { status = readiness.Snapshot.Status },
                        statusCode: StatusCodes.Status503ServiceUnavailable);
                }

                // Prefers the informational version, then the assembly version, then "unknown".
                var informationalVersion = typeof(AppRuntimeInfo).Assembly
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                    ?? typeof(AppRuntimeInfo).Assembly.GetName().Version?.ToString()
                    ?? "unknown";
                return Results.Ok(new
                {
                    status = "healthy",
                    timestampUtc = DateTimeOffset.UtcNow,
                    runtimeInstanceId = runtime.InstanceId,
                    runtimeStartedAt = runtime.StartedAt,
                    runtimeBuild = informationalVersion
                });
            })
            .AllowAnonymous();
        return app;
    }

    /// <summary>
    /// The order matters: the seed-data check runs first, then storage setup and migrations,
    /// readiness verification, template sync, and finally optional seeding after startup. Failures
    /// are logged and end the routine instead of stopping the host.
    /// </summary>
    public static async Task InitializeBrinoRexDeployCenterStorageAsync(this WebApplication app, bool seedDataEnabled, ILogger logger)
    {
        // Throws before any storage work when seeding is requested outside Development.
        DeployCenterSeedDataPolicy.EnsureAllowed(app.Environment, seedDataEnabled);
        var readiness = app.Services.GetRequiredService<DeployCenterReadiness>();
        try
        {
            // Storage is ensured first, because recovery, token revocation, key migration and
            // redaction all work against it.
            await app.Services.EnsureDeployCenterStorageAsync().ConfigureAwait(false);
            var topologyImportRecovery = app.Services.GetRequiredService<RunnerProvisioningTopologyImportRecovery>();
            await topologyImportRecovery.RecoverAsync().ConfigureAwait(false);
            await app.Services.GetRequiredService<IRemoteRunnerProvisioningQueue>()
                .RevokeOrphanedRegistrationTokensAsync(CancellationToken.None)
                .ConfigureAwait(false);
            var protectionMigration = app.Services.GetRequiredService<DeployCenterDataProtectionMigration>();
            await protectionMigration.MigrateAsync().ConfigureAwait(false);
            var redactor = app.Services.GetRequiredService<DeployCenterPersistentTextRedactor>();
            await redactor.RedactAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The exception is not rethrown. The host keeps running with readiness marked
            // unavailable, so the health route reports 503.
            readiness.MarkUnavailable();
            logger.LogError(ex, "[Storage] Failed to initialize the Deploy Center database: {Message}", ex.Message);
            return;
        }
        // Verification runs only after the steps above succeed; a failed check skips template sync
        // and seeding.
        if (!(await readiness.VerifyAsync().ConfigureAwait(false)).IsReady)
        {
            logger.LogCritical("[Storage] Deploy Center readiness failed because its persistent data or key ring is unavailable.");
            return;
        }
        try
        {
            // A scope is needed because SeedDataService is registered as scoped and should not be
            // resolved from the root provider.
            using var scope = app.Services.CreateScope();
            var seedDataService = scope.ServiceProvider.GetRequiredService<SeedDataService>();
            await seedDataService.EnsureBuiltInStepTemplatesAsync().ConfigureAwait(false);
            logger.LogInformation("[BuiltInTemplates] Built-in step templates are synchronized.");
        }
        catch (Exception ex)
        {
            // A template sync failure is only logged and does not change readiness.
            logger.LogError(ex, "[BuiltInTemplates] Failed to synchronize built-in step templates: {Message}", ex.Message);
        }

        if (!seedDataEnabled)
        {
            logger.LogInformation("[SeedData] Seed data is disabled.");
            return;
        }

        // Seeding is deferred until the app has started and runs on the thread pool, so startup is
        // not held up. Its scope is created inside the task so that it lives as long as the
        // seeding.
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            _ = Task.Run(async () =>
            {
                logger.LogInformation("[SeedData] Starting seed data process (background)...");
                using var scope = app.Services.CreateScope();
                var seedDataService = scope.ServiceProvider.GetRequiredService<SeedDataService>();
                try
                {
                    await seedDataService.SeedAsync().ConfigureAwait(false);
                    logger.LogInformation("[SeedData] Test data seeded successfully.");
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "[SeedData] Failed to seed test data: {Message}", ex.Message);
                }
            });
        });
    }

    /// <summary>
    /// A separate type, so the Development-only rule can be checked without running initialization.
    /// </summary>
    public static class DeployCenterSeedDataPolicy
    {
        public static void EnsureAllowed(IHostEnvironment environment, bool enabled)
        {
            ArgumentNullException.ThrowIfNull(environment);
            // Disabled seeding always passes; enabled seeding passes only when the environment is
            // Development.
            if (enabled && !environment.IsDevelopment())
            {
                throw new InvalidOperationException(
                    "Deploy Center seed data is development-only and must remain disabled outside Development.");
            }
        }
    }

    /// <summary>
    /// A blank setting means contentRoot/App_Data/deploycenter. A relative setting is resolved
    /// against the content root rather than the process working directory, for example "data" with
    /// root /app gives /app/data.
    /// </summary>
    private static string ResolveDataDirectory(string? configured, string contentRootPath)
    {
        var value = string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(contentRootPath, "App_Data", "deploycenter")
            : configured;
        return Path.GetFullPath(value, contentRootPath);
    }

    /// <summary>
    /// Each of the two state files is copied only when it exists at the legacy location and is
    /// missing at the durable one. Existing durable files are never overwritten and legacy files
    /// are left in place, so once the copies exist, repeated calls change nothing.
    /// </summary>
    internal static void MigrateRunnerProvisioningState(string legacyDataDirectory, string durableDataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(legacyDataDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(durableDataDirectory);
        foreach (var fileName in new[] { "runner-provisioning.json", "runner-provisioning-operations.json" })
        {
            var legacy = Path.Combine(legacyDataDirectory, fileName);
            var durable = Path.Combine(durableDataDirectory, fileName);
            if (File.Exists(legacy) && !File.Exists(durable))
            {
                // The durable directory is created only when a copy is actually needed.
                DeployCenterDataDirectory.EnsureExists(durableDataDirectory);
                File.Copy(legacy, durable, overwrite: false);
            }
        }
    }
}
