namespace BrinoRex.DeployCenter.Web.Services;

/// <summary>
/// Artifact storage backend selection, bound from the <c>Artifacts</c>
/// configuration section. <see cref="S3BackendConfig.SecretKeyProtected"/>
/// is decrypted when the S3 settings are resolved.
/// </summary>
public sealed class ArtifactBackendOptions
{
    public const string FileSystemBackend = "filesystem";
    public const string S3Backend = "s3";

    /// <summary><c>filesystem</c> or <c>s3</c>.</summary>
    public string Backend { get; set; } = FileSystemBackend;

    public S3BackendConfig S3 { get; set; } = new();

    public bool IsS3 => string.Equals(Backend?.Trim(), S3Backend, StringComparison.OrdinalIgnoreCase);
}

public sealed class S3BackendConfig
{
    public string? Endpoint { get; set; }
    public string? Region { get; set; }
    public string? Bucket { get; set; }
    public string Prefix { get; set; } = "artifacts";
    public string? AccessKey { get; set; }
    /// <summary>Protected secret key, decrypted with the secret cipher.</summary>
    public string? SecretKeyProtected { get; set; }
    /// <summary>
    /// Plain secret key, used only when <see cref="SecretKeyProtected"/> is not set.
    /// </summary>
    public string? SecretKey { get; set; }
    public bool ForcePathStyle { get; set; } = true;
    /// <summary>Presigned URL lifetime for direct browser↔S3 transfers (minutes).</summary>
    public int PresignTtlMinutes { get; set; } = 15;
}
