/*
 * Carries a bundle to import plus three optional string-keyed maps, a settings JSON-object map,
 * nested secret map and flat secret map, each defaulting to null.
 */
using System.Text.Json.Nodes;

namespace BrinoRex.DeployCenter.Web;

public sealed record DeployCenterBundleImportRequest(
    DeployCenterBundle Bundle,
    IReadOnlyDictionary<string, JsonObject>? SettingsOverrides = null,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? EnvironmentSecrets = null,
    IReadOnlyDictionary<string, string>? IntegrationSecrets = null);
