/*
 * Wires the SQLite storage layer into dependency injection and prepares the database at start-up.
 * AddBrinoRexDeployCenterStorage runs the caller's configuration once and registers a context
 * factory, the persistent text redactor and one singleton repository per interface, all sharing
 * that factory. EnsureDeployCenterStorageAsync must then run on the built provider before the
 * repositories are used, because it creates the tables and switches the journal mode.
 */
using BrinoRex.DeployCenter.Application;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.DeployCenter.Storage;

public static class DeployCenterStorageExtensions
{
    /// <summary>
    /// The configure callback runs immediately on a fresh options object, so the connection string
    /// is read once here; changing the options afterwards has no effect.
    /// </summary>
    public static IServiceCollection AddBrinoRexDeployCenterStorage(this IServiceCollection services, Action<DeployCenterStorageOptions> configure)
    {
        var options = new DeployCenterStorageOptions();
        configure(options);

        // A factory rather than a scoped context lets singleton repositories open and dispose a
        // context for each call.
        services.AddDbContextFactory<DeployCenterDbContext>(db => db.UseSqlite(options.ConnectionString));
        // Resolving the redactor also needs an ISecretCipher registration, because its constructor
        // takes one next to the factory.
        services.AddSingleton<DeployCenterPersistentTextRedactor>();

        // Repositories are stateless over the context factory, so singletons may take them.
        services.AddSingleton<IProjectRepository, ProjectRepository>();
        services.AddSingleton<IProjectEnvironmentRepository, ProjectEnvironmentRepository>();
        services.AddSingleton<IEnvironmentSecretRepository, EnvironmentSecretRepository>();
        services.AddSingleton<IPipelineRepository, PipelineRepository>();
        services.AddSingleton<IPipelineStepRepository, PipelineStepRepository>();
        services.AddSingleton<IPipelineJobRepository, PipelineJobRepository>();
        services.AddSingleton<IPipelineTriggerRepository, PipelineTriggerRepository>();
        services.AddSingleton<IStepTemplateRepository, StepTemplateRepository>();
        services.AddSingleton<IDeploymentExecutionRepository, DeploymentExecutionRepository>();
        services.AddSingleton<IDeploymentJobExecutionRepository, DeploymentJobExecutionRepository>();
        services.AddSingleton<IDeploymentStepExecutionRepository, DeploymentStepExecutionRepository>();
        services.AddSingleton<IDeploymentReleaseStateRepository, DeploymentReleaseStateRepository>();
        services.AddSingleton<IRunnerRepository, RunnerRepository>();
        services.AddSingleton<IRunnerRegistrationTokenRepository, RunnerRegistrationTokenRepository>();
        services.AddSingleton<INotificationChannelRepository, NotificationChannelRepository>();
        services.AddSingleton<IServiceMonitorRepository, ServiceMonitorRepository>();
        services.AddSingleton<IPublisherRepository, PublisherRepository>();
        services.AddSingleton<IExportBlacklistRepository, ExportBlacklistRepository>();
        services.AddSingleton<IStoreAccountRepository, StoreAccountRepository>();
        services.AddSingleton<IStoreAccountCredentialsRepository, StoreAccountCredentialsRepository>();
        services.AddSingleton<IStoreAppRepository, StoreAppRepository>();
        services.AddSingleton<IStoreReleaseRepository, StoreReleaseRepository>();
        services.AddSingleton<IStoreJobRepository, StoreJobRepository>();
        return services;
    }

    /// <summary>Creates the schema when the database is new (no migrations) and turns on WAL so readers do not block the writer.</summary>
    public static async Task EnsureDeployCenterStorageAsync(this IServiceProvider services, CancellationToken ct = default)
    {
        // Works from any IServiceProvider, so it can be called on the root provider before a scope
        // exists.
        var factory = services.GetRequiredService<IDbContextFactory<DeployCenterDbContext>>();
        await using var db = await factory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // EnsureCreatedAsync only creates tables for a database it finds empty; on an existing
        // file it changes nothing, so later entity changes do not reach an existing schema this
        // way.
        await db.Database.EnsureCreatedAsync(ct).ConfigureAwait(false);
        await db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;", ct).ConfigureAwait(false);
    }
}
