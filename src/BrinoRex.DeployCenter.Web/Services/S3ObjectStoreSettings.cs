namespace BrinoRex.DeployCenter.Web.Services;

/// <summary>Resolved connection settings for an S3-compatible object store.</summary>
public sealed record S3ObjectStoreSettings(
    string? Endpoint,
    string? Region,
    string Bucket,
    bool ForcePathStyle,
    string? AccessKey,
    string? SecretKey);
