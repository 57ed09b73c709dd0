/*
 * Maps three read endpoints over a deployment execution's artifacts, all behind the
 * DeveloperOrAdmin policy. The listing merges the files stored for the execution with files
 * reached through each job's source-job link. One download looks up a name in the execution scope,
 * and the other first asks ArtifactChainResolver which execution holds the job's files.
 */
using BrinoRex.DeployCenter.Engine.ArtifactStorage;
using BrinoRex.DeployCenter.Application;

namespace BrinoRex.DeployCenter.Web;

public sealed record ArtifactDto(string Name, long SizeBytes, DateTimeOffset ModifiedAt, string JobKey = "default");

public static class DeployArtifactEndpoints
{
    public static IEndpointRouteBuilder MapDeployArtifactEndpoints(this IEndpointRouteBuilder app)
    {
        // List ALL artifacts across every job in a deployment execution
        app.MapGet("/api/deploy/{executionId:guid}/artifacts", ListAsync)
           .RequireAuthorization("DeveloperOrAdmin");

        // Download an artifact that lives directly under the execution scope
        app.MapGet("/api/deploy/{executionId:guid}/artifacts/{name}",
            async (Guid executionId, string name, IArtifactStore store, CancellationToken ct) =>
            {
                // Looks up the name in the execution scope with no job key;
                // ArtifactDownloadResults.ToResult turns the returned handle into the HTTP
                // response.
                var download = await store.OpenDownloadAsync(executionId, name, ct);
                return ArtifactDownloadResults.ToResult(download, name, ct);
            })
           .RequireAuthorization("DeveloperOrAdmin");

        // Download an artifact by (jobKey, name), resolving the execution that holds the job's artifacts
        app.MapGet("/api/deploy/{executionId:guid}/artifacts/{jobKey}/{name}",
            async (Guid executionId, string jobKey, string name, IArtifactStore store, ArtifactChainResolver resolver, CancellationToken ct) =>
            {
                // The resolved execution can differ from the requested one when the job's
                // artifacts live in another execution, and the download is then opened there under
                // the same job key.
                var srcExecId = await resolver.ResolveExecutionForJobAsync(executionId, jobKey, ct);
                var download = await store.OpenDownloadAsync(srcExecId, jobKey, name, ct);
                return ArtifactDownloadResults.ToResult(download, name, ct);
            })
           .RequireAuthorization("DeveloperOrAdmin");

        return app;
    }

    /// <summary>
    /// When no job execution repository is supplied, only artifacts stored directly for this
    /// execution are listed.
    /// </summary>
    internal static async Task<IResult> ListAsync(
        Guid executionId,
        IArtifactStore store,
        IDeploymentJobExecutionRepository? jobExecutions = null,
        CancellationToken ct = default)
    {
        var entries = store.ListAll(executionId)
            .Select(a => new ArtifactDto(a.Name, a.SizeBytes, a.ModifiedAt, a.JobKey))
            .ToList();

        // Also enumerate artifacts inherited through copy chains
        if (jobExecutions is not null)
        {
            var jobs = await jobExecutions.GetByExecutionAsync(executionId, ct);
            foreach (var job in jobs)
            {
                // Jobs without a source job, or whose source job is no longer found, add nothing.
                if (job.SourceJobExecutionId is not { } srcJobId) continue;
                var srcJob = await jobExecutions.GetByIdAsync(srcJobId, ct);
                if (srcJob is null) continue;
                // Inherited files are labelled with this job's key, not the source job's key, so
                // they appear under the job as it runs in this execution.
                entries.AddRange(store.List(srcJob.DeploymentExecutionId, srcJob.JobKey)
                    .Select(a => new ArtifactDto(a.Name, a.SizeBytes, a.ModifiedAt, job.JobKey)));
            }
        }

        // Sorting is case-insensitive, by job key and then by name.
        return TypedResults.Ok(entries.OrderBy(a => a.JobKey, StringComparer.OrdinalIgnoreCase)
                                      .ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase));
    }
}
