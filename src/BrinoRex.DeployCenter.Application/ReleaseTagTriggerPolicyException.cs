namespace BrinoRex.DeployCenter.Application;

/// <summary>Thrown when a trigger for a release tag is refused by the release-tag policy.</summary>
public sealed class ReleaseTagTriggerPolicyException(string message) : Exception(message);
