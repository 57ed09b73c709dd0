using BrinoRex.DeployCenter.Application;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// <para>
/// Configuration constants and helpers for the Google OAuth sign-in flow.
/// </para>
/// <para>
/// Register credentials in Google Cloud Console, authorize the app's redirect URI, and add
/// <c>Authentication:Google:ClientId</c> / <c>ClientSecret</c> (or environment variables) to appsettings.
/// </para>
/// </summary>
public static class GoogleAuthOptions
{
    public const string Scheme = "Google";

    public const string ProviderKey = "google";

    /// <summary>
    /// Both the client id and the secret must be non-blank; either one alone counts as not
    /// configured.
    /// </summary>
    public static bool IsConfigured(IConfiguration config)
    {
        var clientId = config["Authentication:Google:ClientId"];
        var clientSecret = config["Authentication:Google:ClientSecret"];
        return !string.IsNullOrWhiteSpace(clientId)
            && !string.IsNullOrWhiteSpace(clientSecret);
    }

    /// <summary>
    /// Returns the raw setting, which may be null or blank, so check IsConfigured first.
    /// </summary>
    public static string? GetClientId(IConfiguration config) =>
        config["Authentication:Google:ClientId"];

    public static string? GetClientSecret(IConfiguration config) =>
        config["Authentication:Google:ClientSecret"];
}
