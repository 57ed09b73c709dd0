/*
 * Decides whether persistent state can be used and publishes the answer as a snapshot. VerifyAsync
 * round-trips a probe through both ciphers, checks that the database answers, and decrypts every
 * stored secret and store credential. Any exception sets the snapshot to unavailable instead of
 * reaching the caller. DeployCenterWorkerReadinessGate reads that snapshot when hosted services
 * start and throws unless it is ready, so VerifyAsync must have succeeded before then.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Storage;

namespace BrinoRex.DeployCenter.Web.Services;

public sealed record DeployCenterReadinessSnapshot(bool IsReady, string Status);

public sealed class DeployCenterReadiness
{
    private readonly IDbContextFactory<DeployCenterDbContext> _dbFactory;
    private readonly ISecretCipher _secretCipher;
    private readonly StoreSecretsEncryption _storeEncryption;
    private const string ProbeValue = "deploycenter-readiness-probe";
    /// <summary>
    /// Marked volatile because VerifyAsync and MarkUnavailable write it while other threads may
    /// read Snapshot; it starts not ready, so nothing counts as ready before the first check.
    /// </summary>
    private volatile DeployCenterReadinessSnapshot _snapshot =
        new(false, "initializing");

    public DeployCenterReadiness(
        IDbContextFactory<DeployCenterDbContext> dbFactory,
        ISecretCipher secretCipher,
        StoreSecretsEncryption storeEncryption)
    {
        _dbFactory = dbFactory;
        _secretCipher = secretCipher;
        _storeEncryption = storeEncryption;
    }

    public DeployCenterReadinessSnapshot Snapshot => _snapshot;

    public void MarkUnavailable() =>
        _snapshot = new(false, "storage-or-encryption-unavailable");

    public async Task<DeployCenterReadinessSnapshot> VerifyAsync(CancellationToken ct = default)
    {
        try
        {
            // Round-trips a fixed probe through each cipher first, so a key ring that cannot
            // encrypt or decrypt fails before the database is touched.
            var protectedWithPurpose = _secretCipher.Protect(ProbeValue);
            if (!string.Equals(_secretCipher.Unprotect(protectedWithPurpose), ProbeValue, StringComparison.Ordinal))
                throw new InvalidOperationException("Deploy Center secret encryption probe did not round-trip.");

            var protectedStore = _storeEncryption.Encrypt(ProbeValue);
            if (!string.Equals(_storeEncryption.Decrypt(protectedStore), ProbeValue, StringComparison.Ordinal))
                throw new InvalidOperationException("Deploy Center store encryption probe did not round-trip.");

            await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
            // A trivial query confirms the connection works.
            await db.Database.ExecuteSqlRawAsync("SELECT 1;", ct).ConfigureAwait(false);

            // Every stored secret is decrypted and the plaintext discarded; one unreadable value
            // throws and fails the whole check.
            var secrets = await db.EnvironmentSecrets.AsNoTracking().ToListAsync(ct).ConfigureAwait(false);
            foreach (var secret in secrets)
                _secretCipher.Unprotect(secret.CipherText);

            var triggers = await db.PipelineTriggers.AsNoTracking().ToListAsync(ct).ConfigureAwait(false);
            foreach (var trigger in triggers)
            {
                if (!string.IsNullOrWhiteSpace(trigger.SecretCipher))
                    _secretCipher.Unprotect(trigger.SecretCipher);
            }

            var channels = await db.NotificationChannels.AsNoTracking().ToListAsync(ct).ConfigureAwait(false);
            foreach (var channel in channels)
            {
                if (!string.IsNullOrWhiteSpace(channel.SecretCipher))
                    _secretCipher.Unprotect(channel.SecretCipher);
            }

            var storeCredentials = await db.StoreAccountCredentials.AsNoTracking().ToListAsync(ct).ConfigureAwait(false);
            foreach (var credentials in storeCredentials)
            {
                ValidateStoreSecret(credentials.ApplePrivateKeyPemEncrypted);
                ValidateStoreSecret(credentials.GoogleServiceAccountJsonEncrypted);
                ValidateStoreSecret(credentials.MicrosoftClientSecretEncrypted);
            }

            var healthy = new DeployCenterReadinessSnapshot(true, "healthy");
            _snapshot = healthy;
            return healthy;
        }
        catch
        {
            // Every failure, cancellation included, ends in the not-ready snapshot rather than an
            // exception to the caller.
            MarkUnavailable();
            return Snapshot;
        }
    }

    /// <summary>
    /// Skips blank columns, then decrypts only to prove the value is readable; the result is not
    /// used.
    /// </summary>
    private void ValidateStoreSecret(string ciphertext)
    {
        if (string.IsNullOrWhiteSpace(ciphertext))
            return;
        _storeEncryption.Decrypt(ciphertext);
    }
}

/// <summary>
/// Runs as a hosted service whose StartAsync throws when the shared readiness snapshot is not
/// ready.
/// </summary>
public sealed class DeployCenterWorkerReadinessGate : IHostedService
{
    private readonly DeployCenterReadiness _readiness;
    private readonly ILogger<DeployCenterWorkerReadinessGate> _logger;

    public DeployCenterWorkerReadinessGate(
        DeployCenterReadiness readiness,
        ILogger<DeployCenterWorkerReadinessGate> logger)
    {
        _readiness = readiness;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The snapshot is read only at start; later changes to readiness do not affect this gate.
        if (_readiness.Snapshot.IsReady)
            return Task.CompletedTask;

        _logger.LogCritical(
            "[Storage] Deploy Center workers were not started because readiness is {Status}.",
            _readiness.Snapshot.Status);
        // Throwing from StartAsync fails host startup, so background work does not run against
        // unreadable state.
        throw new InvalidOperationException("Deploy Center persistent state is not ready for background execution.");
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
