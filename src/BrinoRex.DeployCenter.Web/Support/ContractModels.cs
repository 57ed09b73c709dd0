/*
 * Immutable positional records with no logic or shared state; record equality compares their
 * JsonObject and collection members by reference, not by content.
 */
using System.Text.Json.Nodes;

namespace BrinoRex.DeployCenter.Web;

public sealed record BundleStoreApp(string ExternalAppId, string DisplayName, bool IsActive, string? TestChannel = null);

public sealed record BundleMonitor(string Name, bool IsEnabled, JsonObject Probes);

public sealed record BundleNotificationChannel(string Name, string Kind, bool IsEnabled, JsonObject? Config, string Events, bool RequiresSecret);

/// <summary>
/// Role falls back to "execution" when the caller omits it.
/// </summary>
public sealed record BundleRunnerProfile(string Name, string Description, int Slots, IReadOnlyDictionary<string, string> Capabilities, IReadOnlyList<string> AllowedPipelineKeys, string Role = "execution");

/// <summary>
/// Targets stays null unless a caller passes a list.
/// </summary>
public sealed record BundleRunnerProvisioning(string RemoteProvisionerName, IReadOnlyList<string> AllowedRemoteVmNames, IReadOnlyList<BundleRunnerProvisioningTarget>? Targets = null);
