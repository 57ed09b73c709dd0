namespace BrinoRex.DeployCenter.Engine.ArtifactStorage;

/// <summary>A direct upload target handed to a runner (e.g. a presigned S3 PUT).</summary>
public sealed record PresignedUpload(string Url, string Method, IReadOnlyDictionary<string, string> Headers, string Key);
