/*
 * Runs the configured commands one at a time on a remote host over SSH, writing each command line,
 * its standard output and its error output to the step log, and stopping at the first command that
 * does not exit with status 0.
 */
using BrinoRex.DeployCenter.Application;
using Renci.SshNet;

namespace BrinoRex.DeployCenter.Engine.Handlers;

/// <summary>
/// <c>ssh.exec</c>: runs <c>command</c> (one or a list) on a host over SSH (target: <see cref="SshConnection"/>);
/// output goes to the step log, a non-zero exit status fails the step.
/// </summary>
public sealed class SshExecHandler : IDeploymentHandler
{
    public string Type => "ssh.exec";

    public async Task<HandlerResult> ExecuteAsync(HandlerExecutionContext context, CancellationToken ct = default)
    {
        var config = context.Config;
        var commands = HandlerSettings.List(config, "command");
        if (commands.Count == 0)
            return HandlerResult.Fail("ssh.exec: config 'command' is required.");
        var info = SshConnection.Create(config, Type);
        using var client = new SshClient(info);
        await SshConnection.ConnectAsync(client, info, Type, ct);
        await context.LogAsync($"Connected to {info.Username}@{info.Host}:{info.Port}.", ct);
        foreach (var text in commands)
        {
            await context.LogAsync($"$ {text}", ct);
            using var command = client.CreateCommand(text);
            await command.ExecuteAsync(ct);
            if (!string.IsNullOrEmpty(command.Result)) await context.LogAsync(command.Result.TrimEnd(), ct);
            if (!string.IsNullOrEmpty(command.Error)) await context.LogAsync(command.Error.TrimEnd(), ct);
            // ExitStatus is nullable, and null also matches "is not 0", so an unknown status fails
            // the step like a non-zero one and later commands never run.
            if (command.ExitStatus is not 0)
                return HandlerResult.Fail($"ssh.exec: '{text}' exited with status {command.ExitStatus?.ToString() ?? "unknown"} on {info.Host}.");
        }
        client.Disconnect();
        return HandlerResult.Ok();
    }
}
