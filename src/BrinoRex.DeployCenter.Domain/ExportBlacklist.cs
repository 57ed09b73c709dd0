/*
 * One blacklisted path pattern of a publisher; ReplacePublisherBlacklistAsync rewrites a
 * publisher's whole list as active entries.
 */
namespace BrinoRex.DeployCenter.Domain;

public sealed class ExportBlacklist
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    /// <summary>A path pattern with forward slashes.</summary>
    public string PathPattern { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// New entries are active unless set otherwise.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
