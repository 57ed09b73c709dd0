/*
 * Maps the deploy center's domain entities onto an Entity Framework Core context, which the
 * storage extensions bind to SQLite through a context factory. Every repository asks that factory
 * for a short-lived instance per call. The context holds one set per entity type, and a single
 * conventions hook decides how every DateTimeOffset column is stored, which the repositories'
 * ordering and lease-expiry comparisons rely on.
 */
using BrinoRex.DeployCenter.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace BrinoRex.DeployCenter.Storage;

/// <summary>
/// Takes its options through the primary constructor, so provider and connection string come only
/// from the factory registration and never from the context itself.
/// </summary>
public sealed class DeployCenterDbContext(DbContextOptions<DeployCenterDbContext> options) : DbContext(options)
{
    /// <summary>
    /// Each set is an expression-bodied property over Set&lt;T&gt;(), and each listed type is part
    /// of the model that EnsureCreatedAsync turns into tables.
    /// </summary>
    public DbSet<Project> Projects => Set<Project>();
    public DbSet<ProjectEnvironment> ProjectEnvironments => Set<ProjectEnvironment>();
    public DbSet<EnvironmentSecret> EnvironmentSecrets => Set<EnvironmentSecret>();
    public DbSet<Pipeline> Pipelines => Set<Pipeline>();
    public DbSet<PipelineStep> PipelineSteps => Set<PipelineStep>();
    public DbSet<PipelineJob> PipelineJobs => Set<PipelineJob>();
    public DbSet<PipelineTrigger> PipelineTriggers => Set<PipelineTrigger>();
    public DbSet<StepTemplate> StepTemplates => Set<StepTemplate>();
    public DbSet<StepTemplateVersion> StepTemplateVersions => Set<StepTemplateVersion>();
    public DbSet<DeploymentExecution> DeploymentExecutions => Set<DeploymentExecution>();
    public DbSet<DeploymentJobExecution> DeploymentJobExecutions => Set<DeploymentJobExecution>();
    public DbSet<DeploymentStepExecution> DeploymentStepExecutions => Set<DeploymentStepExecution>();
    public DbSet<DeploymentReleaseState> DeploymentReleaseStates => Set<DeploymentReleaseState>();
    public DbSet<Runner> Runners => Set<Runner>();
    public DbSet<RunnerRegistrationToken> RunnerRegistrationTokens => Set<RunnerRegistrationToken>();
    public DbSet<RunnerProvisioningTopologyIntent> RunnerProvisioningTopologyIntents => Set<RunnerProvisioningTopologyIntent>();
    public DbSet<NotificationChannel> NotificationChannels => Set<NotificationChannel>();
    public DbSet<ServiceMonitor> ServiceMonitors => Set<ServiceMonitor>();
    public DbSet<Publisher> Publishers => Set<Publisher>();
    public DbSet<ExportBlacklist> ExportBlacklists => Set<ExportBlacklist>();
    public DbSet<StoreAccount> StoreAccounts => Set<StoreAccount>();
    public DbSet<StoreAccountCredentials> StoreAccountCredentials => Set<StoreAccountCredentials>();
    public DbSet<StoreApp> StoreApps => Set<StoreApp>();
    public DbSet<StoreRelease> StoreReleases => Set<StoreRelease>();
    public DbSet<StoreJob> StoreJobs => Set<StoreJob>();

    /// <summary>
    /// Conventions apply to every matching property in the model, so no entity needs its own
    /// converter configuration.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // SQLite can neither order nor compare DateTimeOffset: store it as a sortable 64-bit value.
        configurationBuilder.Properties<DateTimeOffset>().HaveConversion<DateTimeOffsetToBinaryConverter>();
        // Optional timestamps such as LeaseUntil, StartedAt and FinishedAt get the same encoding,
        // so filters like LeaseUntil < now compare values in one form.
        configurationBuilder.Properties<DateTimeOffset?>().HaveConversion<DateTimeOffsetToBinaryConverter>();
    }
}
