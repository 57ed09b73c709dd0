using System.Diagnostics.CodeAnalysis;

namespace BrinoRex.DeployCenter.Web;

/// <summary>One-time download area for VM bootstrap scripts and runner packages, addressed by an unguessable token.</summary>
public interface IRunnerProvisioningAssetStore
{
    RunnerProvisioningAssetLease Reserve(DateTimeOffset expiresAt);

    void Add(string token, string fileName, Stream content);

    bool TryOpen(string token, string fileName, [NotNullWhen(true)] out RunnerProvisioningAssetFile? asset);

    void Revoke(string token);
}
