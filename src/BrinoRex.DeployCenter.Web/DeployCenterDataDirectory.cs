/*
 * Decides where the server keeps persistent data and transient per-purpose directories, and
 * creates the data directory with owner-only access. The public Resolve reads configuration and
 * the host environment, then hands plain values to the internal overload that makes the choice.
 * Configured paths are expanded and made absolute against the content root. Without a configured
 * path, persistent data falls back only in Development, while transient directories fall back to a
 * per-platform cache root.
 */
namespace BrinoRex.DeployCenter.Web;

public static class DeployCenterDataDirectory
{
    public static void EnsureExists(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        Directory.CreateDirectory(dataDirectory);
        // On Unix-like systems the mode is set to 0700 (owner read, write and execute), even when
        // the directory already existed.
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(
                dataDirectory,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }

    public static string Resolve(IConfiguration configuration, IWebHostEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(environment);

        return Resolve(
            configuration["DeployCenter:DataDirectory"],
            environment.ContentRootPath,
            environment.IsDevelopment(),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    }

    public static string ResolveTransientDirectory(
        IConfiguration configuration,
        IWebHostEnvironment environment,
        string configurationKey,
        string leafDirectory)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentException.ThrowIfNullOrWhiteSpace(configurationKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(leafDirectory);

        var configuredPath = configuration[configurationKey];
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            // A relative value such as "tmp/builds" resolves under the content root, and an
            // absolute value is kept as it is.
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(configuredPath.Trim()), environment.ContentRootPath);
        }

        return Path.Combine(ResolveCacheRoot(), "BrinoRex", "DeployCenter", leafDirectory);
    }

    internal static string Resolve(
        string? configuredPath,
        string contentRootPath,
        bool isDevelopment,
        string? localApplicationData)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            return Path.GetFullPath(
                Environment.ExpandEnvironmentVariables(configuredPath.Trim()),
                contentRootPath);
        }

        // Outside Development, a missing or blank setting is an error instead of a fallback.
        if (!isDevelopment)
        {
            throw new InvalidOperationException(
                "DeployCenter:DataDirectory must be configured outside Development. Place it on a persistent volume and back up it together with its DataProtection key ring.");
        }

        if (!string.IsNullOrWhiteSpace(localApplicationData))
        {
            return Path.Combine(localApplicationData, "BrinoRex", "DeployCenter");
        }

        // Reached only in Development, when the local application data folder path is empty.
        return Path.Combine(
            contentRootPath,
            "App_Data",
            "deploycenter");
    }

    private static string ResolveCacheRoot()
    {
        if (OperatingSystem.IsWindows())
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsMacOS())
        {
            return Path.Combine(home, "Library", "Caches");
        }

        // On other platforms XDG_CACHE_HOME is used when it is set; otherwise the root is
        // ~/.cache, which gives for example ~/.cache/BrinoRex/DeployCenter/<leaf>.
        var xdgCacheHome = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
        return string.IsNullOrWhiteSpace(xdgCacheHome)
            ? Path.Combine(home, ".cache")
            : xdgCacheHome;
    }
}
