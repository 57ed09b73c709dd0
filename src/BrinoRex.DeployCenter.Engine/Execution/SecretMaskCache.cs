/*
 * Holds one SecretMasker per job execution id in a concurrent dictionary. The executor registers
 * the masker when a job starts and evicts it when the job ends without being parked.
 * GetOrLoadAsync rebuilds a masker from the repositories for jobs not in memory.
 */
using System.Collections.Concurrent;
using BrinoRex.DeployCenter.Application;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.DeployCenter.Engine.Execution;

/// <summary>Secret maskers per running job, so log and status reports are masked without re-decrypting secrets.</summary>
public sealed class SecretMaskCache(IServiceScopeFactory scopes)
{
    private readonly ConcurrentDictionary<Guid, SecretMasker> _maskers = new();

    public void Remember(Guid jobExecutionId, SecretMasker masker) => _maskers[jobExecutionId] = masker;

    public void Evict(Guid jobExecutionId) => _maskers.TryRemove(jobExecutionId, out _);

    /// <summary>
    /// On a miss, it loads job, then execution, then environment (with no steps) in its own scope.
    /// A missing job or execution returns SecretMasker.Empty, which is not cached.
    /// </summary>
    public async Task<SecretMasker> GetOrLoadAsync(Guid jobExecutionId, CancellationToken ct = default)
    {
        if (_maskers.TryGetValue(jobExecutionId, out var cached)) return cached;
        await using var scope = scopes.CreateAsyncScope();
        var services = scope.ServiceProvider;
        var job = await services.GetRequiredService<IDeploymentJobExecutionRepository>().GetByIdAsync(jobExecutionId, ct);
        var execution = job is null ? null
            : await services.GetRequiredService<IDeploymentExecutionRepository>().GetByIdAsync(job.DeploymentExecutionId, ct);
        if (execution is null) return SecretMasker.Empty;
        var context = await services.GetRequiredService<ExecutionEnvironmentContextLoader>()
            .LoadAsync(execution.PipelineId, execution, [], ct);
        // The loaded masker is cached. Two concurrent misses may both load, and the later write
        // wins.
        return _maskers[jobExecutionId] = context.Masker;
    }
}
