/*
 * Define the read and write shapes of a publisher: one returned with its Id and timestamps, and
 * one accepted from callers without them.
 */
namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// Holds only a flag for whether an FTP password is set, so the password itself is not part of this
/// shape.
/// </summary>
public sealed record PublisherDto(
    Guid Id,
    string FullName,
    string ShortName,
    string? MiFtpHost,
    string? MiFtpUser,
    bool HasMiFtpPass,
    bool WebappCvs2TestWebsiteSwitch,
    bool WebappDataTestWebsite2MiSwitch,
    bool WebsiteTestWebsite2MiSwitch,
    bool WebsiteMi2WwwSwitch,
    bool IsImportance,
    int GroupId,
    int GroupLevel,
    bool IsActive,
    string? Description,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

/// <summary>
/// Has no Id or timestamps; the password and IsActive are nullable, so callers may leave them out.
/// </summary>
public sealed record PublisherWriteRequest(
    string FullName,
    string ShortName,
    string? MiFtpHost,
    string? MiFtpUser,
    string? MiFtpPass,
    bool WebappCvs2TestWebsiteSwitch,
    bool WebappDataTestWebsite2MiSwitch,
    bool WebsiteTestWebsite2MiSwitch,
    bool WebsiteMi2WwwSwitch,
    bool IsImportance,
    int GroupId,
    int GroupLevel,
    bool? IsActive,
    string? Description);
