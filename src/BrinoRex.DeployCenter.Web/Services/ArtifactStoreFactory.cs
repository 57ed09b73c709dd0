/*
 * Picks the artifact store from configuration. When the backend option names s3 (trimmed,
 * case-insensitive), it resolves and checks the S3 settings, builds an object store, and wraps it
 * in an S3 artifact store. Any other backend value gets the filesystem store. ResolveS3Settings is
 * public, so it can also be called on its own to check and normalize S3 configuration.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Engine.ArtifactStorage;

namespace BrinoRex.DeployCenter.Web.Services;

/// <summary>
/// Builds the configured <see cref="IArtifactStore"/> from
/// <see cref="ArtifactBackendOptions"/> + file options. Default is
/// <see cref="FileSystemArtifactStore"/>.
/// </summary>
public static class ArtifactStoreFactory
{
    public static IArtifactStore Create(
        ArtifactBackendOptions backend,
        ArtifactStoreOptions fileOptions,
        ILoggerFactory loggerFactory,
        ISecretCipher secretCipher,
        Func<S3ObjectStoreSettings, IObjectStore>? objectStoreFactory = null)
    {
        if (backend.IsS3)
        {
            var settings = ResolveS3Settings(backend.S3, secretCipher);
            // The optional factory lets callers supply their own object store; without it, an
            // AwsS3ObjectStore is built from the resolved settings.
            var objectStore = (objectStoreFactory ?? (s => new AwsS3ObjectStore(s)))(settings);
            // The presign lifetime is clamped to at least one minute, so a configured 0 or -5
            // becomes 1 minute.
            var s3Options = new S3ArtifactStoreOptions
            {
                Prefix = backend.S3.Prefix,
                PresignTtl = TimeSpan.FromMinutes(Math.Max(1, backend.S3.PresignTtlMinutes)),
            };
            return new S3ArtifactStore(objectStore, s3Options);
        }

        return new FileSystemArtifactStore(fileOptions, loggerFactory.CreateLogger<FileSystemArtifactStore>());
    }

    /// <summary>Resolve configured S3 credentials, decrypting the protected secret.</summary>
    public static S3ObjectStoreSettings ResolveS3Settings(S3BackendConfig config, ISecretCipher secretCipher)
    {
        // Only the bucket is mandatory; endpoint, region and keys may be absent.
        if (string.IsNullOrWhiteSpace(config.Bucket))
            throw new InvalidOperationException(
                "Artifacts:S3:Bucket is required when Artifacts:Backend is 's3'.");

        // The protected secret wins whenever it is set; the plain SecretKey is used only
        // otherwise, and may itself be null.
        var secret = !string.IsNullOrWhiteSpace(config.SecretKeyProtected)
            ? secretCipher.Unprotect(config.SecretKeyProtected)
            : config.SecretKey;

        // Blank optional values become null and the rest are trimmed, so whitespace-only settings
        // count as unset.
        return new S3ObjectStoreSettings(
            Endpoint: string.IsNullOrWhiteSpace(config.Endpoint) ? null : config.Endpoint.Trim(),
            Region: string.IsNullOrWhiteSpace(config.Region) ? null : config.Region.Trim(),
            Bucket: config.Bucket.Trim(),
            ForcePathStyle: config.ForcePathStyle,
            AccessKey: string.IsNullOrWhiteSpace(config.AccessKey) ? null : config.AccessKey.Trim(),
            SecretKey: secret);
    }
}
