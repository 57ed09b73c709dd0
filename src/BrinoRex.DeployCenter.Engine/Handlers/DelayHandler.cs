/*
 * Waits for the configured time under the step token and logs before and after.
 */
using System.Text.Json;
using BrinoRex.DeployCenter.Application;

namespace BrinoRex.DeployCenter.Engine.Handlers;

/// <summary>Waits. Config: <c>{"seconds": 5}</c> (or <c>"milliseconds"</c>); cancellable.</summary>
public sealed class DelayHandler : IDeploymentHandler
{
    public string Type => "delay";

    public async Task<HandlerResult> ExecuteAsync(HandlerExecutionContext context, CancellationToken ct = default)
    {
        var config = context.Config;
        // A numeric "milliseconds" wins; otherwise "seconds" is used, and 1 second if neither is
        // numeric. For example, {"seconds": 2.5} waits 2.5 s.
        var delay = config.TryGetProperty("milliseconds", out var ms) && ms.TryGetDouble(out var msValue)
            ? TimeSpan.FromMilliseconds(msValue)
            : TimeSpan.FromSeconds(config.TryGetProperty("seconds", out var s) && s.TryGetDouble(out var seconds) ? seconds : 1);
        if (delay < TimeSpan.Zero) return HandlerResult.Fail("The delay must not be negative.");
        await context.LogAsync($"Waiting {delay.TotalSeconds:0.###} s.", ct);
        // Cancellation throws here, and the executor reports it as a timeout, a server close or a
        // cancellation.
        await Task.Delay(delay, ct);
        await context.LogAsync("Done waiting.", ct);
        return HandlerResult.Ok();
    }
}
