/*
 * Provides records that carry runner provisioning topology with a revision number, exceptions for
 * stale revisions and failed recovery, and a lock on a shared file. Acquire first takes a per-path
 * in-process semaphore, then opens the file exclusively, retrying until the timeout. The returned
 * lease owns both the stream and the semaphore, and disposing it releases them in that order.
 */
#nullable enable
using System.Collections.Concurrent;
using System.IO;

namespace BrinoRex.DeployCenter.Web;

internal sealed record RunnerProvisioningPortableSettings(
    string RemoteProvisionerName,
    IReadOnlyList<string> AllowedRemoteVmNames,
    IReadOnlyList<RunnerProvisioningTargetRequest>? Targets = null,
    long Revision = 0);

internal sealed record RunnerProvisioningTopologySnapshot(
    long Revision,
    string RemoteProvisionerName,
    IReadOnlyList<string> AllowedRemoteVmNames,
    IReadOnlyList<RunnerProvisioningTargetRequest> Targets);

internal sealed record RunnerProvisioningTopologyImportPayload(
    long ExpectedRevision,
    string RemoteProvisionerName,
    IReadOnlyList<string> AllowedRemoteVmNames,
    IReadOnlyList<RunnerProvisioningTargetRequest> Targets);

internal sealed record RunnerProvisioningTopologyImportJournal(
    Guid IntentId,
    RunnerProvisioningTopologyImportPayload Payload);

internal sealed class RunnerProvisioningTopologyConflictException(long expectedRevision, long actualRevision)
    : InvalidOperationException($"Runner topology revision {expectedRevision} is stale; the current revision is {actualRevision}. Reload the configuration and retry.")
{
    public long ExpectedRevision { get; } = expectedRevision;

    public long ActualRevision { get; } = actualRevision;
}

internal sealed class RunnerProvisioningTopologyRecoveryRequiredException(
    string message,
    Exception? innerException = null)
    : InvalidOperationException(message, innerException);

internal static class RunnerProvisioningFileLock
{
    /// <summary>
    /// Holds one semaphore per full lock path, so threads in this process queue here before
    /// contending for the file; entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> InProcessGates = new(StringComparer.Ordinal);

    public static RunnerProvisioningFileLease Acquire(string path, TimeSpan timeout)
    {
        // Normalizing to a full path lets different spellings of the same file share one gate.
        var lockPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(lockPath)!);
        var gate = InProcessGates.GetOrAdd(lockPath, _ => new SemaphoreSlim(1, 1));
        if (!gate.Wait(timeout))
        {
            throw new RunnerProvisioningCoordinationException("Timed out waiting for the shared runner provisioning coordination lock.");
        }

        FileStream? stream = null;
        try
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    // FileShare.None makes this open throw IOException while another holder has
                    // the file; the loop retries every 50 ms, and once the elapsed time reaches
                    // the timeout the filter lets the exception reach the outer catch.
                    stream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    return new RunnerProvisioningFileLease(stream, gate);
                }
                catch (IOException) when (timer.Elapsed < timeout)
                {
                    Thread.Sleep(TimeSpan.FromMilliseconds(50));
                }
            }
        }
        catch (IOException exception)
        {
            // Each failure path disposes any stream and releases the semaphore, so a failed
            // attempt never leaves the gate held.
            stream?.Dispose();
            gate.Release();
            throw new RunnerProvisioningCoordinationException("Could not acquire the shared runner provisioning coordination lock.", exception);
        }
        catch
        {
            stream?.Dispose();
            gate.Release();
            throw;
        }
    }

    public static bool TryAcquire(string path, out RunnerProvisioningFileLease? lease)
    {
        try
        {
            // With a zero timeout, gate.Wait returns at once and the first IOException fails; only
            // coordination failures become false, and other exceptions still propagate.
            lease = Acquire(path, TimeSpan.Zero);
            return true;
        }
        catch (RunnerProvisioningCoordinationException)
        {
            lease = null;
            return false;
        }
    }
}

internal sealed class RunnerProvisioningFileLease : IDisposable
{
    private FileStream? _stream;
    private SemaphoreSlim? _gate;

    public RunnerProvisioningFileLease(FileStream stream, SemaphoreSlim gate)
    {
        _stream = stream;
        _gate = gate;
    }

    public void Dispose()
    {
        // Exchanging each field with null lets a second Dispose release nothing, so the semaphore
        // is never released twice.
        var stream = Interlocked.Exchange(ref _stream, null);
        try
        {
            stream?.Dispose();
        }
        finally
        {
            // The finally releases the gate even if disposing the stream throws.
            Interlocked.Exchange(ref _gate, null)?.Release();
        }
    }
}

internal sealed class RunnerProvisioningCoordinationException(string message, Exception? innerException = null)
    : InvalidOperationException(message, innerException);
