/*
 * Uploads a local file or directory to an FTP server as a deployment step. Settings are read and
 * the source is checked before any connection is opened. A single file then goes to
 * remoteDirectory plus its file name, while a directory is synced into remoteDirectory in update
 * mode. FTP, socket and timeout errors become a failed result when the token is not cancelled;
 * other exceptions, cancellation included, propagate. The await using disposes the client on every
 * return path, including the early Fail returns that skip Disconnect.
 */
using BrinoRex.DeployCenter.Application;
using FluentFTP;
using FluentFTP.Exceptions;

namespace BrinoRex.DeployCenter.Engine.Handlers;

/// <summary>
/// <c>ftp.upload</c>: uploads a file or folder of the work directory (<c>source</c>) into <c>remoteDirectory</c> on an
/// FTP server. Config: <c>host</c>, <c>port</c> (21), <c>username</c>, <c>password</c>, <c>remoteDirectory</c> ("/", must exist).
/// </summary>
public sealed class FtpUploadHandler : IDeploymentHandler
{
    public string Type => "ftp.upload";

    public async Task<HandlerResult> ExecuteAsync(HandlerExecutionContext context, CancellationToken ct = default)
    {
        var config = context.Config;
        var host = HandlerSettings.Required(config, "host", Type);
        var port = HandlerSettings.Int(config, "port", 21);
        var source = HandlerSettings.LocalPath(context, HandlerSettings.Required(config, "source", Type));
        var remoteDirectory = HandlerSettings.Text(config, "remoteDirectory") ?? "/";
        // Checked before connecting, so a missing source fails without any network round trip.
        if (!File.Exists(source) && !Directory.Exists(source))
            return HandlerResult.Fail($"ftp.upload: source '{source}' does not exist.");

        await using var client = new AsyncFtpClient(host, HandlerSettings.Text(config, "username") ?? "anonymous",
            HandlerSettings.Text(config, "password") ?? "", port);
        try
        {
            await client.Connect(ct);
            await context.LogAsync($"Connected to ftp://{host}:{port} as {client.Credentials.UserName}.", ct);
            // The remote directory is never created here; a missing one fails the step instead.
            if (!await client.DirectoryExists(remoteDirectory, ct))
                return HandlerResult.Fail($"ftp.upload: remote directory '{remoteDirectory}' does not exist on {host}.");
            if (File.Exists(source))
            {
                // TrimEnd avoids a double slash: "/" plus "app.zip" gives "/app.zip", and "/site/"
                // gives "/site/app.zip".
                var remotePath = remoteDirectory.TrimEnd('/') + "/" + Path.GetFileName(source);
                var status = await client.UploadFile(source, remotePath, FtpRemoteExists.Overwrite, false, FtpVerify.None, null, ct);
                if (status == FtpStatus.Failed)
                    return HandlerResult.Fail($"ftp.upload: upload of {Path.GetFileName(source)} to {remotePath} failed.");
                await context.LogAsync($"Uploaded {Path.GetFileName(source)} to {remotePath}.", ct);
            }
            else
            {
                // Update mode uploads new or changed files without deleting remote extras. Only
                // the first failed entry is reported, and later failures are not listed.
                var results = await client.UploadDirectory(source, remoteDirectory, FtpFolderSyncMode.Update, FtpRemoteExists.Overwrite, FtpVerify.None, null, null, ct);
                if (results.FirstOrDefault(r => r.IsFailed) is { } failed)
                    return HandlerResult.Fail($"ftp.upload: upload of {failed.LocalPath} failed: {failed.Exception?.Message}");
                // Only successful file entries are counted, so directory entries do not inflate
                // the number.
                await context.LogAsync($"Uploaded {results.Count(r => r.IsSuccess && r.Type == FtpObjectType.File)} file(s) to {remoteDirectory}.", ct);
            }
            await client.Disconnect(ct);
        }
        catch (Exception ex) when (ex is FtpException or System.Net.Sockets.SocketException or TimeoutException && !ct.IsCancellationRequested)
        {
            return HandlerResult.Fail($"ftp.upload: {host}:{port} refused: {ex.Message}");
        }
        return HandlerResult.Ok();
    }
}
