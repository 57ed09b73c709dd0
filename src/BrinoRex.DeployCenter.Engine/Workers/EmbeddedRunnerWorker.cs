/*
 * Runs jobs inside the server process as the runner named "embedded". At start it creates or
 * refreshes that runner record. Every half second it heartbeats, reloads the record, drops
 * finished runs from _running and claims as many ready jobs as free slots allow. Each claimed job
 * starts on the thread pool in its own DI scope. _running maps job id to run task, and on shutdown
 * the worker awaits all runs still in it.
 */
using System.Collections.Concurrent;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine.Execution;
using BrinoRex.DeployCenter.Engine.Scheduling;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BrinoRex.DeployCenter.Engine.Workers;

/// <summary>
/// The in-process runner: keeps the reserved runner row "embedded" (label:embedded, secure transport) online,
/// claims ready jobs through the scheduler like a remote runner, and runs each in its own scope with
/// <see cref="JobStepExecutor"/>. An administrator can disable it like any runner.
/// </summary>
public sealed class EmbeddedRunnerWorker(
    IServiceScopeFactory scopes,
    IRunnerRepository runners,
    JobScheduler scheduler,
    ILogger<EmbeddedRunnerWorker> logger) : BackgroundService
{
    private const string RunnerName = "embedded";
    private const int Slots = 4;
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Holds the tasks of runs this worker started, keyed by job id; it is read and pruned by the
    /// poll loop.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Task> _running = new();

    private static IReadOnlyDictionary<string, string> Capabilities { get; } = new Dictionary<string, string>
    {
        ["label:embedded"] = "true",
        [RunnerTransportSecurity.CapabilityKey] = "https",
        ["os"] = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux"
    };

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var runnerId = await EnsureRunnerAsync(stoppingToken);
        await PollingLoop.RunAsync(ct => PollOnceAsync(runnerId, ct), PollInterval, logger, "Embedded runner poll failed.", stoppingToken);
        // After polling stops, the worker waits for jobs already started to finish.
        await Task.WhenAll(_running.Values);
    }

    private async Task<Guid> EnsureRunnerAsync(CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var capabilities = JobGraphJson.SerializeCapabilities(Capabilities);
        var runner = await runners.GetByNameAsync(RunnerName, ct);
        if (runner is null)
        {
            runner = new Runner
            {
                Id = Guid.NewGuid(),
                Name = RunnerName,
                Description = "In-process runner of the DeployCenter server.",
                Role = RunnerRole.Execution,
                TokenHash = "embedded:" + Guid.NewGuid().ToString("N"),
                CapabilitiesJson = capabilities,
                Slots = Slots,
                RegisteredAt = now,
                LastSeenAt = now
            };
            await runners.AddAsync(runner, ct);
        }
        else
        {
            runner.CapabilitiesJson = capabilities;
            // Capabilities and Slots are overwritten at every start. IsEnabled is not touched, so
            // an administrator's disable survives a restart.
            runner.Slots = Slots;
            runner.LastSeenAt = now;
            await runners.UpdateAsync(runner, ct);
        }
        return runner.Id;
    }

    private async Task PollOnceAsync(Guid runnerId, CancellationToken ct)
    {
        // The heartbeat comes before the enabled check, so a disabled runner still shows as seen.
        await runners.TouchLastSeenAsync(runnerId, DateTimeOffset.UtcNow, ct);
        var runner = await runners.GetByIdAsync(runnerId, ct);
        if (runner is null || !runner.IsEnabled) return;
        // Finished runs are pruned before counting, so their slots free up on this poll.
        foreach (var done in _running.Where(p => p.Value.IsCompleted).Select(p => p.Key).ToList())
            _running.TryRemove(done, out _);
        // Slots comes from the stored record. With 4 slots and 3 runs in progress, at most 1 job
        // is claimed.
        var free = runner.Slots - _running.Count;
        if (free <= 0) return;

        var identity = new RunnerIdentity(runner.Id, runner.Name, Capabilities, [], IsEnabled: true, Performance: null);
        foreach (var claim in await scheduler.ClaimWithinCapacityAsync(identity, free, runner.Slots, ct))
            _running[claim.Job.Id] = Task.Run(() => RunJobAsync(claim, identity, ct), CancellationToken.None);
    }

    private async Task RunJobAsync(JobClaim claim, RunnerIdentity identity, CancellationToken ct)
    {
        try
        {
            await using var scope = scopes.CreateAsyncScope();
            await scope.ServiceProvider.GetRequiredService<JobStepExecutor>().RunAsync(claim, identity, ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            logger.LogError(ex, "Embedded run of job {JobId} crashed.", claim.Job.Id);
        }
    }
}
