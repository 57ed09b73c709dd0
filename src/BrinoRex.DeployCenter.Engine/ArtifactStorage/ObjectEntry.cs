/*
 * One listed object: its full key, size in bytes and last modification time.
 */
namespace BrinoRex.DeployCenter.Engine.ArtifactStorage;

public sealed record ObjectEntry(string Key, long Size, DateTimeOffset LastModified);
