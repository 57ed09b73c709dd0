/*
 * Mutable entity describing a publisher: full and short names, an optional FTP host and user, a
 * password string, four boolean switches, an importance flag, group id and level, and audit
 * timestamps. It carries no behaviour. MiFtpPass defaults to an empty string, while host and user
 * may be null.
 */
namespace BrinoRex.DeployCenter.Domain;

public sealed class Publisher
{
    public Guid Id { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string? MiFtpHost { get; set; }
    public string? MiFtpUser { get; set; }
    public string MiFtpPass { get; set; } = string.Empty;
    public bool WebappCvs2TestWebsiteSwitch { get; set; }
    public bool WebappDataTestWebsite2MiSwitch { get; set; }
    public bool WebsiteTestWebsite2MiSwitch { get; set; }
    public bool WebsiteMi2WwwSwitch { get; set; }
    public bool IsImportance { get; set; }
    public int GroupId { get; set; }
    public int GroupLevel { get; set; }
    /// <summary>False once archived (or switched off).</summary>
    public bool IsActive { get; set; } = true;
    public string? Description { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
