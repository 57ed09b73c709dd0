using System.Reflection;
using Microsoft.AspNetCore.Hosting;
using BrinoRex.DeployCenter.Application;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// Effective service version, read from the assembly's informational version
/// and falling back to the assembly version.
/// </summary>
public static class Version
{
    private static readonly string _informationalVersion = LoadInformationalVersion();

    public static string InformationalVersion => _informationalVersion;

    /// <summary>
    /// Composed marker: <c>"v{InformationalVersion}"</c> without any <c>+</c>
    /// build metadata. In Development we append the host process start time
    /// (HHmmss) so the marker changes between restarts — other environments
    /// keep a stable marker per release.
    ///
    /// Both parameters may be null; without an environment or runtime info the
    /// plain marker is returned.
    /// </summary>
    public static string GetVersionString(AppRuntimeInfo? runtime, IWebHostEnvironment? env)
    {
        var baseVer = _informationalVersion;
        var plus = baseVer.IndexOf('+');
        if (plus >= 0) baseVer = baseVer[..plus];

        if (env is not null && env.IsDevelopment() && runtime is not null)
        {
            var hhmmss = runtime.StartedAt.ToLocalTime().ToString("HHmmss");
            return $"v{baseVer}.{hhmmss}";
        }
        return $"v{baseVer}";
    }

    private static string LoadInformationalVersion()
    {
        var asm = typeof(Version).Assembly;
        var attr = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        if (attr is not null && !string.IsNullOrWhiteSpace(attr.InformationalVersion))
            return attr.InformationalVersion.Trim();

        return asm.GetName().Version?.ToString() ?? "0.0.0";
    }
}
