/*
 * Tracks runner provisioning operations in memory, mirrors them to a JSON file in the shared
 * DataDirectory, and uses a lock file there to coordinate which Admin instance runs or reconciles
 * operations. Start takes that lease, reloads history, and either returns the unfinished operation
 * or queues a new one. The new operation's background run holds the lease until it finishes. Reads
 * reload the file, and EnsureLoaded retries crash recovery whenever the lease is free, settling
 * unfinished operations from the remote queue's recovery state. ResolveRecovery closes an
 * operation in RecoveryRequired. Every change to the operations is made under the gate lock.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BrinoRex.DeployCenter.Web;

public sealed class RunnerProvisioningOperationStore : IRunnerProvisioningOperationStore
{
    /// <summary>
    /// Generic text stored on operations that fail unexpectedly; the exception detail only goes to
    /// the logger in RunAsync.
    /// </summary>
    private const string ProvisioningFailureMessage = "Runner provisioning failed. Review the secured Admin host log and retry after correcting the target.";
    /// <summary>
    /// In-memory view of the history, replaced from the JSON file by each LoadOperationsCore call
    /// and written back by PersistCore.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, RunnerProvisioningOperationDto> operations = new();
    private readonly IServiceScopeFactory scopeFactory;
    private readonly IHostApplicationLifetime applicationLifetime;
    private readonly IRemoteRunnerProvisioningQueue remoteQueue;
    private readonly RunnerProvisioningOptions options;
    private readonly ILogger<RunnerProvisioningOperationStore> logger;
    /// <summary>
    /// Serializes loading, modifying and persisting so a reload cannot interleave with a write.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Leases handed from Start to the background run, keyed by operation id; RunAsync's finally
    /// removes and disposes them.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, RunnerProvisioningFileLease> operationLeases = new();
    /// <summary>
    /// Id of the newest operation, rebuilt on every load as the last item by CreatedAt.
    /// </summary>
    private Guid? latestOperationId;
    /// <summary>
    /// Set before the first load, so a first load that throws is not repeated here; later reloads
    /// still read the file.
    /// </summary>
    private bool loaded;

    public RunnerProvisioningOperationStore(
        IServiceScopeFactory scopeFactory,
        IHostApplicationLifetime applicationLifetime,
        IRemoteRunnerProvisioningQueue remoteQueue,
        RunnerProvisioningOptions options,
        ILogger<RunnerProvisioningOperationStore> logger)
    {
        this.scopeFactory = scopeFactory;
        this.applicationLifetime = applicationLifetime;
        this.remoteQueue = remoteQueue;
        this.options = options;
        this.logger = logger;
    }

    public RunnerProvisioningOperationDto Start(RunnerProvisioningRequest request)
    {
        // EnsureLoaded may briefly take and release the same lease to run crash recovery before
        // Start tries to take it again.
        EnsureLoaded();
        var lease = TryAcquireOperationLease();
        if (lease is null)
        {
            // Without the lease, the file is the only source for another instance's running
            // operation, so it is reloaded before searching.
            RefreshOperations();
            // No unfinished operation but a held lease means another instance is recovering or
            // resolving, so the caller gets a coordination error instead.
            return FindActiveOperation() ?? throw new RunnerProvisioningCoordinationException(
                "Another Admin instance holds the runner provisioning lease. Retry after its operation completes.", null);
        }

        try
        {
            lock (gate)
            {
                // Reload under the lease because another instance may have written the file since
                // this process last read it.
                LoadOperationsCore();
                RecoverOrphanedOperationsCore();
                var activeOperation = operations.Values
                    .Where(operation => !operation.IsTerminal)
                    .OrderByDescending(operation => operation.CreatedAt)
                    .FirstOrDefault();
                // At most one unfinished operation is allowed; the existing one is returned and
                // the unused lease released.
                if (activeOperation is not null)
                {
                    lease.Dispose();
                    return activeOperation;
                }

                var operation = new RunnerProvisioningOperationDto(Guid.NewGuid(), "Queued", DateTimeOffset.UtcNow, null, null, null, null);
                operations[operation.Id] = operation;
                latestOperationId = operation.Id;
                // Prune before persisting so the written file drops terminal operations finished
                // more than 24 hours ago.
                PruneCompletedCore();
                PersistCore();
                // The lease must be registered before the run starts so RunAsync's finally can
                // find and release it.
                operationLeases[operation.Id] = lease;
                // The run is not awaited; its progress is read back through TryGet or GetLatest,
                // which reload the persisted file.
                _ = Task.Run(() => RunAsync(operation.Id, request));
                return operation;
            }
        }
        catch
        {
            // Covers failures before the handoff, such as a persist error, so the lease is not
            // left held.
            lease.Dispose();
            throw;
        }
    }

    public bool TryGet(Guid id, out RunnerProvisioningOperationDto operation)
    {
        EnsureLoaded();
        RefreshOperations();
        return operations.TryGetValue(id, out operation!);
    }

    public RunnerProvisioningOperationDto? GetLatest()
    {
        EnsureLoaded();
        RefreshOperations();
        return latestOperationId is { } id && operations.TryGetValue(id, out var operation)
            ? operation
            : null;
    }

    public RunnerProvisioningOperationDto ResolveRecovery(Guid id)
    {
        EnsureLoaded();
        // Resolving requires the lease so no run or recovery can change the operation at the same
        // time.
        var lease = TryAcquireOperationLease()
            ?? throw new RunnerProvisioningCoordinationException("Another Admin instance is still reconciling runner provisioning. Retry after it releases the operation lease.", null);
        try
        {
            lock (gate)
            {
                LoadOperationsCore();
                if (!operations.TryGetValue(id, out var current) || current is null)
                {
                    throw new InvalidOperationException("Runner provisioning operation was not found.");
                }

                if (!string.Equals(current.Status, "RecoveryRequired", StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("Only a runner provisioning operation awaiting recovery can be resolved.");
                }
            }

            // The remote call blocks synchronously but runs outside the gate, so readers are not
            // stuck behind it; the lease is still held.
            var recoveryState = remoteQueue.AbandonForManualRecoveryAsync(id, CancellationToken.None)
                .GetAwaiter().GetResult();
            lock (gate)
            {
                // Reloaded and rechecked because the file may have changed while the remote call
                // was in progress.
                LoadOperationsCore();
                if (!operations.TryGetValue(id, out var current) || current is null ||
                    !string.Equals(current.Status, "RecoveryRequired", StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("The interrupted runner provisioning operation changed while it was being resolved.");
                }

                var completedResult = recoveryState?.Result;
                // A remote record reporting Completed with a result settles the operation from
                // that result; anything else, including a null state, marks it Failed.
                var resolved = completedResult is not null &&
                    string.Equals(recoveryState!.Status, "Completed", StringComparison.Ordinal)
                    ? CompletedOperation(current, completedResult)
                    : current with
                {
                    Status = "Failed",
                    FinishedAt = DateTimeOffset.UtcNow,
                    Error = "An Administrator confirmed that the interrupted provisioning operation is no longer active."
                };
                operations[id] = resolved;
                latestOperationId = id;
                PersistCore();
                return resolved;
            }
        }
        finally
        {
            lease.Dispose();
        }
    }

    private static RunnerProvisioningOperationDto CompletedOperation(
        RunnerProvisioningOperationDto operation,
        RunnerProvisioningRunResultDto result)
    {
        // Success means every target is online; for targets A online, B and C offline the error
        // reads "2 runner target(s) failed: B, C".
        var failedTargets = result.Targets.Where(target => !target.Online).ToList();
        return operation with
        {
            Status = failedTargets.Count == 0 ? "Succeeded" : "Failed",
            FinishedAt = DateTimeOffset.UtcNow,
            Result = result,
            Error = failedTargets.Count == 0
                ? null
                : $"{failedTargets.Count} runner target(s) failed: {string.Join(", ", failedTargets.Select(target => target.RunnerName))}"
        };
    }

    private async Task RunAsync(Guid id, RunnerProvisioningRequest request)
    {
        try
        {
            // Throws through UpdateOperation if the operation is gone, which lands in the general
            // catch below.
            UpdateOperation(id, current => current with { Status = "Running", StartedAt = DateTimeOffset.UtcNow }, "Provisioning operation disappeared before it started.");
            // The provisioning service is resolved from its own scope because this run outlives
            // the request that started it.
            await using var scope = scopeFactory.CreateAsyncScope();
            var service = scope.ServiceProvider.GetRequiredService<IRunnerProvisioningService>();
            RunnerProvisioningRunResultDto result;
            // Remote provisioning goes through the durable queue, which is what
            // GetRecoveryStateAsync and AbandonForManualRecoveryAsync later consult.
            if (service.UsesRemoteProvisioner)
            {
                result = await remoteQueue.ExecuteAsync(
                        id,
                        service,
                        request,
                        applicationLifetime.ApplicationStopping)
                    .ConfigureAwait(false);
            }
            else
            {
                result = await service.RunParallelsAsync(request, applicationLifetime.ApplicationStopping).ConfigureAwait(false);
            }
            var failedTargets = result.Targets.Where(target => !target.Online).ToList();

            UpdateOperation(id, current => current with
            {
                Status = failedTargets.Count == 0 ? "Succeeded" : "Failed",
                FinishedAt = DateTimeOffset.UtcNow,
                Result = result,
                Error = failedTargets.Count == 0
                    ? null
                    : $"{failedTargets.Count} runner target(s) failed: {string.Join(", ", failedTargets.Select(target => target.RunnerName))}"
            }, "Provisioning operation disappeared while running.");
        }
        catch (OperationCanceledException) when (applicationLifetime.ApplicationStopping.IsCancellationRequested)
        {
            // FinishedAt stays unset because the VM state is unknown and the operation still
            // awaits an explicit resolution.
            UpdateOperation(id, current => current with
            {
                Status = "RecoveryRequired",
                Error = "The Admin host stopped before runner provisioning completed. Confirm the VM state before retrying."
            }, "Provisioning operation disappeared while canceling.");
        }
        catch (TimeoutException)
        {
            UpdateOperation(id, current => current with
            {
                Status = "RecoveryRequired",
                Error = "Provisioning timed out while a VM may still be changing. Confirm the VM state before retrying."
            }, "Provisioning operation disappeared while waiting for a timeout recovery.");
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Runner provisioning operation {OperationId} failed", id);
            UpdateOperation(id, current => current with
            {
                Status = "Failed",
                FinishedAt = DateTimeOffset.UtcNow,
                Error = ProvisioningFailureMessage
            }, "Provisioning operation disappeared after failure.");
        }
        finally
        {
            // Runs even if the status update in a catch block throws, so the lease is released
            // whenever the run ends.
            if (operationLeases.TryRemove(id, out var lease))
            {
                lease.Dispose();
            }
        }
    }

    private void UpdateOperation(Guid id, Func<RunnerProvisioningOperationDto, RunnerProvisioningOperationDto> update, string missingMessage)
    {
        lock (gate)
        {
            // The add factory throws, so only an existing id is updated; a missing one raises the
            // given message.
            operations.AddOrUpdate(
                id,
                _ => throw new InvalidOperationException(missingMessage),
                (_, current) => update(current));
            latestOperationId = id;
            // Writes this instance's in-memory view without reloading first, relying on the lease
            // held by the run that calls it.
            PersistCore();
        }
    }

    private RunnerProvisioningOperationDto? FindActiveOperation()
    {
        lock (gate)
        {
            // The newest unfinished operation by CreatedAt, or null when every operation is
            // terminal.
            return operations.Values
                .Where(operation => !operation.IsTerminal)
                .OrderByDescending(operation => operation.CreatedAt)
                .FirstOrDefault();
        }
    }

    private void PruneCompletedCore()
    {
        // For example, an operation finished 25 hours ago is removed, while one without FinishedAt
        // is never pruned.
        var cutoff = DateTimeOffset.UtcNow.AddHours(-24);
        foreach (var entry in operations)
        {
            if (entry.Value.IsTerminal && entry.Value.FinishedAt is { } finishedAt && finishedAt < cutoff)
            {
                // Removing while enumerating a ConcurrentDictionary is permitted and does not
                // throw.
                operations.TryRemove(entry.Key, out _);
            }
        }
    }

    private void EnsureLoaded()
    {
        lock (gate)
        {
            if (!loaded)
            {
                loaded = true;
                LoadOperationsCore();
            }
        }

        // Runs on every public call, not only the first, so orphans are settled once the lease
        // becomes free.
        RecoverOrphanedOperationsWhenLeaseAvailable();
    }

    private void RefreshOperations()
    {
        lock (gate)
        {
            LoadOperationsCore();
        }
    }

    private void RecoverOrphanedOperationsWhenLeaseAvailable()
    {
        // Terminal state is persisted by the operation owner while it still holds this lease. A later
        // process performs crash recovery only after it can prove no operation is being executed.
        var lease = TryAcquireOperationLease();
        // A held lease means an operation may still be executing, so recovery is skipped.
        if (lease is null)
        {
            return;
        }

        using (lease)
        {
            lock (gate)
            {
                LoadOperationsCore();
                RecoverOrphanedOperationsCore();
            }
        }
    }

    private void RecoverOrphanedOperationsCore()
    {
        // Under the lease no run is executing, so any unfinished operation left in the file was
        // interrupted.
        var orphanedOperations = operations.Values
            .Where(operation => !operation.IsTerminal)
            .ToList();
        if (orphanedOperations.Count == 0)
        {
            return;
        }

        foreach (var operation in orphanedOperations)
        {
            // The remote lookup blocks while the gate is held, so other store calls wait for every
            // lookup to finish.
            var recoveryState = remoteQueue.GetRecoveryStateAsync(operation.Id, CancellationToken.None)
                .GetAwaiter().GetResult();
            var completedResult = recoveryState?.Result;
            if (completedResult is not null &&
                string.Equals(recoveryState!.Status, "Completed", StringComparison.Ordinal))
            {
                var failedTargets = completedResult.Targets.Where(target => !target.Online).ToList();
                operations[operation.Id] = operation with
                {
                    Status = failedTargets.Count == 0 ? "Succeeded" : "Failed",
                    FinishedAt = DateTimeOffset.UtcNow,
                    Result = completedResult,
                    Error = failedTargets.Count == 0
                        ? null
                        : $"{failedTargets.Count} runner target(s) failed: {string.Join(", ", failedTargets.Select(target => target.RunnerName))}"
                };
                continue;
            }

            // Picks the wording for the three remote cases: no record, a record with status
            // Expired, or any other status.
            var leaseState = recoveryState is null
                ? "No durable remote lease record was available."
                : string.Equals(recoveryState.Status, "Expired", StringComparison.Ordinal)
                    ? "The durable remote lease expired without a confirmed completion."
                    : "The durable remote lease may still be completing.";
            operations[operation.Id] = operation with
            {
                Status = "RecoveryRequired",
                Error = "The Admin host restarted before runner provisioning completed. " +
                    leaseState + " Confirm the VM state, then explicitly resolve this operation before retrying."
            };
        }

        // Recomputed because the loop may have changed operations; it is null if the dictionary is
        // empty.
        latestOperationId = operations.Values.OrderBy(operation => operation.CreatedAt).LastOrDefault()?.Id;
        PersistCore();
    }

    private void LoadOperationsCore()
    {
        var path = PersistencePath();
        if (path is null || !File.Exists(path))
        {
            // A missing file or unset directory leaves the in-memory state unchanged instead of
            // clearing it.
            return;
        }

        try
        {
            // A file containing the JSON literal null yields an empty list and so clears the
            // history.
            var persisted = System.Text.Json.JsonSerializer.Deserialize<List<RunnerProvisioningOperationDto>>(File.ReadAllText(path)) ?? [];
            operations.Clear();
            latestOperationId = null;
            // Keeps the newest 100 by CreatedAt; with 120 stored, the oldest 20 are dropped and
            // latestOperationId ends on the newest.
            foreach (var operation in persisted.OrderBy(item => item.CreatedAt).TakeLast(100))
            {
                operations[operation.Id] = operation;
                latestOperationId = operation.Id;
            }
        }
        catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            // Read and parse failures become coordination errors, which block every later call
            // that reloads.
            throw new RunnerProvisioningCoordinationException(
                "Could not restore durable runner provisioning operation history. New provisioning is blocked.",
                exception);
        }
    }

    private void PersistCore()
    {
        var path = PersistencePath();
        if (path is null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A unique temporary name keeps concurrent writers from overwriting each other's
            // partial files.
            var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
            try
            {
                // Only the newest 100 by CreatedAt are written, matching the cap applied on load.
                File.WriteAllText(
                    temporaryPath,
                    System.Text.Json.JsonSerializer.Serialize(operations.Values.OrderBy(item => item.CreatedAt).TakeLast(100), new System.Text.Json.JsonSerializerOptions
                    {
                        WriteIndented = true
                    }));
                // Replaces the file in one move so readers see either the old or the new complete
                // history.
                File.Move(temporaryPath, path, overwrite: true);
            }
            finally
            {
                try
                {
                    // After a successful move the temporary file no longer exists, and deleting a
                    // missing file does not throw.
                    File.Delete(temporaryPath);
                }
                catch
                {
                    // Temporary cleanup must not hide the result of the shared-store replacement.
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are wrapped; other exceptions propagate unchanged.
            throw new RunnerProvisioningCoordinationException(
                "Could not persist durable runner provisioning operation history. New provisioning is blocked.",
                exception);
        }
    }

    /// <summary>
    /// A blank DataDirectory turns loading and persisting into no-ops, but TryAcquireOperationLease
    /// then throws first.
    /// </summary>
    private string? PersistencePath()
        => string.IsNullOrWhiteSpace(options.DataDirectory)
            ? null
            : Path.Combine(options.DataDirectory, "runner-provisioning-operations.json");

    private RunnerProvisioningFileLease? TryAcquireOperationLease()
    {
        // Every public method reaches this through EnsureLoaded, so each one throws when
        // DataDirectory is blank.
        var path = OperationLeasePath() ?? throw new RunnerProvisioningCoordinationException(
            "Runner provisioning requires a durable shared DataDirectory for operation coordination.", null);
        // Returns null when RunnerProvisioningFileLock.TryAcquire reports the lock could not be
        // taken.
        return RunnerProvisioningFileLock.TryAcquire(path, out var lease) ? lease : null;
    }

    private string? OperationLeasePath()
        => string.IsNullOrWhiteSpace(options.DataDirectory)
            ? null
            : Path.Combine(options.DataDirectory, "runner-provisioning.operation.lock");
}
