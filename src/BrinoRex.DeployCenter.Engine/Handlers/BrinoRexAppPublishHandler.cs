/*
 * Publishes a package from the work directory to the resolved store app through the platform's
 * connector, then reports the resulting release as an external checkpoint. Missing config or
 * credentials throw, a missing file or a Rejected release fails the step, and every other release
 * state succeeds.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Application.StoreConnectors;
using BrinoRex.DeployCenter.Domain;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.DeployCenter.Engine.Handlers;

/// <summary>
/// <c>brinorex.app.publish</c>: uploads a build package (config <c>package</c>, relative to the work directory) with
/// <c>version</c> and <c>buildNumber</c> to the app's store, submits it on the app's test channel and reports an
/// external release checkpoint (which records the release and queues its follow-up store job).
/// </summary>
public sealed class BrinoRexAppPublishHandler(IExternalReleaseCheckpointReporter reporter) : IDeploymentHandler
{
    public string Type => "brinorex.app.publish";

    public async Task<HandlerResult> ExecuteAsync(HandlerExecutionContext context, CancellationToken ct = default)
    {
        var config = context.Config;
        // Resolved first, so an unknown store or app throws before any config value or file is
        // checked.
        var target = await BrinoRexAppStoreTarget.ResolveAsync(context, ct);
        var version = HandlerSettings.Required(config, "version", Type);
        var buildNumber = HandlerSettings.Required(config, "buildNumber", Type);
        var package = HandlerSettings.Required(config, "package", Type);
        var path = HandlerSettings.LocalPath(context, package);
        // A missing package returns a failure instead of throwing; nothing is uploaded.
        if (!File.Exists(path)) return HandlerResult.Fail($"Package '{package}' was not found in the work directory.");

        // No credentials throws, and the executor records the exception message as the step
        // failure.
        var credentials = await context.Services.GetRequiredService<IStoreCredentialsProvider>().GetAsync(target.Account.Id, ct)
            ?? throw new InvalidOperationException($"Store account '{target.Account.Name}' has no credentials.");
        var connector = context.Services.GetRequiredService<IStorePublisherConnectorFactory>().Get(target.Account.Platform);
        await context.LogAsync($"Uploading {Path.GetFileName(path)} ({version} build {buildNumber}) to {target.Provider} app {target.App.ExternalAppId}, channel {target.App.TestChannel}.", ct);
        StoreReleaseInfo release;
        // The package stream is closed as soon as the upload returns.
        await using (var stream = File.OpenRead(path))
            release = await connector.PublishAsync(credentials, target.App, version, buildNumber, stream, ct);
        await context.LogAsync($"Store release {release.ExternalReleaseId}: {release.RawStatus} ({release.State}).", ct);
        // Only Rejected fails; any other state goes on to the checkpoint.
        if (release.State == StoreReleaseState.Rejected)
            return HandlerResult.Fail($"The store rejected release {release.ExternalReleaseId}: {release.RawStatus}.");

        // Any platform other than Apple or Google is reported as "windows". Uploaded stays
        // Uploaded, every other state is reported as Submitted, and the store's version and build
        // win over the config values when present.
        await reporter.ReportAsync(context, new ExternalReleaseCheckpoint(
            target.Provider,
            target.Account.Platform switch
            {
                StorePlatform.AppleAppStore => "ios",
                StorePlatform.GooglePlay => "android",
                _ => "windows",
            },
            target.App.ExternalAppId,
            release.ExternalReleaseId,
            release.State == StoreReleaseState.Uploaded ? ExternalReleaseCheckpointState.Uploaded : ExternalReleaseCheckpointState.Submitted,
            release.Version ?? version,
            release.BuildNumber ?? buildNumber), ct);
        return HandlerResult.Ok();
    }
}
