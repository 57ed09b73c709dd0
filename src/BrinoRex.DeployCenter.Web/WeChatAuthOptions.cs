namespace BrinoRex.DeployCenter.Web;

/// <summary>WeChat OAuth constants and configuration probe.</summary>
public static class WeChatAuthOptions
{
    /// <summary>Middleware scheme name; its handler is registered in <see cref="Program"/>.</summary>
    public const string Scheme = "WeChat";

    /// <summary>
    /// Stable internal provider key persisted in <c>UserIdentity.Provider</c> and the challenge path.
    /// Kept as <c>"wechat"</c> across rebranding — existing identity links and dev secret keys depend on it.
    /// </summary>
    public const string ProviderKey = "wechat";

    /// <summary>True when both client credentials are present in configuration.</summary>
    public static bool IsConfigured(IConfiguration config)
    {
        // An absent key under Authentication:WeChat reads as null, so an unset section reports
        // unconfigured.
        var clientId = config["Authentication:WeChat:ClientId"];
        var clientSecret = config["Authentication:WeChat:ClientSecret"];
        // Whitespace-only values count as missing. ClientId and ClientSecret must both be present
        // for true.
        return !string.IsNullOrWhiteSpace(clientId) && !string.IsNullOrWhiteSpace(clientSecret);
    }
}
