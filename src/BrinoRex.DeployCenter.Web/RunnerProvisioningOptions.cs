/*
 * Holds the runner provisioning settings and keeps the remote provisioner name, allowed VM names
 * and targets in a JSON file under DataDirectory, along with a revision number. Snapshot reads
 * reload that file while holding a cross-process file lease and an in-process lock. A write
 * follows three steps. BeginTopologyUpdate captures a snapshot, Stage validates the values and
 * writes a temporary file, and Commit reloads, checks the revision, moves the file into place,
 * applies the values and adds one to the revision. An import journal records a staged import so it
 * can be replayed or dropped, and ordinary updates are refused while one exists. With a blank
 * DataDirectory, no files or leases are used.
 */
using System.Text.Json;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// Binds host-local Parallels and remote provisioning settings.
/// </summary>
public sealed class RunnerProvisioningOptions
{
    /// <summary>
    /// In-process lock guarding the revision and the three topology members while they are reloaded
    /// or replaced. The file lease handles coordination across processes.
    /// </summary>
    private readonly object topologyGate = new();
    /// <summary>
    /// Taken from the settings file's Revision during each reload, clamped to zero or more, and
    /// raised by exactly one on each successful commit.
    /// </summary>
    private long revision;

    public string? ControlPlaneBaseUrl { get; set; }
    public bool AllowHostExecution { get; set; }
    public string? RemoteProvisionerName { get; set; }
    /// <summary>
    /// Replaced with a fresh list by each reload or commit, so a list read earlier is not updated
    /// in place.
    /// </summary>
    public List<string> AllowedRemoteVmNames { get; set; } = [];
    /// <summary>
    /// The setter is private, so targets change only through a reload from the file or a commit.
    /// </summary>
    public List<RunnerProvisioningTargetRequest> Targets { get; private set; } = [];
    public int RemoteLeaseTimeoutSeconds { get; set; } = 3600;
    /// <summary>
    /// A blank value makes the settings, lock and journal paths all null, which turns off durable
    /// persistence, file leasing and import recovery.
    /// </summary>
    public string DataDirectory { get; set; } = string.Empty;

    /// <summary>
    /// Runtime monotonic topology revision. It is host-local coordination metadata and is
    /// never part of exported runner topology or a remote request.
    /// </summary>
    public long Revision
    {
        // Returns the last value loaded or committed without rereading the file, unlike
        // GetTopologySnapshot.
        get { lock (this.topologyGate) { return this.revision; } }
    }

    /// <summary>
    /// Maximum wait passed to the file lock when acquiring the topology lease.
    /// </summary>
    private static readonly TimeSpan CoordinationLockTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Reloads only disposable plain settings under the Admin-local topology lock.
    /// </summary>
    internal void LoadPortableSettings()
    {
        // The file lease is taken before the in-process lock, the same order the snapshot and
        // update paths use.
        using var topologyLease = this.AcquireTopologyLease();
        lock (this.topologyGate)
        {
            // If the file is missing or deserializes to null, the current in-memory values are
            // kept.
            this.LoadPortableSettingsCore();
        }
    }

    /// <summary>
    /// Writes disposable plain settings atomically and advances the in-process revision only
    /// after synchronous persistence succeeds. Should persistence fail, the caller throws and
    /// the existing runtime topology and subsequent provisioner behavior remain unchanged.
    /// </summary>
    internal void SavePortableSettings(
        string? remoteProvisionerName,
        IReadOnlyList<string> allowedRemoteVmNames,
        IReadOnlyList<RunnerProvisioningTargetRequest>? targets = null,
        long? expectedRevision = null)
    {
        // Staging holds the topology lease until the commit or the disposal of the staged object,
        // and disposal deletes the temporary file if the commit never happened.
        using var staged = this.StagePortableSettings(
            remoteProvisionerName,
            allowedRemoteVmNames,
            targets,
            expectedRevision);
        staged.Commit();
    }

    /// <summary>
    /// Acquires the durable, cross-process topology boundary and captures its revision.
    /// A concurrent writer blocks only for the short lease timeout.
    /// </summary>
    internal RunnerProvisioningTopologyUpdate BeginTopologyUpdate()
    {
        return this.BeginTopologyUpdate(false);
    }

