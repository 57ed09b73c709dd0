using BrinoRex.DeployCenter.Application;
using Renci.SshNet;

namespace BrinoRex.DeployCenter.Engine.Handlers;

/// <summary>
/// <c>ssh.scp</c>: copies a file or folder of the work directory (<c>source</c>) to <c>target</c> (a remote path) over SCP
/// (target host: <see cref="SshConnection"/>).
/// </summary>
public sealed class SshScpHandler : IDeploymentHandler
{
    public string Type => "ssh.scp";

    public async Task<HandlerResult> ExecuteAsync(HandlerExecutionContext context, CancellationToken ct = default)
    {
        var config = context.Config;
        var source = HandlerSettings.LocalPath(context, HandlerSettings.Required(config, "source", Type));
        var target = HandlerSettings.Required(config, "target", Type);
        // The source is checked locally before connecting, so a wrong path fails without touching
        // the host.
        if (!File.Exists(source) && !Directory.Exists(source))
            return HandlerResult.Fail($"ssh.scp: source '{source}' does not exist.");
        var info = SshConnection.Create(config, Type);
        using var client = new ScpClient(info);
        await SshConnection.ConnectAsync(client, info, Type, ct);
        await context.LogAsync($"Connected to {info.Username}@{info.Host}:{info.Port}.", ct);
        // SCP has no cancellable API: a cancel drops the connection, which ends the transfer.
        await using (ct.Register(client.Disconnect))
        {
            // SSH errors caused by a cancel's disconnect are not reported as a refused copy.
            try
            {
                await Task.Run(() =>
                {
                    // A file is uploaded as that file; a folder is uploaded with its contents.
                    if (File.Exists(source)) client.Upload(new FileInfo(source), target);
                    else client.Upload(new DirectoryInfo(source), target);
                }, ct);
            }
            catch (Renci.SshNet.Common.SshException ex) when (!ct.IsCancellationRequested)
            {
                return HandlerResult.Fail($"ssh.scp: copy to {info.Host}:{target} refused: {ex.Message}");
            }
        }
        // After a cancel, the upload ends by disconnection; this turns that into a cancellation
        // rather than a success.
        ct.ThrowIfCancellationRequested();
        await context.LogAsync($"Copied {source} to {info.Host}:{target}.", ct);
        return HandlerResult.Ok();
    }
}
