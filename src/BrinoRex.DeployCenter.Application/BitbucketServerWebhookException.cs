namespace BrinoRex.DeployCenter.Application;

/// <summary>A provider webhook synchronization failure whose message is safe to show and store (no URL or credential).</summary>
public sealed class BitbucketServerWebhookException(string message) : Exception(message);
