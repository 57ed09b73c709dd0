/*
 * Holds the state of one remote runner provisioning run and turns it into the lease sent to a
 * remote engine, with records for per-target completion reports. A session keeps the engine and
 * host URLs, normalized targets, token audit data, registration token ids, asset expiry and
 * optional CA data, plus a cleanup callback run on disposal. ToLease builds each bootstrap URL
 * from HostBaseUrl, AssetToken and the target's bootstrap file name, so AssetToken should be set
 * through its initializer before leases are built.
 */
namespace BrinoRex.DeployCenter.Web;

public sealed class RemoteRunnerProvisioningSession : IAsyncDisposable
{
    private readonly Func<ValueTask> cleanup;
    private bool disposed;
    private readonly SemaphoreSlim disposeGate = new(1, 1);

    /// <summary>
    /// Set by object initializer rather than the constructor; ToLease escapes it into every
    /// target's bootstrap URL.
    /// </summary>
    internal string AssetToken { get; init; } = string.Empty;

    internal RemoteRunnerProvisioningSession(
        string engineBaseUrl,
        string hostBaseUrl,
        IReadOnlyList<RunnerProvisioningService.NormalizedProvisioningTarget> targets,
        IReadOnlyList<RunnerProvisioningTokenAuditDto> tokens,
        IReadOnlyDictionary<string, Guid> registrationTokenIds,
        DateTimeOffset assetExpiresAt,
        Func<ValueTask> cleanup,
        string? trustedCaPemBase64 = null,
        string? trustedCaSha256 = null)
    {
        EngineBaseUrl = engineBaseUrl;
        HostBaseUrl = hostBaseUrl;
        Targets = targets;
        Tokens = tokens;
        RegistrationTokenIds = registrationTokenIds;
        AssetExpiresAt = assetExpiresAt;
        TrustedCaPemBase64 = trustedCaPemBase64;
        TrustedCaSha256 = trustedCaSha256;
        this.cleanup = cleanup;
    }

    public string EngineBaseUrl { get; }

    public string HostBaseUrl { get; }

    internal IReadOnlyList<RunnerProvisioningService.NormalizedProvisioningTarget> Targets { get; }

    public IReadOnlyList<RunnerProvisioningTokenAuditDto> Tokens { get; }

    internal IReadOnlyDictionary<string, Guid> RegistrationTokenIds { get; }

    public DateTimeOffset AssetExpiresAt { get; }

    internal string? TrustedCaSha256 { get; }

    internal string? TrustedCaPemBase64 { get; }

    internal RemoteRunnerProvisioningLeaseDto ToLease(Guid operationId)
    {
        return new RemoteRunnerProvisioningLeaseDto(
            operationId,
            EngineBaseUrl,
            HostBaseUrl,
            Targets.Select(target => new RemoteRunnerProvisioningTargetLeaseDto(
                target.VmName,
                target.RunnerName,
                target.OperatingSystem,
                $"{HostBaseUrl.TrimEnd('/')}/api/runner/provisioning/assets/" +
                $"{Uri.EscapeDataString(AssetToken)}/" +
                Uri.EscapeDataString(RunnerProvisioningService.BootstrapFileName(target)),
                target.GuestUser,
                target.WorkRoot,
                target.VmCpuCount,
                target.VmMemoryMiB)).ToList(),
            TrustedCaPemBase64,
            TrustedCaSha256);
    }

    public async ValueTask DisposeAsync()
    {
        // The gate serializes concurrent disposals so cleanup runs at most once, and
        // CancellationToken.None makes disposal wait for the gate instead of giving up.
        await disposeGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            if (disposed)
            {
                return;
            }

            await cleanup().ConfigureAwait(false);
            // Set only after cleanup finishes, so if cleanup throws, the flag stays false and a
            // later DisposeAsync call runs cleanup again.
            disposed = true;
        }
        finally
        {
            disposeGate.Release();
        }
    }
}

public sealed record RemoteRunnerProvisioningLeaseDto(
    Guid OperationId,
    string EngineBaseUrl,
    string HostBaseUrl,
    IReadOnlyList<RemoteRunnerProvisioningTargetLeaseDto> Targets,
    string? TrustedCaPemBase64 = null,
    string? TrustedCaSha256 = null);

public sealed record RemoteRunnerProvisioningTargetLeaseDto(
    string VmName,
    string RunnerName,
    string OperatingSystem,
    string BootstrapUrl,
    string? GuestUser = null,
    string? WorkRoot = null,
    int VmCpuCount = 0,
    int VmMemoryMiB = 0);

/// <summary>
/// One entry per target in a completion report; ErrorCode is optional.
/// </summary>
public sealed record RemoteRunnerProvisioningTargetCompletionDto(
    string VmName,
    string Status,
    string? ErrorCode = null);

public sealed record RemoteRunnerProvisioningCompletionDto(
    IReadOnlyList<RemoteRunnerProvisioningTargetCompletionDto> Targets);
