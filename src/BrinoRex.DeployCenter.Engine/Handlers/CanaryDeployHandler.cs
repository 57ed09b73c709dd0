using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Engine.Handlers;

/// <summary>
/// <c>strategy.canary</c>: deploys to the canary slot (config <c>slot</c>, else the inactive one; <c>deployUrl</c>), then
/// for each of <c>stages</c> (percent, default 10, 50, 100) shifts that share of traffic (<c>trafficUrl</c>, POST), waits
/// <c>stageDelaySeconds</c> and checks it (<c>checkUrl</c>, GET). A failed check returns all traffic to the active slot
/// (percent 0) and fails the step; after the last stage the canary is promoted to active.
/// </summary>
public sealed class CanaryDeployHandler(IDeploymentReleaseStateRepository releaseStates, IHttpClientFactory httpClients)
    : DeploymentStrategyHandlerBase(releaseStates, httpClients)
{
    public override string Type => CanaryType;

    protected override async Task<HandlerResult> RunAsync(HandlerExecutionContext context, DeploymentReleaseState? state, CancellationToken ct)
    {
        var config = context.Config;
        var canary = HandlerSettings.Text(config, "slot") ?? NextSlot(context, state);
        // Entries that are not integers become -1, so the range check below rejects them instead
        // of dropping them silently.
        var stages = HandlerSettings.List(config, "stages").Select(s => int.TryParse(s, out var p) ? p : -1).ToList();
        // A missing or empty list falls back to the stages 10, 50 and 100.
        if (stages.Count == 0) stages = [10, 50, 100];
        if (stages.Any(p => p is < 0 or > 100))
            return HandlerResult.Fail($"{Type}: stages must be percentages between 0 and 100.");
        var delay = TimeSpan.FromSeconds(HandlerSettings.Int(config, "stageDelaySeconds", 0));

        if (await CallAsync(context, "deployUrl", HttpMethod.Post, canary, null, ct) is { } deployError)
            return HandlerResult.Fail($"{Type}: deploying to '{canary}' failed: {deployError}");
        foreach (var percent in stages)
        {
            await context.LogAsync($"Stage {percent}%: shifting traffic to '{canary}'.", ct);
            var error = await CallAsync(context, "trafficUrl", HttpMethod.Post, canary, percent, ct);
            // A failed traffic shift skips both the wait and the probe and goes straight to
            // rollback.
            if (error is null && delay > TimeSpan.Zero) await Task.Delay(delay, ct);
            error ??= await ProbeAsync(context, "checkUrl", canary, percent, ct);
            if (error is null) continue;
            // Rollback sets the canary's share to 0. No state is saved, so the active slot stays
            // as it was.
            var rollbackError = await CallAsync(context, "trafficUrl", HttpMethod.Post, canary, 0, ct);
            return HandlerResult.Fail($"{Type}: stage {percent}% on '{canary}' failed ({error}); " + (rollbackError is null
                ? $"traffic returned to '{state?.ActiveSlot ?? "the active slot"}'."
                : $"returning traffic to '{state?.ActiveSlot ?? "the active slot"}' failed ({rollbackError})."));
        }
        await context.LogAsync($"Promoting '{canary}'.", ct);
        // The old active slot becomes the previous one. On a first release it is empty.
        await SaveAsync(context, canary, state?.ActiveSlot ?? "", context.Execution.Id, ct);
        return HandlerResult.Ok();
    }
}
