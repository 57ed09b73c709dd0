/*
 * Copies one file, or a folder tree with its structure, between paths that
 * HandlerSettings.LocalPath resolves against the job's work directory. A file source is copied
 * once and returns; a folder source can first clear the target, then copies file by file with a
 * cancellation check before each copy.
 */
using BrinoRex.DeployCenter.Application;

namespace BrinoRex.DeployCenter.Engine.Handlers;

/// <summary>
/// <c>fs.copy</c>: copies a file or a folder (recursively) on the runner's disk.
/// Config: <c>{"source": "build", "target": "/srv/app", "overwrite": true, "clean": false}</c>; relative paths are
/// under the job work directory; <c>clean</c> empties the target folder first.
/// </summary>
public sealed class FsCopyHandler : IDeploymentHandler
{
    public string Type => "fs.copy";

    public async Task<HandlerResult> ExecuteAsync(HandlerExecutionContext context, CancellationToken ct = default)
    {
        var config = context.Config;
        var source = HandlerSettings.LocalPath(context, HandlerSettings.Required(config, "source", Type));
        var target = HandlerSettings.LocalPath(context, HandlerSettings.Required(config, "target", Type));
        var overwrite = HandlerSettings.Bool(config, "overwrite", true);

        // If the target is an existing folder, the file goes inside it under its own name; for
        // example, build/app.zip to an existing /srv/app becomes /srv/app/app.zip. Otherwise the
        // target is the destination file path.
        if (File.Exists(source))
        {
            var destination = Directory.Exists(target) ? Path.Combine(target, Path.GetFileName(source)) : target;
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // With overwrite false, an existing destination makes File.Copy throw, and the
            // executor records it as a failure.
            File.Copy(source, destination, overwrite);
            await context.LogAsync($"Copied {source} to {destination}.", ct);
            return HandlerResult.Ok();
        }
        if (!Directory.Exists(source))
            return HandlerResult.Fail($"fs.copy: source '{source}' does not exist.");

        // Cleaning applies only to folder sources, and it deletes the whole target folder.
        if (HandlerSettings.Bool(config, "clean", false) && Directory.Exists(target))
        {
            Directory.Delete(target, recursive: true);
            await context.LogAsync($"Cleaned {target}.", ct);
        }
        var count = 0;
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            // The relative path keeps subfolders, so source/a/b.txt lands at target/a/b.txt.
            var destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite);
            count++;
        }
        // Makes sure the target exists even when the source folder has no files, in which case
        // count stays 0.
        Directory.CreateDirectory(target);
        await context.LogAsync($"Copied {count} file(s) from {source} to {target}.", ct);
        return HandlerResult.Ok();
    }
}
