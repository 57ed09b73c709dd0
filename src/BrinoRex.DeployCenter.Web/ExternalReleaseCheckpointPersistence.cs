/*
 * Records a release checkpoint reported by a running deployment step against the store app that
 * the pipeline's project is allowed to use, and queues an information-fetch job once the release
 * is submitted. The reporter class requires a job execution id and hands the checkpoint to
 * PersistAsync. PersistAsync validates it, resolves the pipeline and provider, and finds a
 * matching account and app. It then creates or updates the StoreRelease keyed by app and external
 * release id. For a Submitted checkpoint it adds a queued BrinoRexGetInformation job unless one is
 * already queued or running for that app.
 */
using System.Text.Json;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Web;

public sealed class ExternalReleaseCheckpointPersistence
{
    /// <summary>
    /// Repositories are only read or appended through their async methods; each call passes the
    /// caller's cancellation token.
    /// </summary>
    private readonly IPipelineRepository _pipelines;
    private readonly IStoreAccountRepository _accounts;
    private readonly IStoreAppRepository _apps;
    private readonly IStoreReleaseRepository _releases;
    private readonly IStoreJobRepository _jobs;

    public ExternalReleaseCheckpointPersistence(
        IPipelineRepository pipelines,
        IStoreAccountRepository accounts,
        IStoreAppRepository apps,
        IStoreReleaseRepository releases,
        IStoreJobRepository jobs)
    {
        _pipelines = pipelines;
        _accounts = accounts;
        _apps = apps;
        _releases = releases;
        _jobs = jobs;
    }

    public async Task PersistAsync(
        DeploymentExecution execution,
        Guid jobExecutionId,
        Guid stepExecutionId,
        ExternalReleaseCheckpoint checkpoint,
        CancellationToken ct)
    {
        // Validation runs before any repository call, so a blank identifier fails without touching
        // storage.
        Validate(checkpoint);
        var pipeline = await _pipelines.GetByIdAsync(execution.PipelineId, ct)
            ?? throw new InvalidOperationException("The external release checkpoint references a missing pipeline.");
        // An unknown provider throws here, before any account is scanned.
        var platform = ParsePlatform(checkpoint.Provider);
        var match = await FindOwnedStoreAppAsync(pipeline.ProjectId, platform, checkpoint.ApplicationIdentifier, ct)
            ?? throw new InvalidOperationException("No project-authorized store app matches the external release checkpoint.");
        var now = DateTimeOffset.UtcNow;
        // Lookup is scoped to the matched app, so the same external release id under a different
        // app yields a separate record.
        var release = await _releases.GetByExternalReleaseIdAsync(match.App.Id, checkpoint.ExternalReleaseId, ct);
        if (release is null)
        {
            release = new StoreRelease
            {
                Id = Guid.NewGuid(),
                StoreAppId = match.App.Id,
                ExternalReleaseId = checkpoint.ExternalReleaseId,
                CreatedAt = now
            };
            // Both branches apply the checkpoint identically; only the new record gets Id,
            // StoreAppId, ExternalReleaseId and CreatedAt, which later checkpoints never
            // overwrite.
            ApplyCheckpoint(release, checkpoint, execution, jobExecutionId, stepExecutionId, now);
            await _releases.AddAsync(release, ct);
        }
        else
        {
            ApplyCheckpoint(release, checkpoint, execution, jobExecutionId, stepExecutionId, now);
            await _releases.UpdateAsync(release, ct);
        }

        // Only Submitted triggers a job; Uploaded and Processing checkpoints just update the
        // release.
        if (checkpoint.State is ExternalReleaseCheckpointState.Submitted)
        {
            // The duplicate check sees only the up to 50 jobs this call returns for the account,
            // filtered afterwards to this app.
            var existingJobs = await _jobs.GetRecentByStoreAccountAsync(match.Account.Id, 50, ct);
            var hasActiveJob = existingJobs.Any(job =>
                job.StoreAppId == match.App.Id &&
                job.Type == StoreJobType.BrinoRexGetInformation &&
                job.Status is StoreJobStatus.Queued or StoreJobStatus.Running);
            if (!hasActiveJob)
            {
                // NextRunAt equals now, so the job is due immediately.
                await _jobs.AddAsync(new StoreJob
                {
                    Id = Guid.NewGuid(),
                    StoreAccountId = match.Account.Id,
                    StoreAppId = match.App.Id,
                    Type = StoreJobType.BrinoRexGetInformation,
                    Status = StoreJobStatus.Queued,
                    NextRunAt = now,
                    CreatedAt = now,
                    UpdatedAt = now
                }, ct);
            }
        }
    }

