using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Engine.Handlers;

/// <summary>
/// <c>strategy.blue-green</c>: deploys to the inactive slot (<c>deployUrl</c>, POST), waits until it is healthy
/// (<c>healthUrl</c>, GET), switches traffic to it (<c>switchUrl</c>, POST), then records it as active and the former
/// active slot as previous.
/// </summary>
public sealed class BlueGreenDeployHandler(IDeploymentReleaseStateRepository releaseStates, IHttpClientFactory httpClients)
    : DeploymentStrategyHandlerBase(releaseStates, httpClients)
{
    public override string Type => BlueGreenType;

    protected override async Task<HandlerResult> RunAsync(HandlerExecutionContext context, DeploymentReleaseState? state, CancellationToken ct)
    {
        var target = NextSlot(context, state);
        await context.LogAsync($"Deploying to slot '{target}'.", ct);
        if (await CallAsync(context, "deployUrl", HttpMethod.Post, target, null, ct) is { } deployError)
            return HandlerResult.Fail($"{Type}: deploying to '{target}' failed: {deployError}");
        if (await ProbeAsync(context, "healthUrl", target, null, ct) is { } healthError)
            return HandlerResult.Fail($"{Type}: slot '{target}' is not healthy: {healthError}");
        if (await CallAsync(context, "switchUrl", HttpMethod.Post, target, null, ct) is { } switchError)
            return HandlerResult.Fail($"{Type}: switching traffic to '{target}' failed: {switchError}");
        await SaveAsync(context, target, state?.ActiveSlot ?? "", context.Execution.Id, ct);
        return HandlerResult.Ok();
    }
}
