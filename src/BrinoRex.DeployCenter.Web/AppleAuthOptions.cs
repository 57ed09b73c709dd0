namespace BrinoRex.DeployCenter.Web;

/// <summary>Sign in with Apple OAuth constants and configuration probe.</summary>
public static class AppleAuthOptions
{
    /// <summary>Middleware scheme name; its handler is registered in <see cref="Program"/>.</summary>
    public const string Scheme = "Apple";

    /// <summary>
    /// Stable internal provider key persisted in <c>UserIdentity.Provider</c> and the challenge path.
    /// Kept as <c>"apple"</c> across rebranding — existing identity links and dev secret keys depend on it.
    /// </summary>
    public const string ProviderKey = "apple";

    /// <summary>True when both client credentials are present in configuration.</summary>
    public static bool IsConfigured(IConfiguration config)
    {
        // The configuration indexer returns null for an absent key, so a missing section simply
        // reads as unconfigured.
        var clientId = config["Authentication:Apple:ClientId"];
        var clientSecret = config["Authentication:Apple:ClientSecret"];
        // Whitespace-only values count as missing. A ClientId without ClientSecret, or the
        // reverse, yields false.
        return !string.IsNullOrWhiteSpace(clientId) && !string.IsNullOrWhiteSpace(clientSecret);
    }
}