    /// <summary>
    /// The flag is true only in RecoverCommittedTopologyImport, which must read and rewrite the
    /// topology while its own journal is still on disk.
    /// </summary>
    private RunnerProvisioningTopologyUpdate BeginTopologyUpdate(
        bool allowPendingImportRecovery)
    {
        if (!allowPendingImportRecovery)
        {
            // First check before waiting up to the lease timeout, so a pending import fails fast
            // instead of blocking.
            this.ThrowIfTopologyImportRecoveryIsPendingCore();
        }

        var topologyLease = this.AcquireTopologyLease();
        try
        {
            lock (this.topologyGate)
            {
                if (!allowPendingImportRecovery)
                {
                    // Checked again once the lease and lock are held, so a journal written by
                    // another process during the wait is still seen.
                    this.ThrowIfTopologyImportRecoveryIsPendingCore();
                }

                // Reloading under the lease makes the snapshot's revision the one on disk, not a
                // stale in-memory value.
                this.LoadPortableSettingsCore();
                // The lists are copied, so later reloads do not change the snapshot. Ownership of
                // the lease passes to the returned update.
                return new RunnerProvisioningTopologyUpdate(
                    this,
                    new RunnerProvisioningTopologySnapshot(
                        this.revision,
                        this.RemoteProvisionerName,
                        this.AllowedRemoteVmNames.ToList(),
                        this.Targets.ToList()),
                    topologyLease);
            }
        }
        catch
        {
            // The lease leaves this method only inside a successful update, so any failure here
            // must release it.
            topologyLease?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Validates and writes a staged plain runner-provisioning settings file.
    /// </summary>
    internal StagedPortableSettings StagePortableSettings(
        string? remoteProvisionerName,
        IReadOnlyList<string> allowedRemoteVmNames,
        IReadOnlyList<RunnerProvisioningTargetRequest>? targets = null,
        long? expectedRevision = null)
    {
        var update = this.BeginTopologyUpdate();
        try
        {
            // On success Stage has already moved the lease out of the update into the staged
            // settings, so the update is left undisposed and holds nothing.
            return update.Stage(remoteProvisionerName, allowedRemoteVmNames, targets, expectedRevision);
        }
        catch
        {
            update.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Only these three topology members and the revision are replaced. The other bound settings
    /// are untouched.
    /// </summary>
    private void ApplyPortableSettings(
        string? remoteProvisionerName,
        IReadOnlyList<string> allowedRemoteVmNames,
        IReadOnlyList<RunnerProvisioningTargetRequest> targets,
        long newRevision)
    {
        this.RemoteProvisionerName = remoteProvisionerName;
        this.AllowedRemoteVmNames = allowedRemoteVmNames.ToList();
        this.Targets = targets.ToList();
        this.revision = newRevision;
    }

    /// <summary>
    /// Returns the authoritative serving topology after synchronously reloading disposable
    /// plain settings.
    /// </summary>
    internal RunnerProvisioningTopologySnapshot GetTopologySnapshot()
    {
        using var topologyLease = this.AcquireTopologyLease();
        lock (this.topologyGate)
        {
            // The reload happens under both the lease and the lock, so the returned revision
            // matches the values it is returned with.
            this.LoadPortableSettingsCore();
            return new RunnerProvisioningTopologySnapshot(
                this.revision,
                this.RemoteProvisionerName,
                this.AllowedRemoteVmNames.ToList(),
                this.Targets.ToList());
        }
    }

    /// <summary>
    /// Atomically ties a runner-provisioning request to the successfully-read durable
    /// topology revision. Callers that separately read the snapshot must use this helper and
    /// never execute against a snapshot whose value could be overwritten concurrently.
    /// </summary>
    internal RunnerProvisioningRequest PinExecutionRequest(RunnerProvisioningRequest request)
    {
        var snapshot = this.GetTopologySnapshot();
        // The caller's revision and the freshly read revision are both handed to the service
        // before target resolution.
        RunnerProvisioningService.EnsureTopologyRevision(request.TopologyRevision, snapshot.Revision);
        var targets = RunnerProvisioningService.ResolveRequestedTargets(
            RunnerProvisioningService.GetRequestedRunnerNames(request), snapshot.Targets);
        // Explicit targets are dropped and replaced by the resolved runner names, and the request
        // is stamped with the snapshot revision it was resolved against.
        return request with
        {
            Targets = null,
            RunnerNames = targets.Select(t => t.RunnerName).ToList(),
            TopologyRevision = snapshot.Revision
        };
    }

    private void CommitPortableSettings(StagedPortableSettings staged)
    {
        lock (this.topologyGate)
        {
            // Reloads first so the revision check sees what other processes have committed since
            // staging.
            this.LoadPortableSettingsCore();
            // Example: staged with expected revision 4. If another writer already saved revision
            // 5, this throws a conflict carrying 4 and 5. If the file is still at 4, the commit
            // writes 5.
            if (this.revision != staged.ExpectedRevision)
            {
                throw new RunnerProvisioningTopologyConflictException(
                    staged.ExpectedRevision, this.revision);
            }

            if (staged.TemporaryPath is not null && staged.DestinationPath is not null)
            {
                // The temporary file is rewritten with the reloaded revision plus one, then moved
                // over the destination with overwrite.
                File.WriteAllText(staged.TemporaryPath, JsonSerializer.Serialize(
                    new RunnerProvisioningPortableSettings(
                        staged.RemoteProvisionerName, staged.AllowedRemoteVmNames, staged.Targets,
                        this.revision + 1),
                    new JsonSerializerOptions { WriteIndented = true }));
                File.Move(staged.TemporaryPath, staged.DestinationPath, overwrite: true);
            }

            // The in-memory values change only after the file write and move return. A failure in
            // either leaves the runtime topology as it was.
            this.ApplyPortableSettings(
                staged.RemoteProvisionerName, staged.AllowedRemoteVmNames, staged.Targets,
                this.revision + 1);
        }
    }

    /// <summary>
    /// Null when DataDirectory is blank. Callers treat null as in-memory only.
    /// </summary>
    private string? PortableSettingsPath() =>
        string.IsNullOrWhiteSpace(this.DataDirectory)
            ? null : Path.Combine(this.DataDirectory, "runner-provisioning.json");

    private string? TopologyLockPath() =>
        string.IsNullOrWhiteSpace(this.DataDirectory)
            ? null : Path.Combine(this.DataDirectory, "runner-provisioning.topology.lock");

    private string? TopologyImportJournalPath() =>
        string.IsNullOrWhiteSpace(this.DataDirectory)
            ? null : Path.Combine(this.DataDirectory, "runner-provisioning.topology-import.json");

    /// <summary>
    /// Returns null when there is no data directory, so each `using` over it becomes a no-op.
    /// </summary>
    private RunnerProvisioningFileLease? AcquireTopologyLease()
    {
        var path = this.TopologyLockPath();
        return path is null ? null : RunnerProvisioningFileLock.Acquire(path, CoordinationLockTimeout);
    }

    /// <summary>
    /// An existing journal of any intent blocks ordinary updates. An unreadable journal also
    /// throws, through ReadTopologyImportJournalCore.
    /// </summary>
    private void ThrowIfTopologyImportRecoveryIsPendingCore()
    {
        var journal = this.ReadTopologyImportJournalCore();
        if (journal is not null)
        {
            throw new RunnerProvisioningTopologyRecoveryRequiredException(
                $"Runner topology import {journal.IntentId} is awaiting recovery. " +
                "The Admin host must reconcile it before another topology update can be saved.");
        }
    }

    private void WriteTopologyImportJournal(
        Guid intentId,
        RunnerProvisioningTopologyImportPayload payload)
    {
        var path = this.TopologyImportJournalPath()
            ?? throw new InvalidOperationException(
                "A runner topology import recovery record requires a durable topology directory.");
        var existing = this.ReadTopologyImportJournalCore();
        // The same intent may rewrite its own journal, but a journal owned by another intent is
        // never overwritten.
        if (existing is not null && existing.IntentId != intentId)
        {
            throw new RunnerProvisioningTopologyRecoveryRequiredException(
                $"Runner topology import {existing.IntentId} is awaiting recovery.");
        }

        // A unique name in the same directory as the journal is written first, then moved into
        // place, so readers never see a partial file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(
                temporary,
                JsonSerializer.Serialize(
                    new RunnerProvisioningTopologyImportJournal(intentId, payload),
                    new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists. This delete only
            // matters when the write or move failed, and its own errors are ignored.
            try { File.Delete(temporary); }
            catch { }
        }
    }

    /// <summary>
    /// Passes when there is no journal or the journal carries this intent. Otherwise another import
    /// owns recovery and this throws.
    /// </summary>
    private void EnsureTopologyImportJournalOwner(Guid intentId)
    {
        var journal = this.ReadTopologyImportJournalCore();
        if (journal is not null && journal.IntentId != intentId)
        {
            throw new RunnerProvisioningTopologyRecoveryRequiredException(
                $"Runner topology import {journal.IntentId} owns the pending recovery boundary.");
        }
    }

    private RunnerProvisioningTopologyImportJournal? ReadTopologyImportJournalCore()
    {
        var path = this.TopologyImportJournalPath();
        if (path is null || !File.Exists(path))
        {
            return null;
        }

        try
        {
            var journal = JsonSerializer.Deserialize<RunnerProvisioningTopologyImportJournal>(
                File.ReadAllText(path));
            // An empty IntentId is treated as unreadable. The JsonException thrown here is caught
            // below and rewrapped like any parse failure.
            return journal is null || journal.IntentId == Guid.Empty
                ? throw new JsonException("The topology import journal is empty.")
                : journal;
        }
        catch (Exception ex) when (
            ex is IOException or JsonException or UnauthorizedAccessException)
        {
            throw new RunnerProvisioningTopologyRecoveryRequiredException(
                "The runner topology import journal cannot be read. " +
                "Resolve it before changing runner topology.",
                ex);
        }
    }

    private void DeleteTopologyImportJournalCore()
    {
        var path = this.TopologyImportJournalPath();
        if (path is not null)
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Removes a recovery journal whose import intent was never persisted.
    /// </summary>
    internal void ClearDanglingTopologyImportJournal(
        IReadOnlySet<Guid> persistedIntentIds,
        bool topologyLeaseHeld = false)
    {
        // Callers already holding the lease from AcquireTopologyImportRecoveryLease pass true to
        // skip acquiring it again.
        if (!topologyLeaseHeld)
        {
            using var topologyLease = this.AcquireTopologyLease();
            this.ClearDanglingTopologyImportJournalCore(persistedIntentIds);
        }
        else
        {
            this.ClearDanglingTopologyImportJournalCore(persistedIntentIds);
        }
    }

    /// <summary>
    /// Example: the journal holds intent A and the persisted set is {B}, so the journal is deleted.
    /// If the set contains A, the journal is kept for recovery.
    /// </summary>
    private void ClearDanglingTopologyImportJournalCore(IReadOnlySet<Guid> persistedIntentIds)
    {
        var journal = this.ReadTopologyImportJournalCore();
        if (journal is not null && !persistedIntentIds.Contains(journal.IntentId))
        {
            this.DeleteTopologyImportJournalCore();
        }
    }

    /// <summary>
    /// Exposes the durable settings-write boundary for Admin import reconciliation.
    /// </summary>
    internal IDisposable AcquireTopologyImportRecoveryLease() =>
        (IDisposable?)this.AcquireTopologyLease() ?? NoopDisposable.Instance;

    private StagedPortableSettings CreateStagedPortableSettings(
        string? remoteProvisionerName,
        IReadOnlyList<string> allowedRemoteVmNames,
        IReadOnlyList<RunnerProvisioningTargetRequest>? targets,
        long? expectedRevision,
        RunnerProvisioningTopologySnapshot snapshot,
        RunnerProvisioningFileLease? topologyLease)
    {
        // A null expected revision skips the check and stages against the snapshot's revision.
        if (expectedRevision is { } expected)
        {
            if (expected != snapshot.Revision)
            {
                throw new RunnerProvisioningTopologyConflictException(
                    expected, snapshot.Revision);
            }
        }

        // Null targets keep the snapshot's targets, which were already normalized when loaded.
        var normalizedTargets = targets is null
            ? snapshot.Targets.ToList()
            : NormalizePortableTargets(targets);
        ValidatePortableSettings(remoteProvisionerName, allowedRemoteVmNames, normalizedTargets);
        var normalizedProvisioner = string.IsNullOrWhiteSpace(remoteProvisionerName)
            ? null
            : remoteProvisionerName.Trim();
        // Example: [" vm1 ", "VM1", ""] becomes ["vm1"]. Blanks are dropped, names are trimmed,
        // the first spelling wins among case-insensitive duplicates, and the result is sorted.
        var normalizedVmNames = allowedRemoteVmNames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var path = this.PortableSettingsPath();
        // Without a data directory, staging carries no paths, and Commit only checks the revision
        // and applies the values in memory.
        if (path is null)
        {
            return new StagedPortableSettings(
                this,
                normalizedProvisioner,
                normalizedVmNames,
                normalizedTargets,
                snapshot.Revision,
                null,
                null,
                topologyLease);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The staged file is written with the snapshot revision plus one, next to the destination,
        // and stays unused until Commit.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(
                new RunnerProvisioningPortableSettings(
                    normalizedProvisioner, normalizedVmNames, normalizedTargets,
                    snapshot.Revision + 1),
                new JsonSerializerOptions { WriteIndented = true }));
            return new StagedPortableSettings(
                this,
                normalizedProvisioner,
                normalizedVmNames,
                normalizedTargets,
                snapshot.Revision,
                temporary,
                path,
                topologyLease);
        }
        catch
        {
            // A failed write deletes any partial temporary file before rethrowing. The caller
            // still owns the lease and releases it.
            try { File.Delete(temporary); } catch { }
            throw;
        }
    }

    private sealed class NoopDisposable : IDisposable
    {
        public static readonly NoopDisposable Instance = new();
        public void Dispose() { }
    }

    /// <summary>
    /// Owns the topology lease from BeginTopologyUpdate until Stage passes it on or Dispose
    /// releases it.
    /// </summary>
    internal sealed class RunnerProvisioningTopologyUpdate : IDisposable
    {
        private readonly RunnerProvisioningOptions owner;
        private RunnerProvisioningFileLease? topologyLease;

        internal RunnerProvisioningTopologyUpdate(
            RunnerProvisioningOptions owner,
            RunnerProvisioningTopologySnapshot snapshot,
            RunnerProvisioningFileLease? topologyLease)
        {
            this.owner = owner;
            this.Snapshot = snapshot;
            this.topologyLease = topologyLease;
        }

        public RunnerProvisioningTopologySnapshot Snapshot { get; }

        public RunnerProvisioningOptions.StagedPortableSettings Stage(
            string? remoteProvisionerName,
            IReadOnlyList<string> allowedRemoteVmNames,
            IReadOnlyList<RunnerProvisioningTargetRequest>? targets = null,
            long? expectedRevision = null)
        {
            // Takes the lease out atomically, so one staged object at most receives it. A second
            // Stage call or a later Dispose sees null.
            var lease = Interlocked.Exchange(ref this.topologyLease, null);
            try
            {
                return this.owner.CreateStagedPortableSettings(
                    remoteProvisionerName,
                    allowedRemoteVmNames,
                    targets,
                    expectedRevision,
                    this.Snapshot,
                    lease);
            }
            catch
            {
                // If staging fails, the lease taken above is released here, because the update no
                // longer holds it.
                lease?.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref this.topologyLease, null)?.Dispose();
        }
    }

    /// <summary>
    /// Holds validated, normalized values, the revision they were staged against, optional
    /// temporary and destination paths, the lease, and the state of an optional import journal.
    /// </summary>
    internal sealed class StagedPortableSettings : IDisposable
    {
        private readonly RunnerProvisioningOptions _owner;
        internal readonly string? RemoteProvisionerName;
        internal readonly IReadOnlyList<string> AllowedRemoteVmNames;
        internal readonly IReadOnlyList<RunnerProvisioningTargetRequest> Targets;
        /// <summary>
        /// The revision the staged values were built on. Commit writes this value plus one.
        /// </summary>
        internal readonly long ExpectedRevision;
        internal readonly string? TemporaryPath;
        internal readonly string? DestinationPath;
        private RunnerProvisioningFileLease? topologyLease;
        private bool _committed;
        /// <summary>
        /// Set once ArmCommittedImportRecovery has written a journal for this staging, and cleared
        /// when recovery completes or the journal is discarded.
        /// </summary>
        private Guid? topologyImportIntentId;
        private bool topologyImportDatabaseCommitted;

        internal StagedPortableSettings(
            RunnerProvisioningOptions owner,
            string? remoteProvisionerName,
            IReadOnlyList<string> allowedRemoteVmNames,
            IReadOnlyList<RunnerProvisioningTargetRequest> targets,
            long expectedRevision,
            string? temporaryPath,
            string? destinationPath,
            RunnerProvisioningFileLease? topologyLease)
        {
            _owner = owner;
            RemoteProvisionerName = remoteProvisionerName;
            AllowedRemoteVmNames = allowedRemoteVmNames;
            Targets = targets;
            ExpectedRevision = expectedRevision;
            TemporaryPath = temporaryPath;
            DestinationPath = destinationPath;
            this.topologyLease = topologyLease;
        }

        public void Commit()
        {
            // Repeated calls after a successful commit do nothing.
            if (_committed)
            {
                return;
            }

            try
            {
                _owner.CommitPortableSettings(this);
                _committed = true;
            }
            finally
            {
                // The lease is released whether or not the commit succeeded, so the staged object
                // holds no lease after any Commit call.
                this.ReleaseTopologyLease();
            }
        }

        internal bool UsesDurableTopology => this.DestinationPath is not null;

        /// <summary>
        /// Records the staged values and expected revision in the journal so
        /// RecoverCommittedTopologyImport can replay them if the file commit does not happen. It is
        /// allowed only once per staging and only with a data directory.
        /// </summary>
        internal RunnerProvisioningTopologyImportPayload ArmCommittedImportRecovery(Guid intentId)
        {
            if (this.DestinationPath is null)
            {
                throw new InvalidOperationException(
                    "A runner topology import recovery record requires a durable topology directory.");
            }

            if (this.topologyImportIntentId.HasValue)
            {
                throw new InvalidOperationException(
                    "The staged runner topology already owns an import recovery record.");
            }

            var journalPayload = new RunnerProvisioningTopologyImportPayload(
                this.ExpectedRevision,
                this.RemoteProvisionerName,
                this.AllowedRemoteVmNames,
                this.Targets);
            this._owner.WriteTopologyImportJournal(intentId, journalPayload);
            this.topologyImportIntentId = intentId;
            return journalPayload;
        }

        internal void MarkTopologyImportDatabaseCommitted()
        {
            if (!this.topologyImportIntentId.HasValue)
            {
                throw new InvalidOperationException(
                    "The staged topology has no import recovery record.");
            }

            // Once set, Dispose keeps the journal even if the file commit never happened, leaving
            // it for recovery.
            this.topologyImportDatabaseCommitted = true;
        }

        internal void CompleteTopologyImportRecovery()
        {
            // Clearing is allowed only after both arming and a successful Commit, so a journal for
            // an unfinished import is never removed here.
            if (!this.topologyImportIntentId.HasValue || !this._committed)
            {
                throw new InvalidOperationException(
                    "The staged topology has not completed its import recovery boundary.");
            }

            this._owner.ClearCompletedTopologyImportJournal(this.topologyImportIntentId.Value);
            this.topologyImportIntentId = null;
        }

        public void Dispose()
        {
            // After a commit the temporary file has already been moved, so deleting it applies
            // only to uncommitted staging.
            if (!_committed && TemporaryPath is not null)
            {
                try { File.Delete(TemporaryPath); }
                catch { }
            }

            // The journal is discarded only when neither the settings file nor the database side
            // committed, so there is nothing to recover.
            if (!_committed
                && !this.topologyImportDatabaseCommitted
                && this.topologyImportIntentId.HasValue)
            {
                try { this._owner.DiscardUncommittedTopologyImportJournal(this.topologyImportIntentId.Value); }
                catch { }
                this.topologyImportIntentId = null;
            }

            this.ReleaseTopologyLease();
        }

        private void ReleaseTopologyLease()
        {
            Interlocked.Exchange(ref this.topologyLease, null)?.Dispose();
        }
    }

    /// <summary>
    /// Takes the lease itself, because Commit has already released the staged lease by the time
    /// this runs.
    /// </summary>
    internal void ClearCompletedTopologyImportJournal(Guid intentId)
    {
        using var topologyLease = this.AcquireTopologyLease();
        this.EnsureTopologyImportJournalOwner(intentId);
        this.DeleteTopologyImportJournalCore();
    }

    /// <summary>
    /// Does not acquire the lease itself.
    /// </summary>
    internal void DiscardUncommittedTopologyImportJournal(Guid intentId)
    {
        this.EnsureTopologyImportJournalOwner(intentId);
        this.DeleteTopologyImportJournalCore();
    }

    internal bool RecoverCommittedTopologyImport(
        Guid intentId,
        RunnerProvisioningTopologyImportPayload payload)
    {
        // Recovery bypasses the pending-journal check that would otherwise reject it, but still
        // requires the journal to belong to this intent.
        using var update = this.BeginTopologyUpdate(allowPendingImportRecovery: true);
        this.EnsureTopologyImportJournalOwner(intentId);
        var snapshot = update.Snapshot;
        // Example with expected revision 7. A snapshot at 8 that matches the payload is already
        // applied and returns false. A snapshot at 7 is staged and committed to 8 and returns
        // true. Any other state throws.
        if (snapshot.Revision == payload.ExpectedRevision + 1
            && TopologyEquivalent(snapshot, payload))
        {
            return false;
        }

        if (snapshot.Revision != payload.ExpectedRevision)
        {
            throw new RunnerProvisioningTopologyRecoveryRequiredException(
                $"Runner topology import {intentId} cannot be recovered because the active " +
                $"revision is {snapshot.Revision}, not {payload.ExpectedRevision}.");
        }

        // Stage takes the lease from the update, so disposing the update afterwards releases
        // nothing.
        using var staged = update.Stage(
            payload.RemoteProvisionerName,
            payload.AllowedRemoteVmNames,
            payload.Targets,
            payload.ExpectedRevision);
        staged.Commit();
        return true;
    }

    private static bool TopologyEquivalent(
        RunnerProvisioningTopologySnapshot snapshot,
        RunnerProvisioningTopologyImportPayload payload)
    {
        return string.Equals(
            CanonicalizeTopology(
                snapshot.RemoteProvisionerName,
                snapshot.AllowedRemoteVmNames,
                snapshot.Targets),
            CanonicalizeTopology(
                payload.RemoteProvisionerName,
                payload.AllowedRemoteVmNames,
                payload.Targets),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Builds comparable JSON: the provisioner is trimmed, VM names and targets are sorted
    /// case-insensitively, labels are sorted by key, pipeline ids are sorted, and null labels or
    /// ids count as empty.
    /// </summary>
    private static string CanonicalizeTopology(
        string? remoteProvisionerName,
        IReadOnlyList<string> allowedRemoteVmNames,
        IReadOnlyList<RunnerProvisioningTargetRequest> targets)
    {
        return JsonSerializer.Serialize(new
        {
            RemoteProvisionerName = remoteProvisionerName?.Trim(),
            AllowedRemoteVmNames = allowedRemoteVmNames.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList(),
            Targets = targets.Select(target =>
                    new
                    {
                        target.VmName,
                        target.RunnerName,
                        target.OperatingSystem,
                        target.Slots,
                        target.Description,
                        Labels = (target.Labels ?? new Dictionary<string, string>())
                            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                            .Select(pair => new { pair.Key, pair.Value })
                            .ToList(),
                        target.WorkRoot,
                        AllowedPipelineIds = (target.AllowedPipelineIds ?? [])
                            .OrderBy(id => id)
                            .ToList(),
                        target.GuestUser,
                        target.BuildMaxCpu,
                        target.VmCpuCount,
                        target.VmMemoryMiB
                    })
                .OrderBy(target => target.VmName, StringComparer.OrdinalIgnoreCase)
                .ToList()
        });
    }

    private void LoadPortableSettingsCore()
    {
        var path = this.PortableSettingsPath();
        if (path is null || !File.Exists(path))
        {
            return;
        }

        // A missing or null file leaves the current values in place. A file that fails validation
        // throws instead of being partly applied.
        var settings = JsonSerializer.Deserialize<RunnerProvisioningPortableSettings>(File.ReadAllText(path));
        if (settings is null)
        {
            return;
        }

        var normalizedTargets = NormalizePortableTargets(
            settings.Targets ?? Array.Empty<RunnerProvisioningTargetRequest>());
        ValidatePortableSettings(
            settings.RemoteProvisionerName,
            settings.AllowedRemoteVmNames,
            normalizedTargets);
        this.ApplyPortableSettings(
            settings.RemoteProvisionerName,
            settings.AllowedRemoteVmNames.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            normalizedTargets,
            Math.Max(0L, settings.Revision));
    }

    private static void ValidatePortableSettings(
        string? remoteProvisionerName,
        IReadOnlyList<string> allowedRemoteVmNames,
        IReadOnlyList<RunnerProvisioningTargetRequest> targets)
    {
        var hasProvisioner = !string.IsNullOrWhiteSpace(remoteProvisionerName);
        var normalizedVmNames = allowedRemoteVmNames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var hasAllowlist = normalizedVmNames.Count > 0;
        // Example: a provisioner with an empty allowlist, or VM names with no provisioner, both
        // throw. Either both are set or neither is.
        if (hasProvisioner != hasAllowlist)
        {
            throw new InvalidOperationException(
                "Remote provisioner name and at least one allowed VM name must be configured together.");
        }

        if (hasProvisioner)
        {
            ValidatePortableIdentifier(remoteProvisionerName!.Trim(), "Remote provisioner name");
        }

        foreach (var vmName in normalizedVmNames)
        {
            ValidatePortableIdentifier(vmName, "Allowed VM name");
        }

        // Without a provisioner, the target list must be empty.
        if (!hasProvisioner && targets.Count > 0)
        {
            throw new InvalidOperationException("Runner targets require a configured remote provisioner.");
        }

        var allowedVmNames = normalizedVmNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var target in targets)
        {
            // Each target's VmName must match a trimmed allowlist entry, ignoring case.
            if (!allowedVmNames.Contains(target.VmName))
            {
                throw new InvalidOperationException(
                    $"Runner target VM '{target.VmName}' is not present in the remote VM allowlist.");
            }
        }
    }

    private static List<RunnerProvisioningTargetRequest> NormalizePortableTargets(
        IReadOnlyList<RunnerProvisioningTargetRequest> targets)
    {
        // Each target is normalized by the service before sorting, and the result is in VmName
        // order.
        var normalized = targets
            .Select(RunnerProvisioningService.NormalizeTargetForStorage)
            .OrderBy(target => target.VmName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Example: "mac1" and "MAC1" count as the same VM, so the distinct count is one less than
        // the list count and this throws.
        if (normalized.Select(target => target.VmName).Distinct(StringComparer.OrdinalIgnoreCase).Count()
            != normalized.Count)
        {
            throw new InvalidOperationException("Runner provisioning VM names must be unique.");
        }

        if (normalized.Select(target => target.RunnerName).Distinct(StringComparer.OrdinalIgnoreCase).Count()
            != normalized.Count)
        {
            throw new InvalidOperationException("Runner provisioning runner names must be unique.");
        }

        return normalized;
    }

    private static void ValidatePortableIdentifier(string value, string name)
    {
        // Example: "build-01.mac" passes. ".vm", "a..b", an empty string and any 65-character name
        // all fail.
        if (value.Length > 64
            || !System.Text.RegularExpressions.Regex.IsMatch(
                value, "^[A-Za-z0-9][A-Za-z0-9._-]*$",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant)
            || value.Contains("..", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"{name} must be 1-64 ASCII letters, numbers, dots, underscores, or hyphens and cannot contain '..'.");
        }
    }

    /// <summary>
    /// These plain bound settings have no part in the lease, revision or journal logic.
    /// </summary>
    public string PrlctlPath { get; set; } = "prlctl";
    public int CommandTimeoutSeconds { get; set; } = 1800;
    public int RunnerOnlineTimeoutSeconds { get; set; } = 90;

    public bool AllowInsecureRunnerTransport { get; set; }

    public string? TrustedCaCertificatePath { get; set; }
}
