namespace BrinoRex.DeployCenter.Engine.ArtifactStorage;

/// <summary>Bound from <c>Artifacts</c>. A relative <see cref="Root"/> lives under the data directory.</summary>
public sealed class ArtifactStoreOptions
{
    public string Root { get; set; } = "artifacts";

    /// <summary>Artifacts of an execution are removed this many days after they were last written; 0 keeps them.</summary>
    public double RetentionDays { get; set; } = 30;

    /// <summary>Upper bound for one stored file.</summary>
    public long MaxFileBytes { get; set; } = 1L * 1024 * 1024 * 1024;
}
