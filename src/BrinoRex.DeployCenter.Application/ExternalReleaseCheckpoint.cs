namespace BrinoRex.DeployCenter.Application;

/// <summary>A step's report of where a build stands in an outside store.</summary>
/// <param name="Provider">Store: apple/appleappstore, google/googleplay, microsoft/microsoftstore.</param>
/// <param name="Platform">Device platform of the build (ios, android, windows, ...).</param>
public sealed record ExternalReleaseCheckpoint(
    string Provider,
    string Platform,
    string ApplicationIdentifier,
    string ExternalReleaseId,
    ExternalReleaseCheckpointState State,
    string? DisplayVersion = null,
    string? BuildNumber = null);
