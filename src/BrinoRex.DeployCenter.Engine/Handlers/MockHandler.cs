using BrinoRex.DeployCenter.Application;

namespace BrinoRex.DeployCenter.Engine.Handlers;

/// <summary>
/// Test double. Config: <c>{"message": "...", "fail": false, "error": "..."}</c> — logs the message, then succeeds
/// or fails as asked.
/// </summary>
public sealed class MockHandler : IDeploymentHandler
{
    public string Type => "mock";

    public async Task<HandlerResult> ExecuteAsync(HandlerExecutionContext context, CancellationToken ct = default)
    {
        var config = context.Config;
        await context.LogAsync(HandlerSettings.Text(config, "message") ?? $"Mock step '{context.Step.Name}' ran.", ct);
        return HandlerSettings.Bool(config, "fail", false)
            ? HandlerResult.Fail(HandlerSettings.Text(config, "error") ?? "Mock step failed as configured.")
            : HandlerResult.Ok();
    }
}
