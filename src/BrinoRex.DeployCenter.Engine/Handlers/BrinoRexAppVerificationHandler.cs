using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.DeployCenter.Engine.Handlers;

/// <summary>
/// <c>brinorex.app.verify</c>: passes when the app's release (config <c>buildNumber</c> or <c>version</c>, else the latest)
/// has reached config <c>expectedState</c> (default ReadyForDistribution) as last read from the store.
/// </summary>
public sealed class BrinoRexAppVerificationHandler : IDeploymentHandler
{
    public string Type => "brinorex.app.verify";

    public async Task<HandlerResult> ExecuteAsync(HandlerExecutionContext context, CancellationToken ct = default)
    {
        var config = context.Config;
        var target = await BrinoRexAppStoreTarget.ResolveAsync(context, ct);
        var expectedText = HandlerSettings.Text(config, "expectedState") ?? nameof(StoreReleaseState.ReadyForDistribution);
        if (!Enum.TryParse<StoreReleaseState>(expectedText, true, out var expected))
            throw new InvalidOperationException($"Unknown expectedState '{expectedText}'.");
        var buildNumber = HandlerSettings.Text(config, "buildNumber");
        var version = HandlerSettings.Text(config, "version");
        var releases = await context.Services.GetRequiredService<IStoreReleaseRepository>().GetByStoreAppAsync(target.App.Id, ct);
        // "Latest" is the release created last for the app (store re-reads restamp UpdatedAt on all of them).
        var release = releases.OrderByDescending(r => r.CreatedAt).FirstOrDefault(r =>
            (buildNumber is null || r.BuildNumber == buildNumber) && (version is null || r.Version == version));
        if (release is null)
            return HandlerResult.Fail($"No release of {target.App.ExternalAppId} matches (version {version ?? "any"}, build {buildNumber ?? "any"}).");
        await context.LogAsync($"Release {release.ExternalReleaseId} ({release.Version} build {release.BuildNumber}) is {release.State} ({release.RawStatus}).", ct);
        return release.State == expected
            ? HandlerResult.Ok()
            : HandlerResult.Fail($"Release {release.ExternalReleaseId} is {release.State}, expected {expected}.");
    }
}
