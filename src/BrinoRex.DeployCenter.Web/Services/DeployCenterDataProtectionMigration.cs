/*
 * Moves stored secrets onto the current Data Protection key ring when they were protected under an
 * earlier application name. CreateLegacyProtectors builds one protector pair for each candidate
 * earlier name. The names come from fixed values, configuration and recent release folders, and
 * every pair reads the same key directory. MigrateAsync loads every row that holds a secret and
 * leaves alone values the stable protectors can already read. It re-encrypts the rest with the
 * first legacy pair that reads them and saves once at the end. A value that no protector can read
 * throws, so nothing is saved.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Storage;

namespace BrinoRex.DeployCenter.Web.Services;

/// <summary>
/// Holds the two protectors built from one legacy provider: one for the environment-secret purpose,
/// one for the store-credential purpose.
/// </summary>
public sealed record DeployCenterLegacyDataProtection(
    ISecretCipher Secrets,
    StoreSecretsEncryption StoreSecrets);

internal static class DeployCenterDataProtection
{
    internal const string ApplicationName = "BrinoRex.DeployCenter";
    private const string WorkdeskHostLegacyApplicationName = "Workdesk-Prod";

    internal static IReadOnlyList<DeployCenterLegacyDataProtection> CreateLegacyProtectors(
        DirectoryInfo keysDirectory,
        IConfiguration configuration,
        IWebHostEnvironment environment,
        string dataDirectory)
    {
        // The set compares ordinally, so duplicate names collapse to one provider; the content
        // root, the base directory and one fixed earlier name are always candidates.
        var names = new HashSet<string>(StringComparer.Ordinal)
        {
            environment.ContentRootPath,
            AppContext.BaseDirectory,
            WorkdeskHostLegacyApplicationName
        };

        // Each configured entry is resolved as a path against the content root, e.g. "old" with
        // content root "/srv/app" becomes "/srv/app/old"; blank entries are skipped and a missing
        // section adds nothing.
        foreach (var configured in configuration.GetSection("DeployCenter:DataProtection:LegacyApplicationNames")
                     .Get<string[]>() ?? [])
        {
            if (!string.IsNullOrWhiteSpace(configured))
                names.Add(Path.GetFullPath(configured, environment.ContentRootPath));
        }

        // Goes two levels up from the data directory, e.g. "/srv/dc/shared/data" gives "/srv/dc",
        // then looks for a "releases" folder there; with no such root the release scan is skipped.
        var layoutRoot = Directory.GetParent(Directory.GetParent(dataDirectory)?.FullName ?? string.Empty);
        var releasesDirectory = layoutRoot is null ? null : Path.Combine(layoutRoot.FullName, "releases");
        if (!string.IsNullOrWhiteSpace(releasesDirectory) && Directory.Exists(releasesDirectory))
        {
            // Only the 16 most recently written release folders are added, each with its "app"
            // subfolder when that exists.
            foreach (var release in Directory.GetDirectories(releasesDirectory)
                         .OrderByDescending(Directory.GetLastWriteTimeUtc)
                         .Take(16))
            {
                names.Add(release);
                var appDirectory = Path.Combine(release, "app");
                if (Directory.Exists(appDirectory))
                    names.Add(appDirectory);
            }
        }

        // The current ApplicationName is left out because the stable protectors already use it;
        // each other name gets its own provider over the shared key directory.
        return names
            .Where(name => !string.IsNullOrWhiteSpace(name) &&
                           !string.Equals(name, ApplicationName, StringComparison.Ordinal))
            .Select(name => DataProtectionProvider.Create(
                keysDirectory,
                builder => builder.SetApplicationName(name)))
            .Select(provider => new DeployCenterLegacyDataProtection(
                new DataProtectionSecretCipher(provider),
                new StoreSecretsEncryption(provider, configuration)))
            .ToList();
    }
}

public sealed class DeployCenterDataProtectionMigration
{
    private readonly IDbContextFactory<DeployCenterDbContext> _dbFactory;
    private readonly ISecretCipher _stableSecrets;
    private readonly StoreSecretsEncryption _stableStoreSecrets;
    private readonly IReadOnlyList<DeployCenterLegacyDataProtection> _legacyProtectors;

    public DeployCenterDataProtectionMigration(
        IDbContextFactory<DeployCenterDbContext> dbFactory,
        ISecretCipher stableSecrets,
        StoreSecretsEncryption stableStoreSecrets,
        IReadOnlyList<DeployCenterLegacyDataProtection> legacyProtectors)
    {
        _dbFactory = dbFactory;
        _stableSecrets = stableSecrets;
        _stableStoreSecrets = stableStoreSecrets;
        _legacyProtectors = legacyProtectors;
    }

    public async Task MigrateAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var changed = false;

        // Rows are loaded with tracking, so the replace callbacks change entities in place and one
        // SaveChangesAsync writes every change.
        foreach (var secret in await db.EnvironmentSecrets.ToListAsync(ct).ConfigureAwait(false))
            changed |= ReprotectSecret(value => secret.CipherText = value, secret.CipherText);

        foreach (var trigger in await db.PipelineTriggers.ToListAsync(ct).ConfigureAwait(false))
        {
            if (!string.IsNullOrWhiteSpace(trigger.SecretCipher))
                changed |= ReprotectSecret(value => trigger.SecretCipher = value, trigger.SecretCipher);
        }

        foreach (var channel in await db.NotificationChannels.ToListAsync(ct).ConfigureAwait(false))
        {
            if (!string.IsNullOrWhiteSpace(channel.SecretCipher))
                changed |= ReprotectSecret(value => channel.SecretCipher = value, channel.SecretCipher);
        }

        foreach (var credentials in await db.StoreAccountCredentials.ToListAsync(ct).ConfigureAwait(false))
        {
            changed |= ReprotectStoreSecret(
                value => credentials.ApplePrivateKeyPemEncrypted = value,
                credentials.ApplePrivateKeyPemEncrypted);
            changed |= ReprotectStoreSecret(
                value => credentials.GoogleServiceAccountJsonEncrypted = value,
                credentials.GoogleServiceAccountJsonEncrypted);
            changed |= ReprotectStoreSecret(
                value => credentials.MicrosoftClientSecretEncrypted = value,
                credentials.MicrosoftClientSecretEncrypted);
        }

        // Saving only when something changed leaves the database untouched when every value
        // already decrypts with the stable ring.
        if (changed)
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false when the stable cipher already reads the value. Otherwise it tries the legacy
    /// protectors in list order, re-protects the first plaintext it gets with the stable cipher
    /// through replace, and returns true. If none succeeds it throws, which ends MigrateAsync
    /// before any save.
    /// </summary>
    private bool ReprotectSecret(Action<string> replace, string ciphertext)
    {
        if (TryUnprotect(_stableSecrets, ciphertext, out _))
            return false;

        foreach (var legacy in _legacyProtectors)
        {
            if (!TryUnprotect(legacy.Secrets, ciphertext, out var plaintext))
                continue;

            replace(_stableSecrets.Protect(plaintext!));
            return true;
        }

        throw new InvalidOperationException(
            "Deploy Center contains protected data that cannot be decrypted with the persistent key ring.");
    }

    private bool ReprotectStoreSecret(Action<string> replace, string ciphertext)
    {
        // Blank store values hold nothing to migrate and return false without calling any cipher.
        if (string.IsNullOrWhiteSpace(ciphertext) || TryUnprotect(_stableStoreSecrets, ciphertext, out _))
            return false;

        foreach (var legacy in _legacyProtectors)
        {
            if (!TryUnprotect(legacy.StoreSecrets, ciphertext, out var plaintext))
                continue;

            replace(_stableStoreSecrets.Encrypt(plaintext!));
            return true;
        }

        throw new InvalidOperationException(
            "Deploy Center contains protected store credentials that cannot be decrypted with the persistent key ring.");
    }

    /// <summary>
    /// Any exception from Unprotect means this key ring cannot read the value, so the caller moves
    /// on to the next candidate.
    /// </summary>
    private static bool TryUnprotect(ISecretCipher cipher, string ciphertext, out string? plaintext)
    {
        try
        {
            plaintext = cipher.Unprotect(ciphertext);
            return true;
        }
        catch
        {
            plaintext = null;
            return false;
        }
    }

    /// <summary>
    /// Works like the overload above, for the store-credential cipher, whose Decrypt wraps failures
    /// in InvalidOperationException.
    /// </summary>
    private static bool TryUnprotect(StoreSecretsEncryption cipher, string ciphertext, out string? plaintext)
    {
        try
        {
            plaintext = cipher.Decrypt(ciphertext);
            return true;
        }
        catch
        {
            plaintext = null;
            return false;
        }
    }
}
