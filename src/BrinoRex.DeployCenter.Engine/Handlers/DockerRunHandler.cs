using BrinoRex.DeployCenter.Application;
using Microsoft.Extensions.Configuration;

namespace BrinoRex.DeployCenter.Engine.Handlers;

/// <summary>
/// <c>docker.run</c>: runs a container with the docker CLI and waits for it: <c>image</c>, <c>command</c> (array or
/// string), <c>env</c> (object), <c>name</c>, <c>pull</c> (false). The CLI is config <c>dockerPath</c>, else
/// <c>DeployCenter:Handlers:DockerPath</c>, else <c>docker</c> on PATH. A non-zero exit code fails the step.
/// </summary>
public sealed class DockerRunHandler(IConfiguration configuration) : IDeploymentHandler
{
    public string Type => "docker.run";

    public async Task<HandlerResult> ExecuteAsync(HandlerExecutionContext context, CancellationToken ct = default)
    {
        var config = context.Config;
        var image = HandlerSettings.Required(config, "image", Type);
        var docker = HandlerSettings.Text(config, "dockerPath") ?? configuration["DeployCenter:Handlers:DockerPath"] ?? "docker";

        if (HandlerSettings.Bool(config, "pull", false)
            && await HandlerSettings.RunProcessAsync(context, docker, ["pull", image], context.WorkDirectory, ct) is not 0 and var pullCode)
            return HandlerResult.Fail($"docker.run: pulling {image} failed (exit code {pullCode}).");

        List<string> arguments = ["run", "--rm"];
        if (HandlerSettings.Text(config, "name") is { } name) arguments.AddRange(["--name", name]);
        foreach (var (key, value) in HandlerSettings.Map(config, "env")) arguments.AddRange(["-e", $"{key}={value}"]);
        arguments.Add(image);
        // A string command is split into its words; an array is passed as it is.
        arguments.AddRange(HandlerSettings.Text(config, "command") is { } line
            ? line.Split(' ', StringSplitOptions.RemoveEmptyEntries) : HandlerSettings.List(config, "command"));
        var code = await HandlerSettings.RunProcessAsync(context, docker, arguments, context.WorkDirectory, ct);
        if (code != 0)
            return HandlerResult.Fail($"docker.run: container {image} exited with code {code}.");
        await context.LogAsync($"Container {image} finished.", ct);
        return HandlerResult.Ok();
    }
}
