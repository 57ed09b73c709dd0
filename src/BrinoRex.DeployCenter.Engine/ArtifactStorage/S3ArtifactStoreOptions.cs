/*
 * Settings for S3ArtifactStore: key prefix, presigned URL lifetime and a default per-file limit of
 * 1 GiB.
 */
namespace BrinoRex.DeployCenter.Engine.ArtifactStorage;

public sealed class S3ArtifactStoreOptions
{
    public string Prefix { get; set; } = "artifacts";
    public TimeSpan PresignTtl { get; set; } = TimeSpan.FromMinutes(15);
    public long MaxFileBytes { get; set; } = 1L * 1024 * 1024 * 1024;
}
