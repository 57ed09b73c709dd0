/*
 * Coordinates remote runner provisioning between a caller that waits for a result and a
 * provisioner host that claims the work and reports back. There are two storage modes, chosen by
 * whether DataDirectory is set. One keeps PendingLease objects in a dictionary owned by this
 * instance. The other keeps DurableLease records in a JSON file, and every read or write of that
 * file goes through WithDurableLeaseLock. In both modes the steps are: ExecuteAsync validates the
 * provisioner, prepares a session, records a Pending lease and waits; ClaimAsync hands the lease
 * to the provisioner; CompleteAsync marks it Completing, waits for runners to come online, stores
 * the result and releases the waiter. In the file mode, terminal leases get their asset and
 * registration tokens revoked by a cleanup pass that most public calls run first.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine.Scheduling;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// The in-memory mode only works when the same instance serves the waiting execute call and the
/// provisioner's claim and completion calls, because its leases live only in this instance's
/// dictionary.
/// </summary>
public sealed class RemoteRunnerProvisioningQueue : IRemoteRunnerProvisioningQueue
{
    /// <summary>
    /// Name prefix that marks provisioning registration tokens; only the in-memory orphan sweep
    /// uses it to pick which expired tokens to revoke.
    /// </summary>
    private const string ProvisioningTokenNamePrefix = "parallels-runner-provisioning-";
    /// <summary>
    /// The provisioner's capabilities must contain this key with a value equal to
    /// RequiredProvisioningProtocolVersion under ordinal comparison, so a value such as "4.0" or "
    /// 4" is rejected.
    /// </summary>
    private const string ProvisioningProtocolCapabilityKey = "provisioning.protocol";
    private const string RequiredProvisioningProtocolVersion = "4";
    /// <summary>
    /// Upper bound each durable read or write waits to acquire the lease lock file.
    /// </summary>
    private static readonly TimeSpan CoordinationLockTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Leases keyed by operation id, used only when DataDirectory is blank; an entry exists only
    /// while its ExecuteInMemoryAsync call is running or until abandonment removes it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, PendingLease> memoryLeases = new();
    private readonly RunnerProvisioningOptions options;
    private readonly IRunnerRepository runners;
    private readonly IRunnerRegistrationTokenRepository registrationTokens;
    private readonly IRunnerProvisioningAssetStore assets;
    private readonly ILogger<RemoteRunnerProvisioningQueue> logger;

    public RemoteRunnerProvisioningQueue(
        RunnerProvisioningOptions options,
        IRunnerRepository runners,
        IRunnerRegistrationTokenRepository registrationTokens,
        IRunnerProvisioningAssetStore assets,
        ILogger<RemoteRunnerProvisioningQueue> logger)
    {
        this.options = options;
        this.runners = runners;
        this.registrationTokens = registrationTokens;
        this.assets = assets;
        this.logger = logger;
    }

    /// <summary>
    /// Builds the default asset store from the same options when none is injected.
    /// </summary>
    public RemoteRunnerProvisioningQueue(
        RunnerProvisioningOptions options,
        IRunnerRepository runners,
        IRunnerRegistrationTokenRepository registrationTokens,
        ILogger<RemoteRunnerProvisioningQueue> logger)
        : this(options, runners, registrationTokens, new RunnerProvisioningAssetStore(options), logger)
    {
    }

    /// <summary>
    /// The provisioner is validated before anything else, so a missing, offline, outdated or
    /// allowlist-less provisioner fails before any session, asset or registration token is created.
    /// </summary>
    public async Task<RunnerProvisioningRunResultDto> ExecuteAsync(
        Guid operationId,
        IRunnerProvisioningService service,
        RunnerProvisioningRequest request,
        CancellationToken ct)
    {
        var provisioner = await ValidateProvisionerAsync(ct).ConfigureAwait(false);
        return UsesDurableState
            ? await ExecuteDurableAsync(operationId, provisioner, service, request, ct).ConfigureAwait(false)
            : await ExecuteInMemoryAsync(operationId, provisioner, service, request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// In durable mode this is the shared cleanup pass. In memory mode it revokes every unrevoked
    /// token whose name has the provisioning prefix and whose expiry has already passed; tokens
    /// that are still valid are left alone.
    /// </summary>
    public async Task RevokeOrphanedRegistrationTokensAsync(CancellationToken ct)
    {
        if (UsesDurableState)
        {
            await RetryDurableCapabilityCleanupAsync(ct).ConfigureAwait(false);
            return;
        }

        var activeProvisioningTokens = await registrationTokens.GetAllAsync(ct).ConfigureAwait(false);
        foreach (var token in activeProvisioningTokens.Where(token => token.RevokedAt is null &&
                     token.ExpiresAt <= DateTimeOffset.UtcNow &&
                     token.Name.StartsWith(ProvisioningTokenNamePrefix, StringComparison.Ordinal)))
        {
            await registrationTokens.RevokeAsync(token.Id, DateTimeOffset.UtcNow, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Durable mode reports the stored status, result and expiry after a cleanup pass, so an
    /// overdue Pending lease is already reported as Expired. Memory mode derives the status:
    /// Completed with the result only when Completion finished successfully, and Pending otherwise,
    /// including the short window after an abandonment faults it.
    /// </summary>
    public async Task<RemoteRunnerProvisioningRecoveryState?> GetRecoveryStateAsync(
        Guid operationId,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (UsesDurableState)
        {
            await RetryDurableCapabilityCleanupAsync(ct).ConfigureAwait(false);
            var lease = ReadDurableLeases().GetValueOrDefault(operationId);
            return lease is null
                ? null
                : new RemoteRunnerProvisioningRecoveryState(lease.Status, lease.Result, lease.ExpiresAt);
        }

        return memoryLeases.TryGetValue(operationId, out var pending)
            ? new RemoteRunnerProvisioningRecoveryState(
                pending.Completion.Task.IsCompletedSuccessfully ? "Completed" : "Pending",
                pending.Completion.Task.IsCompletedSuccessfully ? pending.Completion.Task.Result : null,
                pending.ExpiresAt)
            : null;
    }

    /// <summary>
    /// Lets an operator release an interrupted operation. It succeeds only while the provisioner
    /// has neither claimed nor started completing the lease. A missing lease gives null. In durable
    /// mode a lease that already has a result or a non-Pending status is returned unchanged.
    /// </summary>
    public async Task<RemoteRunnerProvisioningRecoveryState?> AbandonForManualRecoveryAsync(
        Guid operationId,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!UsesDurableState)
        {
            // Only an unclaimed lease may be discarded. A claimed lease may have already received the
            // one-time asset redemption, so revoking or replacing it could race a running host. Its
            // normal expiry and capability-revocation path is the only safe retry handoff.
            if (!memoryLeases.TryGetValue(operationId, out var pending))
            {
                return null;
            }

            // Same lock that ClaimAsync and CompleteInMemoryAsync take on this PendingLease, so
            // the Claimed/Completing check and the fault below cannot interleave with a claim or
            // completion.
            lock (pending)
            {
                if (pending.Claimed || pending.Completing)
                {
                    throw new InvalidOperationException(
                        "The remote provisioner has already claimed the interrupted operation. Wait for it to complete or expire before retrying.");
                }

                // Ends the waiting execute call; a later claim sees the completed lease and skips it.
                pending.Completion.TrySetException(new OperationCanceledException(
                    "The remote provisioning lease was abandoned after recovery confirmation."));
            }

            // The execute call's finally also removes this entry; the session is disposed here
            // only if this call wins the removal.
            if (memoryLeases.TryRemove(operationId, out var removed))
            {
                await removed.Session.DisposeAsync().ConfigureAwait(false);
            }

            // The state is built from the PendingLease read earlier, so it is reported even if the
            // execute call removed the entry first.
            return new RemoteRunnerProvisioningRecoveryState("Abandoned", null, pending.ExpiresAt);
        }

        await RetryDurableCapabilityCleanupAsync(ct).ConfigureAwait(false);
        // All checks and the status change happen under one file lock, so a concurrent
        // ClaimDurable cannot claim the lease between the check and the write.
        var transition = WithDurableLeaseLock<(DurableLease? lease, bool revoke)>(leases =>
        {
            if (!leases.TryGetValue(operationId, out var lease))
            {
                return (lease: null, revoke: false);
            }

            // Keep an already applied or deliberately decided result untouched.
            if (lease.Result is not null || !string.Equals(lease.Status, "Pending", StringComparison.Ordinal))
            {
                return (lease, revoke: false);
            }

            // ClaimedAt is never cleared once set, so even a claim whose host has since stopped
            // keeps the lease from being abandoned; only expiry releases it.
            if (lease.ClaimedAt is not null || lease.Completing)
            {
                throw new InvalidOperationException(
                    "The remote provisioner has already claimed the interrupted operation. Wait for it to complete or expire before retrying.");
            }

            var abandoned = lease with { Status = "Abandoned", CompletedAt = DateTimeOffset.UtcNow };
            leases[operationId] = abandoned;
            WriteDurableLeasesCore(leases);
            return (abandoned, revoke: true);
        });

        // Revocation awaits repository calls, so it runs after the synchronous lock callback
        // returns and only for a lease this call actually moved to Abandoned.
        if (transition.lease is not null && transition.revoke)
        {
            await TryCompleteDurableCapabilityCleanupAsync(transition.lease, ct).ConfigureAwait(false);
        }

        return transition.lease is null
            ? null
            : new RemoteRunnerProvisioningRecoveryState(
                transition.lease.Status,
                transition.lease.Result,
                transition.lease.ExpiresAt);
    }

    /// <summary>
    /// Gives the provisioner at most one lease: the earliest-expiring unexpired lease assigned to
    /// it that is not completing or finished. A lease it already claimed is handed out again; in
    /// durable mode the first claim time is kept.
    /// </summary>
    public async Task<RemoteRunnerProvisioningLeaseDto?> ClaimAsync(Guid provisionerRunnerId, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (UsesDurableState)
        {
            await RetryDurableCapabilityCleanupAsync(ct).ConfigureAwait(false);
            return ClaimDurable(provisionerRunnerId);
        }

        var now = DateTimeOffset.UtcNow;
        foreach (var pair in memoryLeases.OrderBy(pair => pair.Value.ExpiresAt))
        {
            var pending = pair.Value;
            // Quick filter outside the lock; the same conditions are checked again under the lock
            // because an abandonment or completion may have changed the lease in between.
            if (pending.ProvisionerRunnerId != provisionerRunnerId || pending.ExpiresAt <= now)
            {
                continue;
            }

            lock (pending)
            {
                if (pending.Completing || pending.Completion.Task.IsCompleted || pending.ExpiresAt <= DateTimeOffset.UtcNow)
                {
                    continue;
                }

                // From here on AbandonForManualRecoveryAsync refuses to discard this lease, and
                // CompleteInMemoryAsync accepts completions for it.
                pending.Claimed = true;
                return pending.Session.ToLease(pending.OperationId);
            }
        }

        return null;
    }

    public async Task<IResult> CompleteAsync(
        Guid provisionerRunnerId,
        Guid operationId,
        RemoteRunnerProvisioningCompletionDto completion,
        CancellationToken ct)
    {
        return UsesDurableState
            ? await CompleteDurableAsync(provisionerRunnerId, operationId, completion, ct).ConfigureAwait(false)
            : await CompleteInMemoryAsync(provisionerRunnerId, operationId, completion, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks, in order: a configured name, an enabled and currently online runner with that
    /// trimmed name whose role normalizes to Provisioner, the exact protocol capability, and a
    /// non-empty VM allowlist. The first check that fails throws InvalidOperationException.
    /// </summary>
    private async Task<Runner> ValidateProvisionerAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(options.RemoteProvisionerName))
        {
            throw new InvalidOperationException(
                "Remote runner provisioning is not configured. Set DeployCenter:RunnerProvisioning:RemoteProvisionerName to an enrolled provisioner.");
        }

        var provisioner = await runners.GetByNameAsync(options.RemoteProvisionerName.Trim(), ct).ConfigureAwait(false);
        if (provisioner is not { IsEnabled: true } ||
            !provisioner.IsOnline(DateTimeOffset.UtcNow) ||
            !string.Equals(RunnerRole.Normalize(provisioner.Role), RunnerRole.Provisioner, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The configured remote provisioner is not an enabled, online provisioner. Enroll and start the named provisioning host before retrying.");
        }

        var capabilities = JobGraphJson.ParseCapabilities(provisioner.CapabilitiesJson);
        if (!capabilities.TryGetValue(ProvisioningProtocolCapabilityKey, out var protocolVersion) ||
            !string.Equals(protocolVersion, RequiredProvisioningProtocolVersion, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The configured remote provisioner must be upgraded before provisioning runners. It does not support the required machine-service provisioning protocol (v4), so no VM runners or registration tokens were changed.");
        }

        // An empty allowlist would reject every target later anyway; checking it here stops the
        // request before a session and its tokens are prepared.
        if (options.AllowedRemoteVmNames.Count == 0)
        {
            throw new InvalidOperationException(
                "Remote runner provisioning has no VM allowlist. Configure DeployCenter:RunnerProvisioning:AllowedRemoteVmNames before retrying.");
        }

        return provisioner;
    }

    /// <summary>
    /// Writes a Pending lease to the shared file and polls it until the provisioner stores a
    /// result, the lease expires or it is abandoned. The session is disposed on every exit except
    /// cancellation by the caller's own token.
    /// </summary>
    private async Task<RunnerProvisioningRunResultDto> ExecuteDurableAsync(
        Guid operationId,
        Runner provisioner,
        IRunnerProvisioningService service,
        RunnerProvisioningRequest request,
        CancellationToken ct)
    {
        // The session carries the assets and registration tokens the provisioner will use; the
        // lease below copies what it needs so another process can serve claims from the file.
        var session = await service.PrepareRemoteParallelsAsync(request, ct).ConfigureAwait(false);
        var disposeSession = true;
        try
        {
            ValidateSessionTargets(session);
            var now = DateTimeOffset.UtcNow;
            // The configured timeout is clamped to 30..7200 seconds: 10 becomes 30 and 9000
            // becomes 7200.
            var lifetime = TimeSpan.FromSeconds(Math.Clamp(options.RemoteLeaseTimeoutSeconds, 30, 7200));
            // Expiry is the earlier of the lease lifetime and the asset expiry. For example, a
            // 600-second lifetime with assets expiring in 300 seconds makes the lease expire in
            // 300 seconds, so a claim never hands out assets that have already expired.
            var lease = new DurableLease(
                operationId,
                provisioner.Id,
                session.EngineBaseUrl,
                session.HostBaseUrl,
                session.Targets.Select(target => new DurableTarget(
                    target.VmName,
                    target.RunnerName,
                    target.OperatingSystem,
                    target.GuestUser,
                    target.WorkRoot,
                    target.VmCpuCount,
                    target.VmMemoryMiB)).ToList(),
                session.Tokens.ToList(),
                session.RegistrationTokenIds.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase),
                session.AssetExpiresAt,
                session.AssetToken,
                session.TrustedCaPemBase64,
                session.TrustedCaSha256,
                new[] { now.Add(lifetime), session.AssetExpiresAt }.Min(),
                ClaimedAt: null,
                Completing: false,
                Status: "Pending",
                Result: null,
                CreatedAt: now,
                CompletedAt: null);

            // Throws if the id is already in the file; the throw happens inside the try, so the
            // new session is still disposed.
            CreateDurableLease(lease);
            try
            {
                return await WaitForDurableCompletionAsync(operationId, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                disposeSession = false;
                throw;
            }
        }
        finally
        {
            if (disposeSession)
            {
                await session.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// In-memory counterpart of ExecuteDurableAsync: the await using disposes the session whenever
    /// this method exits, and the lease lives only as long as this call.
    /// </summary>
    private async Task<RunnerProvisioningRunResultDto> ExecuteInMemoryAsync(
        Guid operationId,
        Runner provisioner,
        IRunnerProvisioningService service,
        RunnerProvisioningRequest request,
        CancellationToken ct)
    {
        await using var session = await service.PrepareRemoteParallelsAsync(request, ct).ConfigureAwait(false);
        ValidateSessionTargets(session);
        var lifetime = TimeSpan.FromSeconds(Math.Clamp(options.RemoteLeaseTimeoutSeconds, 30, 7200));
        var pending = new PendingLease(operationId, provisioner.Id, session, DateTimeOffset.UtcNow.Add(lifetime));
        // A duplicate operation id throws before the try, so the existing entry is not removed by
        // this call's finally.
        if (!memoryLeases.TryAdd(operationId, pending))
        {
            throw new InvalidOperationException("A remote provisioning operation with this id already exists.");
        }

        try
        {
            // The timer starts slightly after ExpiresAt was computed, so the wait can outlast
            // ExpiresAt by the time spent in between.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(lifetime);
            try
            {
                return await pending.Completion.Task.WaitAsync(timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                throw new TimeoutException(
                    "The remote provisioner did not complete the VM setup before its lease expired. The generated registration tokens were revoked.");
            }
        }
        finally
        {
            // Always removes the entry, so later claims and completions for this operation return
            // NotFound or null.
            memoryLeases.TryRemove(operationId, out _);
        }
    }

    /// <summary>
    /// Target VM names are compared with the allowlist case-insensitively. Every rejected name is
    /// listed in a single exception, thrown before any lease is recorded.
    /// </summary>
    private void ValidateSessionTargets(RemoteRunnerProvisioningSession session)
    {
        var disallowed = session.Targets
            .Where(target => !options.AllowedRemoteVmNames.Contains(target.VmName, StringComparer.OrdinalIgnoreCase))
            .Select(target => target.VmName)
            .ToList();
        if (disallowed.Count > 0)
        {
            throw new InvalidOperationException(
                "The requested VM target is not allowed for remote provisioning: " + string.Join(", ", disallowed));
        }
    }

    /// <summary>
    /// Each pass re-reads the whole lease file under the lock and acts on the latest status. It
    /// returns the stored result, turns Expired into TimeoutException and Abandoned into
    /// OperationCanceledException, and otherwise waits or triggers expiry.
    /// </summary>
    private async Task<RunnerProvisioningRunResultDto> WaitForDurableCompletionAsync(Guid operationId, CancellationToken ct)
    {
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // A missing lease cannot be recovered from, so the wait stops instead of polling
            // forever.
            var lease = ReadDurableLeases().GetValueOrDefault(operationId)
                        ?? throw new RunnerProvisioningCoordinationException(
                            "The durable remote provisioning lease disappeared before it completed.");
            if (lease.Result is not null &&
                string.Equals(lease.Status, "Completed", StringComparison.Ordinal))
            {
                return lease.Result;
            }

            if (string.Equals(lease.Status, "Expired", StringComparison.Ordinal))
            {
                throw new TimeoutException(
                    "The remote provisioner did not complete the VM setup before its lease expired. The generated registration tokens were revoked.");
            }

            if (string.Equals(lease.Status, "Abandoned", StringComparison.Ordinal))
            {
                throw new OperationCanceledException(
                    "The remote provisioning lease was abandoned after recovery confirmation.",
                    ct);
            }

            // Once past expiry while still Pending, the cleanup pass marks the lease Expired and
            // revokes its tokens, and the next pass throws the timeout. CancellationToken.None
            // keeps that revocation from being cut short.
            if (lease.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                await RetryDurableCapabilityCleanupAsync(CancellationToken.None).ConfigureAwait(false);
            }
            else
            {
                // Polls every 500 ms, or sooner near expiry, but never under 50 ms. For example,
                // 2000 ms remaining waits 500 ms, 120 ms remaining waits 120 ms, and 10 ms
                // remaining waits 50 ms.
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(
                    500,
                    Math.Max(50, (lease.ExpiresAt - DateTimeOffset.UtcNow).TotalMilliseconds))), ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Expires overdue leases of this provisioner and selects the first claimable one in a single
    /// locked read-modify-write; the file is rewritten only if something changed.
    /// </summary>
    private RemoteRunnerProvisioningLeaseDto? ClaimDurable(Guid provisionerRunnerId)
    {
        return WithDurableLeaseLock(leases =>
        {
            var now = DateTimeOffset.UtcNow;
            var changed = false;
            DurableLease? selected = null;
            // Iterates a snapshot because the loop replaces dictionary entries.
            foreach (var pair in leases.OrderBy(pair => pair.Value.ExpiresAt).ToList())
            {
                var lease = pair.Value;
                if (lease.Result is not null || lease.ProvisionerRunnerId != provisionerRunnerId)
                {
                    continue;
                }

                // Overdue leases without a result are recorded as Expired with Completing cleared,
                // so a stale completion flag cannot keep them alive.
                if (lease.ExpiresAt <= now)
                {
                    leases[pair.Key] = lease with
                    {
                        Status = "Expired",
                        Completing = false,
                        CompletedAt = now
                    };
                    changed = true;
                    continue;
                }

                if (lease.Completing || !string.Equals(lease.Status, "Pending", StringComparison.Ordinal))
                {
                    continue;
                }

                selected = lease with { ClaimedAt = lease.ClaimedAt ?? now };
                leases[pair.Key] = selected;
                changed = true;
                break;
            }

            if (changed)
            {
                WriteDurableLeasesCore(leases);
            }

            // The bootstrap URLs are built from the stored asset token; nothing of the original
            // session object is needed.
            return selected is null ? null : ToLease(selected);
        });
    }

    /// <summary>
    /// Completes in three locked steps around unlocked waiting. First the lease is marked
    /// Completing. Then, without the lock, the code waits for runners to come online. Then the
    /// result is stored and the status set to Completed. The finally clears Completing again if no
    /// result was stored, so a failed attempt leaves the lease claimable until it expires.
    /// </summary>
    private async Task<IResult> CompleteDurableAsync(
        Guid provisionerRunnerId,
        Guid operationId,
        RemoteRunnerProvisioningCompletionDto completion,
        CancellationToken ct)
    {
        var reports = NormalizeReports(completion);
        var transition = WithDurableLeaseLock<(DurableLease? lease, IResult? problem)>(leases =>
        {
            if (!leases.TryGetValue(operationId, out var lease) || lease.ProvisionerRunnerId != provisionerRunnerId)
            {
                return (null, TypedResults.NotFound());
            }

            // Completion is accepted only for a claimed, unexpired, Pending lease with no result
            // that is not already being completed; anything else gives 409 Conflict.
            if (lease.ClaimedAt is null ||
                lease.ExpiresAt <= DateTimeOffset.UtcNow ||
                lease.Completing ||
                lease.Result is not null ||
                !string.Equals(lease.Status, "Pending", StringComparison.Ordinal))
            {
                return (null, TypedResults.Conflict(new ApiMessage(
                    "The remote provisioning lease is no longer active.")));
            }

            // Reports may cover only some of the lease's VMs; a VM with no report ends as Failed.
            // A report naming a VM that is not in the lease gives 400 Bad Request.
            var expected = lease.Targets.Select(target => target.VmName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (reports.Keys.Any(vmName => !expected.Contains(vmName)))
            {
                return (null, TypedResults.BadRequest(new ApiMessage(
                    "Remote completion contains a VM that was not in the lease.")));
            }

            // Persisting Completing blocks a second completion and any abandonment while this call
            // waits outside the lock.
            var completing = lease with { Completing = true };
            leases[operationId] = completing;
            WriteDurableLeasesCore(leases);
            return (completing, null);
        });

        if (transition.problem is not null)
        {
            return transition.problem;
        }

        var active = transition.lease!;
        bool completed;
        try
        {
            using var leaseCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The wait below is bounded by the lease expiry, so a completion cannot finish after
            // the lease has run out.
            leaseCts.CancelAfter(active.ExpiresAt - DateTimeOffset.UtcNow);
            // Only VMs reported as Succeeded are waited on, keyed by runner name with the
            // registration token id issued for that runner.
            var expectedRunners = active.Targets
                .Where(target => reports.TryGetValue(target.VmName, out var report) &&
                                 string.Equals(report.Status, "Succeeded", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(
                    target => target.RunnerName,
                    target => active.RegistrationTokenIds[target.RunnerName],
                    StringComparer.OrdinalIgnoreCase);

            // When nothing succeeded there is no runner to wait for, so the result is built at
            // once with every target Failed.
            var onlineRunnerNames = expectedRunners.Count == 0
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : await WaitForExpectedRunnersOnlineAsync(expectedRunners, leaseCts.Token).ConfigureAwait(false);

            // Each target is Online if its runner was confirmed, otherwise Started if the
            // bootstrap reported Succeeded, otherwise Failed with a fixed message chosen from its
            // error code. For example, a Succeeded report whose runner never appears gives Started
            // with no error.
            var result = new RunnerProvisioningRunResultDto(
                active.EngineBaseUrl,
                active.HostBaseUrl,
                active.AssetExpiresAt,
                active.Tokens,
                active.Targets.Select(target =>
                {
                    reports.TryGetValue(target.VmName, out var report);
                    var bootstrapSucceeded = string.Equals(
                        report?.Status,
                        "Succeeded",
                        StringComparison.OrdinalIgnoreCase);
                    var isOnline = onlineRunnerNames.Contains(target.RunnerName);
                    return new RunnerProvisioningTargetResultDto(
                        target.VmName,
                        target.RunnerName,
                        target.OperatingSystem,
                        isOnline ? "Online" : bootstrapSucceeded ? "Started" : "Failed",
                        isOnline,
                        isOnline
                            ? "The runner registered with this operation's bootstrap token and is online."
                            : bootstrapSucceeded
                                ? "Bootstrap completed, but the expected newly registered runner did not report online before the timeout."
                                : null,
                        isOnline || bootstrapSucceeded ? null : SanitizeErrorCode(report?.ErrorCode));
                }).ToList());

            // Checked again under the lock: if ClaimDurable marked the lease Expired (which clears
            // Completing) during the wait, no result is stored and 409 Conflict is returned.
            completed = WithDurableLeaseLock(leases =>
            {
                if (!leases.TryGetValue(operationId, out var current) ||
                    current.ExpiresAt <= DateTimeOffset.UtcNow ||
                    !current.Completing ||
                    current.Result is not null)
                {
                    return false;
                }

                leases[operationId] = current with
                {
                    Completing = false,
                    Status = "Completed",
                    Result = result,
                    CompletedAt = DateTimeOffset.UtcNow
                };
                WriteDurableLeasesCore(leases);
                return true;
            });
            if (!completed)
            {
                return TypedResults.Conflict(new ApiMessage("The remote provisioning lease is no longer active."));
            }

            // Uses the stored Completed lease because cleanup skips non-terminal leases, and the
            // in-memory copy in active still says Pending.
            var terminalLease = ReadDurableLeases().GetValueOrDefault(operationId) ?? active;
            // Cleanup failures are logged and left for a later pass; the accepted result is not
            // affected by them.
            await TryCompleteDurableCapabilityCleanupAsync(terminalLease, CancellationToken.None).ConfigureAwait(false);
            logger.LogInformation("Remote provisioner {ProvisionerId} completed provisioning operation {OperationId}", provisionerRunnerId, operationId);
            return TypedResults.Ok(new ApiMessage("Remote provisioning completion accepted."));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return TypedResults.Conflict(new ApiMessage("The remote provisioning lease expired during completion."));
        }
        finally
        {
            // On success the result is set, so this does nothing. On any failure the Completing
            // flag is cleared, so the provisioner can report again before expiry.
            WithDurableLeaseLock(leases =>
            {
                if (leases.TryGetValue(operationId, out var active) &&
                    active.Result is null &&
                    active.Completing)
                {
                    leases[operationId] = active with { Completing = false };
                    WriteDurableLeasesCore(leases);
                }

                return 0;
            });
        }
    }

    /// <summary>
    /// Same protocol as CompleteDurableAsync, with lock(pending) and the Completion task in place
    /// of the lease file. Setting Completion releases the waiting ExecuteInMemoryAsync call.
    /// </summary>
    private async Task<IResult> CompleteInMemoryAsync(
        Guid provisionerRunnerId,
        Guid operationId,
        RemoteRunnerProvisioningCompletionDto completion,
        CancellationToken ct)
    {
        // Request checks happen before the lock; the lock below re-checks the state that can
        // change concurrently.
        if (!memoryLeases.TryGetValue(operationId, out var pending) ||
            pending.ProvisionerRunnerId != provisionerRunnerId)
        {
            return TypedResults.NotFound();
        }

        if (!pending.Claimed || pending.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            return TypedResults.Conflict(new ApiMessage("The remote provisioning lease is no longer active."));
        }

        var reports = NormalizeReports(completion);
        var expected = pending.Session.Targets.Select(target => target.VmName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (reports.Keys.Any(vmName => !expected.Contains(vmName)))
        {
            return TypedResults.BadRequest(new ApiMessage("Remote completion contains a VM that was not in the lease."));
        }

        lock (pending)
        {
            if (pending.Completing || pending.Completion.Task.IsCompleted || pending.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                return TypedResults.Conflict(new ApiMessage("The remote provisioning lease is no longer active."));
            }

            pending.Completing = true;
        }

        try
        {
            using var leaseCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            leaseCts.CancelAfter(pending.ExpiresAt - DateTimeOffset.UtcNow);
            var expectedRunners = pending.Session.Targets
                .Where(target => reports.TryGetValue(target.VmName, out var report) &&
                                 string.Equals(report.Status, "Succeeded", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(
                    target => target.RunnerName,
                    target => pending.Session.RegistrationTokenIds[target.RunnerName],
                    StringComparer.OrdinalIgnoreCase);

            var onlineRunnerNames = expectedRunners.Count == 0
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : await WaitForExpectedRunnersOnlineAsync(expectedRunners, leaseCts.Token).ConfigureAwait(false);

            var result = BuildResult(pending.Session, reports, onlineRunnerNames);
            // Fails if Completion was already finished by another path, in which case the waiter
            // has already received a different outcome.
            if (!pending.Completion.TrySetResult(result))
            {
                return TypedResults.Conflict(new ApiMessage("The remote provisioning lease is no longer active."));
            }

            return TypedResults.Ok(new ApiMessage("Remote provisioning completion accepted."));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return TypedResults.Conflict(new ApiMessage("The remote provisioning lease expired during completion."));
        }
        finally
        {
            // Completing stays true after a successful completion, so later claims and completions
            // keep skipping the finished lease. Otherwise it is cleared so the provisioner can
            // retry.
            lock (pending)
            {
                if (!pending.Completion.Task.IsCompleted)
                {
                    pending.Completing = false;
                }
            }
        }
    }

    /// <summary>
    /// A null target list gives an empty map, and blank VM names are dropped. Duplicate names are
    /// matched case-insensitively and the last report wins. For example, [vm-a Failed, VM-A
    /// Succeeded] becomes one entry keyed vm-a with status Succeeded.
    /// </summary>
    private static Dictionary<string, RemoteRunnerProvisioningTargetCompletionDto> NormalizeReports(
        RemoteRunnerProvisioningCompletionDto completion)
    {
        return (completion.Targets ?? Array.Empty<RemoteRunnerProvisioningTargetCompletionDto>())
            .Where(report => !string.IsNullOrWhiteSpace(report.VmName))
            .GroupBy(report => report.VmName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// In-memory result builder. It applies the same Online, Started or Failed rules as the durable
    /// completion, but reads the targets and URLs from the live session.
    /// </summary>
    private static RunnerProvisioningRunResultDto BuildResult(
        RemoteRunnerProvisioningSession session,
        IReadOnlyDictionary<string, RemoteRunnerProvisioningTargetCompletionDto> reports,
        ISet<string> onlineRunnerNames)
    {
        var targets = session.Targets.Select(target =>
        {
            reports.TryGetValue(target.VmName, out var report);
            var bootstrapSucceeded = string.Equals(report?.Status, "Succeeded", StringComparison.OrdinalIgnoreCase);
            var isOnline = onlineRunnerNames.Contains(target.RunnerName);
            return new RunnerProvisioningTargetResultDto(
                target.VmName,
                target.RunnerName,
                target.OperatingSystem,
                isOnline ? "Online" : bootstrapSucceeded ? "Started" : "Failed",
                isOnline,
                isOnline
                    ? "The runner registered with this operation's bootstrap token and is online."
                    : bootstrapSucceeded
                        ? "Bootstrap completed, but the expected newly registered runner did not report online before the timeout."
                        : null,
                isOnline || bootstrapSucceeded ? null : SanitizeErrorCode(report?.ErrorCode));
        }).ToList();

        return new RunnerProvisioningRunResultDto(
            session.EngineBaseUrl,
            session.HostBaseUrl,
            session.AssetExpiresAt,
            session.Tokens,
            targets);
    }

    /// <summary>
    /// A runner counts only if it exists, is online, and the registration token issued for it was
    /// consumed by that same runner id, so an older runner with the same name does not qualify. The
    /// deadline is clamped to 15..300 seconds and the check repeats every 2 seconds. At the
    /// deadline the partial set is returned; cancellation of ct throws instead.
    /// </summary>
    private async Task<HashSet<string>> WaitForExpectedRunnersOnlineAsync(
        IReadOnlyDictionary<string, Guid> expectedRunners,
        CancellationToken ct)
    {
        var online = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // For example, a configured 600 seconds becomes 300, which gives at most about 150 polling
        // rounds.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(options.RunnerOnlineTimeoutSeconds, 15, 300));
        while (DateTimeOffset.UtcNow < deadline)
        {
            foreach (var expected in expectedRunners)
            {
                // Runners already confirmed are not looked up again in later rounds.
                if (online.Contains(expected.Key))
                {
                    continue;
                }

                var runner = await runners.GetByNameAsync(expected.Key, ct).ConfigureAwait(false);
                var token = await registrationTokens.GetByIdAsync(expected.Value, ct).ConfigureAwait(false);
                if (runner is not null &&
                    runner.IsOnline(DateTimeOffset.UtcNow) &&
                    token?.ConsumedAt is not null &&
                    token.ConsumedByRunnerId == runner.Id)
                {
                    online.Add(expected.Key);
                }
            }

            if (online.Count == expectedRunners.Count)
            {
                break;
            }

            await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
        }

        return online;
    }

    /// <summary>
    /// Revokes the asset token, then each distinct registration token id that is not already
    /// revoked. An id the repository no longer returns is still passed to RevokeAsync.
    /// </summary>
    private async Task RevokeLeaseCapabilitiesAsync(DurableLease lease, CancellationToken ct)
    {
        assets.Revoke(lease.AssetToken);
        foreach (var tokenId in lease.RegistrationTokenIds.Values.Distinct())
        {
            var token = await registrationTokens.GetByIdAsync(tokenId, ct).ConfigureAwait(false);
            if (token?.RevokedAt is null)
            {
                await registrationTokens.RevokeAsync(tokenId, DateTimeOffset.UtcNow, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Expires overdue Pending leases, then revokes capabilities of every terminal lease not yet
    /// cleaned up, oldest first. The snapshot is taken under the lock and the revocations run
    /// outside it.
    /// </summary>
    private async Task RetryDurableCapabilityCleanupAsync(CancellationToken ct)
    {
        if (!UsesDurableState)
        {
            return;
        }

        MarkExpiredDurableLeases();
        var inactiveLeases = WithDurableLeaseLock(leases =>
            leases.Values
                .Where(lease => !lease.CapabilitiesRevoked && IsTerminalLeaseStatus(lease.Status))
                .OrderBy(lease => lease.CompletedAt ?? lease.ExpiresAt)
                .ToList());
        foreach (var lease in inactiveLeases)
        {
            await TryCompleteDurableCapabilityCleanupAsync(lease, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Revocation runs first. CapabilitiesRevoked is set afterwards under the lock, and only if the
    /// lease is still terminal and unflagged. A failure leaves the flag unset, so the next cleanup
    /// pass retries; cancellation of the caller's token is rethrown.
    /// </summary>
    private async Task TryCompleteDurableCapabilityCleanupAsync(DurableLease lease, CancellationToken ct)
    {
        if (lease.CapabilitiesRevoked || !IsTerminalLeaseStatus(lease.Status))
        {
            return;
        }

        try
        {
            // A cleanup/API failure must never roll back or replace the document result that the
            // lone host already observed. Token revocation is idempotent and is retried because
            // each document stores its exact issued-token ID set.
            await RevokeLeaseCapabilitiesAsync(lease, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            logger.LogWarning(
                ex,
                "Remote provisioning operation {OperationId} completed, but its temporary capabilities could not be revoked yet. Cleanup will retry.",
                lease.OperationId);
            return;
        }

        WithDurableLeaseLock(leases =>
        {
            if (leases.TryGetValue(lease.OperationId, out var current) &&
                !current.CapabilitiesRevoked &&
                IsTerminalLeaseStatus(current.Status))
            {
                leases[lease.OperationId] = current with { CapabilitiesRevoked = true };
                WriteDurableLeasesCore(leases);
            }

            return 0;
        });
    }

    /// <summary>
    /// Completed, Expired and Abandoned are the final statuses; only leases in one of these have
    /// their capabilities revoked.
    /// </summary>
    private static bool IsTerminalLeaseStatus(string status) =>
        string.Equals(status, "Completed", StringComparison.Ordinal) ||
        string.Equals(status, "Expired", StringComparison.Ordinal) ||
        string.Equals(status, "Abandoned", StringComparison.Ordinal);

    /// <summary>
    /// A non-blank DataDirectory switches every public method to the file-backed lease store.
    /// </summary>
    private bool UsesDurableState => !string.IsNullOrWhiteSpace(options.DataDirectory);

    private string DurableLeasePath()
    {
        if (!string.IsNullOrWhiteSpace(options.DataDirectory))
        {
            return Path.Combine(options.DataDirectory!, "remote-runner-provisioning-leases.json");
        }

        throw new RunnerProvisioningCoordinationException(
            "Remote runner provisioning requires a durable shared DataDirectory.");
    }

    private string DurableLeaseLockPath() => DurableLeasePath() + ".lock";

    /// <summary>
    /// Refuses a duplicate operation id under the same lock that writes the new lease, so two
    /// callers cannot both add it.
    /// </summary>
    private void CreateDurableLease(DurableLease lease)
    {
        WithDurableLeaseLock(leases =>
        {
            if (leases.ContainsKey(lease.OperationId))
            {
                throw new InvalidOperationException("A remote provisioning operation with this id already exists.");
            }

            leases[lease.OperationId] = lease;
            WriteDurableLeasesCore(leases);
            return 0;
        });
    }

    /// <summary>
    /// Returns a copy taken under the lock; changes to the copy are never written back.
    /// </summary>
    private Dictionary<Guid, DurableLease> ReadDurableLeases()
    {
        return WithDurableLeaseLock(leases => new Dictionary<Guid, DurableLease>(leases));
    }

    /// <summary>
    /// Any Pending lease that has no result and is past expiry becomes Expired. A lease is deleted
    /// only once its capabilities were revoked and it reached a terminal state more than 24 hours
    /// ago. For example, one completed 25 hours ago and cleaned up is removed, while one completed
    /// 25 hours ago whose revocation keeps failing is kept.
    /// </summary>
    private List<DurableLease> MarkExpiredDurableLeases()
    {
        if (!UsesDurableState)
        {
            return new List<DurableLease>();
        }

        return WithDurableLeaseLock(leases =>
        {
            var now = DateTimeOffset.UtcNow;
            var expired = new List<DurableLease>();
            var changed = false;
            // Expiration never discards the result or capability IDs. Removal is allowed only many
            // hours after a terminal transition and successful capability cleanup.
            foreach (var (operationId, lease) in leases.ToList())
            {
                if (lease.Result is null &&
                    lease.ExpiresAt <= now &&
                    string.Equals(lease.Status, "Pending", StringComparison.Ordinal))
                {
                    var expiredLease = lease with
                    {
                        Status = "Expired",
                        Completing = false,
                        CompletedAt = now
                    };
                    leases[operationId] = expiredLease;
                    expired.Add(expiredLease);
                    changed = true;
                }
                else if (lease.CapabilitiesRevoked && lease.CompletedAt is { } completedAt && completedAt < now.AddHours(-24))
                {
                    leases.Remove(operationId);
                    changed = true;
                }
            }

            if (changed)
            {
                WriteDurableLeasesCore(leases);
            }

            return expired;
        });
    }

    /// <summary>
    /// Every call reloads the file from disk while holding the lock file. The callback only
    /// persists what it passes to WriteDurableLeasesCore; changes it does not write are discarded.
    /// Callbacks here stay synchronous and do their awaiting outside.
    /// </summary>
    private T WithDurableLeaseLock<T>(Func<Dictionary<Guid, DurableLease>, T> action)
    {
        using var _ = RunnerProvisioningFileLock.Acquire(DurableLeaseLockPath(), CoordinationLockTimeout);
        var leases = LoadDurableLeasesCore();
        return action(leases);
    }

    /// <summary>
    /// A missing file means no leases. Unreadable or malformed content throws
    /// RunnerProvisioningCoordinationException, which stops every durable operation until the file
    /// is readable again.
    /// </summary>
    private Dictionary<Guid, DurableLease> LoadDurableLeasesCore()
    {
        var path = DurableLeasePath();
        if (!File.Exists(path))
        {
            return new Dictionary<Guid, DurableLease>();
        }

        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<List<DurableLease>>(json)?.ToDictionary(lease => lease.OperationId)
                   ?? new Dictionary<Guid, DurableLease>();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            throw new RunnerProvisioningCoordinationException(
                "The durable remote provisioning lease state cannot be read. New provisioning is blocked.", ex);
        }
    }

    /// <summary>
    /// Leases are written in CreatedAt order to a uniquely named temporary file, which is then
    /// moved over the target, so readers see either the old or the new complete file. Deleting the
    /// temporary file afterwards does nothing if the move succeeded; errors during that delete are
    /// ignored.
    /// </summary>
    private void WriteDurableLeasesCore(IReadOnlyDictionary<Guid, DurableLease> leases)
    {
        var path = DurableLeasePath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var json = JsonSerializer.Serialize(leases.Values.OrderBy(lease => lease.CreatedAt).ToList(), new JsonSerializerOptions
            {
                WriteIndented = true
            });
            File.WriteAllText(temporaryPath, json);
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            try
            {
                File.Delete(temporaryPath);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Each target gets a bootstrap URL made from the host base without its trailing slash, the
    /// escaped asset token and the escaped per-runner script name.
    /// </summary>
    private static RemoteRunnerProvisioningLeaseDto ToLease(DurableLease lease)
    {
        return new RemoteRunnerProvisioningLeaseDto(
            lease.OperationId,
            lease.EngineBaseUrl,
            lease.HostBaseUrl,
            lease.Targets.Select(target => new RemoteRunnerProvisioningTargetLeaseDto(
                target.VmName,
                target.RunnerName,
                target.OperatingSystem,
                $"{lease.HostBaseUrl.TrimEnd('/')}/api/runner/provisioning/assets/{Uri.EscapeDataString(lease.AssetToken)}/{Uri.EscapeDataString(DurableBootstrapFileName(target))}",
                target.GuestUser,
                target.WorkRoot,
                target.VmCpuCount,
                target.VmMemoryMiB)).ToList(),
            lease.TrustedCaPemBase64,
            lease.TrustedCaSha256);
    }

    /// <summary>
    /// Exact ordinal match, so only "windows" gets a .ps1 script, for example r1-bootstrap.ps1; any
    /// other value, including "Windows", gets .sh.
    /// </summary>
    private static string DurableBootstrapFileName(DurableTarget target) =>
        target.OperatingSystem == "windows"
            ? target.RunnerName + "-bootstrap.ps1"
            : target.RunnerName + "-bootstrap.sh";

    /// <summary>
    /// Maps the provisioner's error code to a fixed message. An unknown or null code gets the
    /// generic message, so no raw text from the provisioner reaches the result.
    /// </summary>
    private static string? SanitizeErrorCode(string? errorCode)
    {
        return errorCode switch
        {
            "vm-unavailable" => "The provisioner could not start or inspect the VM.",
            "guest-unreachable" => "The VM could not reach the configured control-plane health endpoint.",
            "bootstrap-failed" => "Runner bootstrap failed on the VM. Review the protected provisioner log.",
            "invalid-lease" => "The provisioner rejected an invalid typed lease.",
            _ => "Runner bootstrap failed. Review the protected provisioner log.",
        };
    }

    /// <summary>
    /// Persisted lease. Status moves from Pending to Completed, Expired or Abandoned. ClaimedAt
    /// keeps the first claim time, Completing is true while a completion is in flight, and
    /// CapabilitiesRevoked starts false and is set once cleanup succeeds.
    /// </summary>
    private sealed record DurableLease(
        Guid OperationId,
        Guid ProvisionerRunnerId,
        string EngineBaseUrl,
        string HostBaseUrl,
        IReadOnlyList<DurableTarget> Targets,
        IReadOnlyList<RunnerProvisioningTokenAuditDto> Tokens,
        Dictionary<string, Guid> RegistrationTokenIds,
        DateTimeOffset AssetExpiresAt,
        string AssetToken,
        string TrustedCaPemBase64,
        string TrustedCaSha256,
        DateTimeOffset ExpiresAt,
        DateTimeOffset? ClaimedAt,
        bool Completing,
        string Status,
        RunnerProvisioningRunResultDto? Result,
        DateTimeOffset CreatedAt,
        DateTimeOffset? CompletedAt,
        bool CapabilitiesRevoked = false);

    /// <summary>
    /// Per-VM data copied from the session so a lease DTO can be rebuilt from the file alone.
    /// </summary>
    private sealed record DurableTarget(
        string VmName,
        string RunnerName,
        string OperatingSystem,
        string GuestUser,
        string WorkRoot,
        int VmCpuCount,
        int VmMemoryMiB);

    /// <summary>
    /// In-memory lease. Claimed and Completing are read and changed under lock on this instance,
    /// and Completion carries the result or the abandonment to the waiting execute call.
    /// </summary>
    private sealed class PendingLease
    {
        public PendingLease(Guid operationId, Guid provisionerRunnerId, RemoteRunnerProvisioningSession session, DateTimeOffset expiresAt)
        {
            OperationId = operationId;
            ProvisionerRunnerId = provisionerRunnerId;
            Session = session;
            ExpiresAt = expiresAt;
        }

        public Guid OperationId { get; }
        public Guid ProvisionerRunnerId { get; }
        public RemoteRunnerProvisioningSession Session { get; }
        public DateTimeOffset ExpiresAt { get; }
        public bool Claimed { get; set; }
        public bool Completing { get; set; }
        /// <summary>
        /// Continuations run asynchronously, so setting the result inside CompleteInMemoryAsync
        /// does not run the waiting execute call's continuation inline on that thread.
        /// </summary>
        public TaskCompletionSource<RunnerProvisioningRunResultDto> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
