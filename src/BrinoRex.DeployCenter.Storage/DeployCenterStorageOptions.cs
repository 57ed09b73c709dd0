namespace BrinoRex.DeployCenter.Storage;

/// <summary>Storage settings, bound from the <c>Storage</c> configuration section.</summary>
public sealed class DeployCenterStorageOptions
{
    /// <summary>SQLite connection string, e.g. <c>Data Source=/var/lib/deploycenter/deploycenter.db</c>.</summary>
    public string ConnectionString { get; set; } = string.Empty;
}
