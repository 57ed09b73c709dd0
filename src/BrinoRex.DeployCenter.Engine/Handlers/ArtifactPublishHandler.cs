using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Engine.ArtifactStorage;

namespace BrinoRex.DeployCenter.Engine.Handlers;

/// <summary>
/// <c>artifact.publish</c>: stores files of the work directory as artifacts of the running job (its job key), where
/// later jobs declaring them as inputs and the artifact downloads find them.
/// Config: <c>{"paths": ["out/app.zip", "out/*.txt", "dist"]}</c> (files, file patterns or folders; <c>path</c> for one).
/// </summary>
public sealed class ArtifactPublishHandler(IArtifactStore store) : IDeploymentHandler
{
    public string Type => "artifact.publish";

    public async Task<HandlerResult> ExecuteAsync(HandlerExecutionContext context, CancellationToken ct = default)
    {
        var config = context.Config;
        var patterns = HandlerSettings.List(config, "paths").Concat(HandlerSettings.List(config, "path")).ToList();
        if (patterns.Count == 0)
            return HandlerResult.Fail("artifact.publish: config 'paths' is required (files relative to the work directory).");
        foreach (var pattern in patterns)
        {
            var full = HandlerSettings.LocalPath(context, pattern);
            var folder = Path.GetDirectoryName(full)!;
            var files = Directory.Exists(full) ? Directory.GetFiles(full)
                : Directory.Exists(folder) ? Directory.GetFiles(folder, Path.GetFileName(full)) : [];
            if (files.Length == 0)
                return HandlerResult.Fail($"artifact.publish: no file matches '{pattern}'.");
            foreach (var file in files.Order(StringComparer.Ordinal))
            {
                await using var stream = File.OpenRead(file);
                var entry = await store.SaveStreamAsync(context.Execution.Id, context.JobKey, Path.GetFileName(file), stream, ct);
                await context.LogAsync($"Published artifact {entry.Name} ({entry.SizeBytes} bytes) for job '{entry.JobKey}'.", ct);
            }
        }
        return HandlerResult.Ok();
    }
}
