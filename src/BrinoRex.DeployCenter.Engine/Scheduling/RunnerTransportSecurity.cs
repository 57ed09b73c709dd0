namespace BrinoRex.DeployCenter.Engine.Scheduling;

/// <summary>
/// The server-set capability <c>transport.security</c> records whether the runner reached the server over
/// HTTPS (<c>RunnerAuthentication.ApplyTrustedTransport</c>); a runner can never assert it itself.
/// </summary>
public static class RunnerTransportSecurity
{
    public const string CapabilityKey = "transport.security";

    public static bool IsSecure(IReadOnlyDictionary<string, string> capabilities) =>
        capabilities.TryGetValue(CapabilityKey, out var value) && string.Equals(value, "https", StringComparison.OrdinalIgnoreCase);
}
