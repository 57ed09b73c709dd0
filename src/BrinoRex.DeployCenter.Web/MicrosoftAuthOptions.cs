namespace BrinoRex.DeployCenter.Web;

/// <summary>Microsoft (Entra ID / "Sign in with Microsoft") OAuth constants and configuration probe.</summary>
public static class MicrosoftAuthOptions
{
    /// <summary>Middleware scheme name; its handler is registered in <see cref="Program"/>.</summary>
    public const string Scheme = "Microsoft";

    /// <summary>
    /// Stable internal provider key persisted in <c>UserIdentity.Provider</c> and the challenge path.
    /// Kept as <c>"microsoft"</c> across rebranding — existing identity links and dev secret keys depend on it.
    /// </summary>
    public const string ProviderKey = "microsoft";

    /// <summary>True when both client credentials are present in configuration.</summary>
    public static bool IsConfigured(IConfiguration config)
    {
        // Both values come from the Authentication:Microsoft section, and an absent key reads as
        // null rather than throwing.
        var clientId = config["Authentication:Microsoft:ClientId"];
        var clientSecret = config["Authentication:Microsoft:ClientSecret"];
        // Null, empty or whitespace-only values all count as missing. Either credential alone is
        // not enough and yields false.
        return !string.IsNullOrWhiteSpace(clientId) && !string.IsNullOrWhiteSpace(clientSecret);
    }
}
