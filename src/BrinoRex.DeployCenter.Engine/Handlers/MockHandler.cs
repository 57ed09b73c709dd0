using System.Text.Json;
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
        var message = config.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
            ? m.GetString()!
            : $"Mock step '{context.Step.Name}' ran.";
        await context.LogAsync(message, ct);
        var fail = config.TryGetProperty("fail", out var f) && f.ValueKind == JsonValueKind.True;
        if (!fail) return HandlerResult.Ok();
        var error = config.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String
            ? e.GetString()!
            : "Mock step failed as configured.";
        return HandlerResult.Fail(error);
    }
}
