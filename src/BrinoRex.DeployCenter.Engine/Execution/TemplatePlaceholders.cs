using System.Text.RegularExpressions;

namespace BrinoRex.DeployCenter.Engine.Execution;

/// <summary>
/// Placeholders in step config/assertions and environment settings: <c>{{ secret:NAME }}</c> (environment secret),
/// <c>{{ setting:KEY }}</c> (environment setting), <c>{{ execution:id|ref|sha|event|triggeredBy }}</c>.
/// </summary>
public static partial class TemplatePlaceholders
{
    [GeneratedRegex(@"\{\{\s*(secret|setting|execution)\s*:\s*([A-Za-z0-9_.\-]+)\s*\}\}")]
    public static partial Regex Pattern();

    public static bool ReferencesSecret(string? text) =>
        !string.IsNullOrEmpty(text) && Pattern().Matches(text).Any(m => m.Groups[1].Value == "secret");

    public static IReadOnlyList<string> SecretNames(string? text) =>
        string.IsNullOrEmpty(text) ? [] : Pattern().Matches(text).Where(m => m.Groups[1].Value == "secret")
            .Select(m => m.Groups[2].Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}
