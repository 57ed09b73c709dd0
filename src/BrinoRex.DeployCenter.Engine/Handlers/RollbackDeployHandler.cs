using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Engine.Handlers;

/// <summary>
/// <c>strategy.rollback</c>: switches traffic back to the previous slot (<c>switchUrl</c>, POST; <c>healthUrl</c> checked
/// first when set) and swaps active and previous in the release state; the last successful execution stays.
/// </summary>
public sealed class RollbackDeployHandler(IDeploymentReleaseStateRepository releaseStates, IHttpClientFactory httpClients)
    : DeploymentStrategyHandlerBase(releaseStates, httpClients)
{
    public override string Type => RollbackType;

    protected override async Task<HandlerResult> RunAsync(HandlerExecutionContext context, DeploymentReleaseState? state, CancellationToken ct)
    {
        if (state is null || string.IsNullOrWhiteSpace(state.PreviousSlot))
            return HandlerResult.Fail($"{Type}: the pipeline has no previous slot to roll back to.");
        var target = state.PreviousSlot;
        await context.LogAsync($"Rolling back from '{state.ActiveSlot}' to '{target}'.", ct);
        if (await ProbeAsync(context, "healthUrl", target, null, ct) is { } healthError)
            return HandlerResult.Fail($"{Type}: slot '{target}' is not healthy: {healthError}");
        if (await CallAsync(context, "switchUrl", HttpMethod.Post, target, null, ct) is { } switchError)
            return HandlerResult.Fail($"{Type}: switching traffic to '{target}' failed: {switchError}");
        await SaveAsync(context, target, state.ActiveSlot, state.LastSuccessfulExecutionId, ct);
        return HandlerResult.Ok();
    }
}