    /// <summary>
    /// Returns the first account, in GetAllAsync order, whose platform matches, whose
    /// AllowedProjectIds contains the project, and whose app with this external id belongs to the
    /// same project; a null AllowedProjectIds counts as not allowed.
    /// </summary>
    private async Task<(StoreAccount Account, StoreApp App)?> FindOwnedStoreAppAsync(
        Guid projectId,
        StorePlatform platform,
        string applicationIdentifier,
        CancellationToken ct)
    {
        foreach (var account in await _accounts.GetAllAsync(ct))
        {
            if (account.Platform != platform || !(account.AllowedProjectIds?.Contains(projectId) ?? false))
                continue;
            var app = await _apps.GetByExternalAppIdAsync(account.Id, applicationIdentifier, ct);
            // The app must belong to the project as well as the account, so an account shared by
            // two projects cannot expose another project's app.
            if (app?.ProjectId == projectId) return (account, app);
        }
        return null;
    }

    private static void ApplyCheckpoint(
        StoreRelease release,
        ExternalReleaseCheckpoint checkpoint,
        DeploymentExecution execution,
        Guid jobExecutionId,
        Guid stepExecutionId,
        DateTimeOffset now)
    {
        // A null display version or build number keeps the stored value rather than clearing it.
        release.Version = checkpoint.DisplayVersion ?? release.Version;
        release.BuildNumber = checkpoint.BuildNumber ?? release.BuildNumber;
        release.RawStatus = checkpoint.State.ToString();
        // Uploaded and Processing map to Uploaded. Any other state maps to Submitted, except that
        // a release already ReadyForDistribution stays so. Example: stored ReadyForDistribution
        // plus a Submitted checkpoint remains ReadyForDistribution, but an Uploaded checkpoint
        // sets it back to Uploaded.
        release.State = checkpoint.State switch
        {
            ExternalReleaseCheckpointState.Uploaded or ExternalReleaseCheckpointState.Processing => StoreReleaseState.Uploaded,
            _ => release.State == StoreReleaseState.ReadyForDistribution
                ? StoreReleaseState.ReadyForDistribution
                : StoreReleaseState.Submitted
        };
        // Metadata is replaced wholesale, so it describes only the latest checkpoint's execution,
        // job, step and trigger.
        release.MetadataJson = JsonSerializer.Serialize(new
        {
            Source = "runner-external-release-checkpoint",
            DeploymentExecutionId = execution.Id,
            JobExecutionId = jobExecutionId,
            StepExecutionId = stepExecutionId,
            TriggerRef = execution.TriggerRef,
            State = checkpoint.State.ToString()
        });
        release.UpdatedAt = now;
    }

    /// <summary>
    /// Matching ignores surrounding whitespace and case, e.g. " GooglePlay " becomes "googleplay"
    /// and maps to GooglePlay.
    /// </summary>
    private static StorePlatform ParsePlatform(string provider) =>
        provider.Trim().ToLowerInvariant() switch
        {
            "apple" or "appleappstore" => StorePlatform.AppleAppStore,
            "google" or "googleplay" => StorePlatform.GooglePlay,
            "microsoft" or "microsoftstore" => StorePlatform.MicrosoftStore,
            _ => throw new InvalidOperationException("The external release checkpoint has an unsupported store provider.")
        };

    /// <summary>
    /// All four strings must be non-empty and not whitespace-only.
    /// </summary>
    private static void Validate(ExternalReleaseCheckpoint checkpoint)
    {
        if (string.IsNullOrWhiteSpace(checkpoint.Provider) ||
            string.IsNullOrWhiteSpace(checkpoint.Platform) ||
            string.IsNullOrWhiteSpace(checkpoint.ApplicationIdentifier) ||
            string.IsNullOrWhiteSpace(checkpoint.ExternalReleaseId))
        {
            throw new InvalidOperationException("The external release checkpoint is missing a required identifier.");
        }
    }
}

public sealed class PersistentExternalReleaseCheckpointReporter : IExternalReleaseCheckpointReporter
{
    private readonly ExternalReleaseCheckpointPersistence _persistence;

    public PersistentExternalReleaseCheckpointReporter(ExternalReleaseCheckpointPersistence persistence)
    {
        _persistence = persistence;
    }

    public Task ReportAsync(HandlerExecutionContext context, ExternalReleaseCheckpoint checkpoint, CancellationToken ct = default)
    {
        // A context without a job execution id is rejected before any persistence work.
        var jobExecutionId = context.JobExecutionId
            ?? throw new InvalidOperationException("External release checkpoints require a materialized deployment job.");
        return _persistence.PersistAsync(context.Execution, jobExecutionId, context.StepExecution.Id, checkpoint, ct);
    }
}
