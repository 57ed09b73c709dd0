/*
 * Finds which deployment execution actually holds a job's artifact files, then copies those files
 * into a local work directory. ResolveExecutionForJobAsync follows a job's SourceJobExecutionId
 * links back to earlier job executions. StageInputsAsync calls it once per parsed artifact input,
 * lists that job's files in the artifact store under the resolved execution, and writes each to
 * inputs/{fromJob}/{name}.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine.Scheduling;

namespace BrinoRex.DeployCenter.Engine.ArtifactStorage;

/// <summary>
/// Finds the execution that really holds a job's artifacts: a job copied by a retry
/// (<see cref="DeploymentJobExecution.SourceJobExecutionId"/>) keeps its source run's files.
/// </summary>
public sealed class ArtifactChainResolver(IDeploymentJobExecutionRepository jobExecutions, IArtifactStore store)
{
    public async Task<Guid> ResolveExecutionForJobAsync(Guid executionId, string jobKey, CancellationToken ct = default)
    {
        var job = (await jobExecutions.GetByExecutionAsync(executionId, ct))
            .FirstOrDefault(j => string.Equals(j.JobKey, jobKey, StringComparison.Ordinal));
        // At most 64 links are followed, so a cycle cannot loop forever, and a link to a job that
        // cannot be loaded stops at the last job found. For example, job C copied from B, itself
        // copied from A, resolves to A's execution.
        for (var hops = 0; hops < 64 && job?.SourceJobExecutionId is { } sourceId; hops++)
        {
            if (await jobExecutions.GetByIdAsync(sourceId, ct) is not { } source) break;
            job = source;
        }
        // When no job with that key exists in the execution, the given execution id is returned
        // unchanged.
        return job?.DeploymentExecutionId ?? executionId;
    }

    /// <summary>
    /// Copies a job's declared artifact inputs into <c>{workDirectory}/inputs/{fromJob}/{name}</c>
    /// (the embedded runner's counterpart of the runner <c>inputs</c> routes).
    /// </summary>
    public async Task StageInputsAsync(DeploymentJobExecution job, string workDirectory, CancellationToken ct = default)
    {
        foreach (var input in JobGraphJson.ParseArtifactInputs(job.ArtifactInputsJson))
        {
            var executionId = await ResolveExecutionForJobAsync(job.DeploymentExecutionId, input.FromJob, ct);
            // A blank name or "*" stages every artifact of that job; any other name matches
            // case-insensitively.
            var all = string.IsNullOrWhiteSpace(input.Name) || input.Name == "*";
            foreach (var artifact in store.List(executionId, input.FromJob)
                         .Where(a => all || string.Equals(a.Name, input.Name, StringComparison.OrdinalIgnoreCase)))
            {
                await using var source = await store.OpenReadAsync(executionId, input.FromJob, artifact.Name, ct);
                // An artifact that was listed but can no longer be opened is skipped rather than
                // failing the staging.
                if (source is null) continue;
                var target = Path.Combine(workDirectory, "inputs", input.FromJob, artifact.Name);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await using (var output = File.Create(target))
                    await source.CopyToAsync(output, ct);
            }
        }
    }
}
