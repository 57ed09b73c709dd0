using System.Text.RegularExpressions;

namespace BrinoRex.DeployCenter.Domain;

/// <summary>
/// Where a store app's builds go for testing: Apple TestFlight "internal"/"external" testers,
/// a Google Play track (internal, alpha, beta, production or a closed track name),
/// a Microsoft Store package flight name or "public" (no flight).
/// </summary>
public static class StoreTestChannelPolicy
{
    private static readonly string[] AppleChannels = ["internal", "external"];

    public static string DefaultFor(StorePlatform platform) => platform switch
    {
        StorePlatform.MicrosoftStore => "public",
        _ => "internal",
    };

    public static string NormalizeOrThrow(StorePlatform platform, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return DefaultFor(platform);
        var channel = value.Trim();
        switch (platform)
        {
            case StorePlatform.AppleAppStore:
                channel = channel.ToLowerInvariant();
                if (!AppleChannels.Contains(channel))
                    throw new InvalidOperationException("Apple test channel must be 'internal' or 'external' (TestFlight testers).");
                return channel;
            case StorePlatform.GooglePlay:
                channel = channel.ToLowerInvariant();
                if (!Regex.IsMatch(channel, "^[a-z0-9][a-z0-9:_-]{0,49}$"))
                    throw new InvalidOperationException("Google Play test channel must be a track name such as internal, alpha, beta or production.");
                return channel;
            default:
                if (!Regex.IsMatch(channel, "^[A-Za-z0-9][A-Za-z0-9 ._-]{0,49}$"))
                    throw new InvalidOperationException("Microsoft Store test channel must be a package flight name (letters, digits, space, '.', '_', '-') or 'public'.");
                return channel;
        }
    }
}
