/*
 * Declares two records: a token with its expiry, and a stream with its content type and download
 * name.
 */
namespace BrinoRex.DeployCenter.Web;

public sealed record RunnerProvisioningAssetLease(string Token, DateTimeOffset ExpiresAt);

public sealed record RunnerProvisioningAssetFile(
    Stream Stream,
    string ContentType,
    string DownloadName);
