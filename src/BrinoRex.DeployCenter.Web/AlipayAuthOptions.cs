namespace BrinoRex.DeployCenter.Web;

/// <summary>Alipay OAuth constants and configuration probe.</summary>
public static class AlipayAuthOptions
{
    /// <summary>Middleware scheme name; its handler is registered in <see cref="Program"/>.</summary>
    public const string Scheme = "Alipay";

    /// <summary>
    /// Stable internal provider key persisted in <c>UserIdentity.Provider</c> and the challenge path.
    /// Kept as <c>"alipay"</c> across rebranding — existing identity links and dev secret keys depend on it.
    /// </summary>
    public const string ProviderKey = "alipay";

    /// <summary>True when both client credentials are present in configuration.</summary>
    public static bool IsConfigured(IConfiguration config)
    {
        // Alipay uses AppId and PrivateKeyPem rather than the ClientId/ClientSecret pair the other
        // providers read.
        var appId = config["Authentication:Alipay:AppId"];
        var privateKey = config["Authentication:Alipay:PrivateKeyPem"];
        // Absent keys read as null. Null, empty or whitespace-only all count as missing, so one
        // credential alone yields false.
        return !string.IsNullOrWhiteSpace(appId) && !string.IsNullOrWhiteSpace(privateKey);
    }
}
