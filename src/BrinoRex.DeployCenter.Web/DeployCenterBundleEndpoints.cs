/*
 * Maps the bundle export and import routes under an authorization-protected management group, and
 * supplies the helpers those handlers use. The helpers check the admin policy, copy project fields
 * and make slugs. Others parse JSON leniently and scan JSON for plain values where a secret
 * reference belongs. Another pair rewrites monitor probe pipeline ids to portable keys and back.
 * The last merges imported runner provisioning targets into the host's list.
 */
using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Authorization;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Storage;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;
using Placeholders = BrinoRex.DeployCenter.Engine.Execution.TemplatePlaceholders;

namespace BrinoRex.DeployCenter.Web;

public static partial class DeployCenterBundleEndpoints
{
    private const string BundleSchema = "brinorex.deploycenter/bundle/v1";

    /// <summary>Export beside the other project routes; import takes the project from the bundle and asks for Admin itself when it carries stores, runners or provisioning, or overwrites another project's monitor.</summary>
    public static IEndpointRouteBuilder MapDeployCenterBundleEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route in the group needs the DeveloperOrAdmin policy; the stricter AdminOnly check
        // is made per request through IsAdministratorAsync.
        var group = app.MapGroup("/api/manage").RequireAuthorization("DeveloperOrAdmin");
        group.MapGet("/projects/{projectId:guid}/bundle", BundleAsync);
        group.MapPost("/bundles/import", ImportAsync);
        return app;
    }

    private static async Task<bool> IsAdministratorAsync(HttpContext httpContext)
    {
        var authorization = httpContext.RequestServices.GetRequiredService<IAuthorizationService>();
        // Evaluates AdminOnly against the current user with the HttpContext as resource and
        // returns only Succeeded, so the caller decides how to reject.
        return (await authorization.AuthorizeAsync(httpContext.User, httpContext, "AdminOnly").ConfigureAwait(false)).Succeeded;
    }

    private static void ApplyProject(Project project, BundleProject source)
    {
        project.Name = source.Name;
        project.Description = source.Description;
        // A blank or whitespace ProjectType in the bundle keeps the existing type, while Name,
        // Description and IsActive are always overwritten, even with null.
        project.ProjectType = string.IsNullOrWhiteSpace(source.ProjectType) ? project.ProjectType : source.ProjectType;
        project.IsActive = source.IsActive;
    }

    /// <summary>
    /// Example: "  My App v2! " trims and lowercases to "my app v2!", runs of other characters
    /// become "-" giving "my-app-v2-", and the trailing hyphen is trimmed to "my-app-v2"; input
    /// with no a-z or 0-9 yields an empty string.
    /// </summary>
    private static string Slug(string value) =>
        Regex.Replace(value.Trim().ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');

    private static JsonObject ParseObject(string? json)
    {
        // Blank text, invalid JSON and JSON that is not an object all yield an empty object, so
        // callers never receive null.
        if (string.IsNullOrWhiteSpace(json)) return [];
        try { return JsonNode.Parse(json) as JsonObject ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Serializes the settings back to text and lets the placeholder helper pull out the secret
    /// names referenced in it.
    /// </summary>
    private static IReadOnlyList<string> FindEnvironmentSecretNameReferences(JsonObject settings) =>
        Placeholders.SecretNames(settings.ToJsonString());

    /// <summary>
    /// A normalized key counts as secret-like when it contains one of these parts and does not end
    /// with a NonSecretSuffixes entry: "dbPassword" is flagged, while "apiKeyName" contains
    /// "apikey" but ends with "name" and passes.
    /// </summary>
    private static readonly string[] SecretNameParts = ["password", "passwd", "secret", "token", "apikey", "privatekey", "accesskey", "credential", "passphrase", "connectionstring"];
    private static readonly string[] NonSecretSuffixes = ["name", "names", "ref", "url", "uri", "path", "file", "id", "ids", "type", "env", "header", "configured"];

    /// <summary>
    /// Plain values where a secret belongs: a secret-like property (password, token, apiKey, ...) holding text that is not a
    /// <c>{{ secret:NAME }}</c> reference, a URL with a password in it, and (unless allowed) a literal webhook URL.
    /// </summary>
    private static List<string> FindLiteralSecrets(JsonNode? node, string context, bool allowLegacyWebhookUrl = false)
    {
        var found = new List<string>();
        // Paths read like "db.hosts[0].password"; array items inherit the enclosing property name,
        // so every string in a "tokens" array is judged by the key "tokens".
        void Walk(JsonNode? current, string path, string property)
        {
            switch (current)
            {
                case JsonObject obj:
                    foreach (var (name, child) in obj) Walk(child, path.Length == 0 ? name : path + "." + name, name);
                    break;
                case JsonArray array:
                    for (var i = 0; i < array.Count; i++) Walk(array[i], $"{path}[{i}]", property);
                    break;
                // Only non-blank strings that do not match the placeholder pattern are examined;
                // numbers, booleans and references are skipped.
                case JsonValue value when value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text) && !Placeholders.Pattern().IsMatch(text):
                    // Strips underscores and hyphens before matching, so "api_key" and "API-Key"
                    // both become "apikey".
                    var key = property.Replace("_", "").Replace("-", "").ToLowerInvariant();
                    var isUrl = Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" or "ftp" or "ssh";
                    // The URL password check comes first and applies under any property name; a
                    // URL whose user info has no colon is not reported by this branch.
                    if (isUrl && uri!.UserInfo.Contains(':'))
                        found.Add($"{context}: '{path}' has a password in its URL.");
                    else if (key.Contains("webhook") && isUrl && !allowLegacyWebhookUrl)
                        found.Add($"{context}: '{path}' is a literal webhook URL; use a {{{{ secret:NAME }}}} reference.");
                    else if (SecretNameParts.Any(key.Contains) && !NonSecretSuffixes.Any(key.EndsWith))
                        found.Add($"{context}: '{path}' holds a literal secret; use a {{{{ secret:NAME }}}} reference.");
                    break;
            }
        }
        // The root path starts empty so top-level names carry no leading dot.
        Walk(node, "", "");
        return found;
    }

    private static List<string> FindLiteralSecrets(string? json, string context)
    {
        // Blank or unparseable JSON reports nothing rather than failing.
        if (string.IsNullOrWhiteSpace(json)) return [];
        try { return FindLiteralSecrets(JsonNode.Parse(json), context); }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Scans both the handler config and the assertions of each step, naming the step in every
    /// message.
    /// </summary>
    private static List<string> FindLiteralSecrets(IEnumerable<PipelineStep> steps) =>
        steps.SelectMany(step => FindLiteralSecrets(step.HandlerConfigJson, $"step '{step.Name}' config")
            .Concat(FindLiteralSecrets(step.AssertionsJson, $"step '{step.Name}' assertions"))).ToList();

    private static readonly string[] ProbeAppKeys = ["externalAppId", "applicationIdentifier"];

    /// <summary>A monitor belongs to a project when a probe names one of its pipelines or store apps.</summary>
    private static bool ReferencesProjectMonitor(JsonObject probes, IReadOnlySet<Guid> pipelineIds, IReadOnlySet<string> externalAppIds) =>
        Values(probes).Any(pair =>
            (pair.Key == "pipelineId" && Guid.TryParse(pair.Value, out var id) && pipelineIds.Contains(id))
            || (ProbeAppKeys.Contains(pair.Key) && externalAppIds.Contains(pair.Value)));

    /// <summary>
    /// Export direction: a pipelineId that parses as a Guid with a known key becomes pipelineKey;
    /// any other value stays under pipelineId.
    /// </summary>
    private static JsonObject ReplacePipelineIdsWithKeys(JsonObject probes, IReadOnlyDictionary<Guid, string> keysById) =>
        Rename(probes, "pipelineId", "pipelineKey", value => Guid.TryParse(value, out var id) && keysById.TryGetValue(id, out var key) ? key : null);

    /// <summary>
    /// Import direction: a pipelineKey naming a known pipeline becomes that pipeline's id as text;
    /// unknown keys stay as they are.
    /// </summary>
    private static JsonObject ReplacePipelineKeysWithIds(JsonObject probes, IReadOnlyDictionary<string, Pipeline> pipelinesByKey) =>
        Rename(probes, "pipelineKey", "pipelineId", value => pipelinesByKey.TryGetValue(value, out var pipeline) ? pipeline.Id.ToString() : null);

    /// <summary>
    /// Flattens string-valued object properties at any depth into name/value pairs; strings sitting
    /// directly in arrays and non-string values yield nothing.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, string>> Values(JsonNode? node) => node switch
    {
        JsonObject obj => obj.SelectMany(pair => pair.Value is JsonValue value && value.TryGetValue<string>(out var text)
            ? [new KeyValuePair<string, string>(pair.Key, text)] : Values(pair.Value)),
        JsonArray array => array.SelectMany(Values),
        _ => [],
    };

    /// <summary>Copy of <paramref name="root"/> where every <paramref name="from"/> property that maps becomes <paramref name="to"/>.</summary>
    private static JsonObject Rename(JsonObject root, string from, string to, Func<string, string?> map)
    {
        // Works on a deep clone so the caller's object is left untouched.
        var copy = (JsonObject)root.DeepClone();
        void Walk(JsonNode? node)
        {
            if (node is JsonArray array) { foreach (var item in array) Walk(item); return; }
            if (node is not JsonObject obj) return;
            // When map returns null the property is kept unchanged under its old name.
            if (obj[from] is JsonValue value && value.TryGetValue<string>(out var text) && map(text) is { } mapped)
            {
                obj.Remove(from);
                obj[to] = mapped;
            }
            // Iterates a snapshot of the properties, so the loop does not enumerate the live
            // collection.
            foreach (var (_, child) in obj.ToList()) Walk(child);
        }
        Walk(copy);
        return copy;
    }

    /// <summary>
    /// Replaces the host's targets that share an identity (VM and runner name) with an imported target, keeps the others,
    /// and lets an imported target inherit host data it leaves unset. A target bound to pipelines of other projects, or
    /// with another operating system, cannot be taken over.
    /// </summary>
    private static bool TryMergeProjectScopedProvisioningTargets(
        IReadOnlyList<RunnerProvisioningTargetRequest> current,
        IReadOnlyList<RunnerProvisioningTargetRequest> imported,
        IReadOnlySet<Guid> projectPipelineIds,
        out IReadOnlyList<RunnerProvisioningTargetRequest> merged,
        out bool remoteTopologyChanged,
        out string? error)
    {
        // Target identity is the VM name plus the runner name, both compared case-insensitively.
        static bool Same(RunnerProvisioningTargetRequest a, RunnerProvisioningTargetRequest b) =>
            string.Equals(a.VmName, b.VmName, StringComparison.OrdinalIgnoreCase) && string.Equals(a.RunnerName, b.RunnerName, StringComparison.OrdinalIgnoreCase);

        var result = new List<RunnerProvisioningTargetRequest>();
        foreach (var target in imported)
        {
            var existing = current.FirstOrDefault(item => Same(item, target));
            if (existing is not null)
            {
                // One conflicting target fails the whole merge; the out values are set to an empty
                // list, false and the message.
                if (!string.Equals(existing.OperatingSystem, target.OperatingSystem, StringComparison.OrdinalIgnoreCase))
                {
                    (merged, remoteTopologyChanged, error) = ([], false, $"Target '{target.RunnerName}' on '{target.VmName}' runs {existing.OperatingSystem}, not {target.OperatingSystem}.");
                    return false;
                }
                // A null AllowedPipelineIds counts as empty, so an unbound host target can be
                // taken over.
                if ((existing.AllowedPipelineIds ?? []).Any(id => !projectPipelineIds.Contains(id)))
                {
                    (merged, remoteTopologyChanged, error) = ([], false, $"Target '{target.RunnerName}' on '{target.VmName}' also serves pipelines of other projects.");
                    return false;
                }
            }
            // A matched target inherits each host value it leaves unset, meaning null text or a
            // number of zero or less; for example, imported VmCpuCount 0 with host VmCpuCount 4
            // gives 4.
            result.Add(existing is null ? target : target with
            {
                GuestUser = target.GuestUser ?? existing.GuestUser,
                WorkRoot = target.WorkRoot ?? existing.WorkRoot,
                BuildMaxCpu = target.BuildMaxCpu > 0 ? target.BuildMaxCpu : existing.BuildMaxCpu,
                VmCpuCount = target.VmCpuCount > 0 ? target.VmCpuCount : existing.VmCpuCount,
                VmMemoryMiB = target.VmMemoryMiB > 0 ? target.VmMemoryMiB : existing.VmMemoryMiB,
            });
        }

        // Host targets that match no imported target are kept as they are.
        var kept = current.Where(item => !imported.Any(target => Same(item, target))).ToList();
        // Kept host targets come first, followed by the imported targets in bundle order.
        merged = kept.Concat(result).ToList();
        // Reports true when at least one host target survives beside the imported ones, and false
        // when the import replaced all of them or the host had none.
        remoteTopologyChanged = kept.Count > 0;
        error = null;
        return true;
    }
}
