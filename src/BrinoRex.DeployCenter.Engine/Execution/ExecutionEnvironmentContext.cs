using System.Text.Encodings.Web;
using System.Text.Json;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Engine.Execution;

/// <summary>A step's handler config resolved for one execution.</summary>
public sealed record ResolvedStep(string HandlerConfigJson);

/// <summary>
/// The target environment's settings and decrypted secrets for one execution: resolves placeholders
/// (see <see cref="TemplatePlaceholders"/>) in step documents and masks the secret values.
/// </summary>
public sealed class ExecutionEnvironmentContext(
    DeploymentExecution execution,
    IReadOnlyDictionary<string, string> settings,
    IReadOnlyDictionary<string, string> secrets)
{
    public SecretMasker Masker { get; } = new(secrets.Values);

    public ResolvedStep ResolveStep(PipelineStep step) =>
        new(string.IsNullOrWhiteSpace(step.HandlerConfigJson) ? "{}" : Resolve(step.HandlerConfigJson));

    /// <summary>Replaces placeholders in a JSON document; values are JSON-string escaped. Unknown names stay as written.</summary>
    public string Resolve(string? json) => Substitute(json, escapeJson: true, depth: 0);

    private string Substitute(string? text, bool escapeJson, int depth)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        return TemplatePlaceholders.Pattern().Replace(text, match =>
        {
            var name = match.Groups[2].Value;
            string? value = match.Groups[1].Value switch
            {
                "secret" => secrets.TryGetValue(name, out var s) ? s : null,
                // A setting may itself reference secrets.
                "setting" => settings.TryGetValue(name, out var v) ? (depth < 2 ? Substitute(v, false, depth + 1) : v) : null,
                _ => name.ToLowerInvariant() switch
                {
                    "id" => execution.Id.ToString(),
                    "ref" => execution.TriggerRef ?? "",
                    "sha" => execution.TriggerCommitSha ?? "",
                    "event" => execution.TriggerEvent ?? "",
                    "triggeredby" => execution.TriggeredBy,
                    _ => null
                }
            };
            if (value is null) return match.Value;
            return escapeJson ? JsonEncodedText.Encode(value, JavaScriptEncoder.UnsafeRelaxedJsonEscaping).ToString() : value;
        });
    }
}
