using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Web;

// DTOs for import/export bundles.

/// <summary>Parameter entry as it appears inside a bundle.</summary>
public sealed record BundleParameter(
    string Name,
    string Kind,
    string Scope,
    bool Required,
    string? Description = null);

/// <summary>Environment as it appears inside a bundle. Settings are free-form JSON; secret keys are listed by name only.</summary>
public sealed record BundleEnvironment(
    string Key,
    string Name,
    JsonObject Settings,
    IReadOnlyList<string> SecretNames);

/// <summary>Pipeline as it appears inside a bundle.</summary>
public sealed record BundlePipeline(
    string Key,
    string Name,
    string EnvironmentKey,
    bool IsEnabled,
    string DefinitionYaml,
    IReadOnlyList<BundleTrigger> Triggers);

/// <summary>Trigger attached to a pipeline inside a bundle.</summary>
public sealed record BundleTrigger(
    string Kind,
    string? Description,
    bool IsEnabled,
    string? CronExpression,
    string? RefPattern,
    string? EventFilter,
    bool RequiresSecret);

/// <summary>Store account as it appears inside a bundle.</summary>
public sealed record BundleStoreAccount(
    string Name,
    string Platform,
    IReadOnlyList<BundleStoreApp> Apps,
    string? AppleIssuerId = null,
    string? AppleKeyId = null,
    string? MicrosoftTenantId = null,
    string? MicrosoftClientId = null,
    bool RequiresCredentials = true);

/// <summary>
/// Runner provisioning target as it appears inside a bundle. The trailing parameters default to
/// null or 0, so a bundle that omits them still binds to this record with those values.
/// </summary>
public sealed record BundleRunnerProvisioningTarget(
    string VmName,
    string RunnerName,
    string OperatingSystem,
    int Slots,
    string Description,
    IReadOnlyDictionary<string, string> Labels,
    string WorkRoot,
    IReadOnlyList<string> AllowedPipelineKeys,
    string? GuestUser = null,
    int BuildMaxCpu = 0,
    int VmCpuCount = 0,
    int VmMemoryMiB = 0);

/// <summary>
/// One version of a step template inside a bundle. Handler config and assertions travel as raw JSON
/// strings and are not parsed by this record; TimeoutMinutes may be absent.
/// </summary>
public sealed record BundleStepTemplateVersion(
    int Version,
    string DefaultStepName,
    string HandlerConfigJson,
    string AssertionsJson,
    int? TimeoutMinutes);

/// <summary>
/// Step template as it appears inside a bundle, carrying its versions as a list.
/// </summary>
public sealed record BundleStepTemplate(
    string Key,
    string Name,
    string HandlerType,
    string Description,
    IReadOnlyList<BundleStepTemplateVersion> Versions);
