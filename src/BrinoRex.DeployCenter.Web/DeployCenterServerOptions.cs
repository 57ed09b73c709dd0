namespace BrinoRex.DeployCenter.Web;

public sealed class DeployCenterServerOptions
{
    /// <summary>
    /// Persistent data directory. Include it in the same backup/restore boundary as
    /// the DataProtection key ring.
    /// </summary>
    public string DataDirectory { get; set; } = string.Empty;

    /// <summary>
    /// Controls whether the background workers are registered. Enabled by default.
    /// </summary>
    public bool RegisterBackgroundWorkers { get; set; } = true;

    /// <summary>
    /// Optional additional application role names treated as administrators.
    /// </summary>
    public IReadOnlyCollection<string> AdditionalAdministratorRoles { get; set; } = Array.Empty<string>();
}
