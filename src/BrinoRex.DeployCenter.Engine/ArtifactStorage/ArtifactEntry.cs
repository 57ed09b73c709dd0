namespace BrinoRex.DeployCenter.Engine.ArtifactStorage;

/// <summary>One stored artifact of a job in a deployment execution.</summary>
public sealed record ArtifactEntry(string Name, long SizeBytes, DateTimeOffset ModifiedAt, string JobKey);
