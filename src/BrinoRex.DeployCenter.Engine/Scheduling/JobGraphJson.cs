/*
 * Reads and writes the JSON text stored for job dependency keys, runner requirements, artifact
 * inputs, preferred labels, runner capabilities and allowed pipeline ids. All writers share one
 * web-style options object that omits null properties. All readers go through Read, and its
 * callers turn a null result into an empty collection instead of throwing on blank or malformed
 * JSON.
 */
using System.Text.Json;

namespace BrinoRex.DeployCenter.Engine.Scheduling;

/// <summary>
/// (De)serializes the JSON columns of jobs and runners. Null, empty or unreadable text reads as empty;
/// output is deterministic, so Serialize(Parse(Serialize(x))) gives the same text.
/// </summary>
public static class JobGraphJson
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; omitting nulls keeps stored
    /// text shorter.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public static string SerializeDependsOn(IReadOnlyList<string> keys) => Write(keys);
    public static IReadOnlyList<string> ParseDependsOn(string? json) => Read<List<string>>(json) ?? [];

    public static string SerializeRequirements(IReadOnlyList<RequirementDefinition> requirements) => Write(requirements);
    public static IReadOnlyList<RequirementDefinition> ParseRequirements(string? json) => Read<List<RequirementDefinition>>(json) ?? [];

    public static string SerializeArtifactInputs(IReadOnlyList<ArtifactInputDefinition> inputs) => Write(inputs);
    public static IReadOnlyList<ArtifactInputDefinition> ParseArtifactInputs(string? json) => Read<List<ArtifactInputDefinition>>(json) ?? [];

    public static string SerializePreferredLabels(IReadOnlyList<string> labels) => Write(labels);
    public static IReadOnlyList<string> ParsePreferredLabels(string? json) => Read<List<string>>(json) ?? [];

    /// <summary>Capabilities are written with keys in ordinal order.</summary>
    public static string SerializeCapabilities(IReadOnlyDictionary<string, string> capabilities) =>
        Write(new SortedDictionary<string, string>(capabilities.ToDictionary(), StringComparer.Ordinal));
    /// <summary>
    /// Key order from the stored text does not matter on read, and lookups in the returned
    /// dictionary are case-sensitive.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ParseCapabilities(string? json) =>
        Read<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();

    public static string SerializeAllowedPipelines(IReadOnlyList<Guid> pipelineIds) => Write(pipelineIds);
    public static IReadOnlyList<Guid> ParseAllowedPipelines(string? json) => Read<List<Guid>>(json) ?? [];

    private static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// Blank text, a JSON null or malformed text such as "[oops" all yield null, so ParseDependsOn
    /// then returns an empty list and the job behaves as if it had no dependencies.
    /// </summary>
    private static T? Read<T>(string? json) where T : class
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<T>(json, Options); }
        catch (JsonException) { return null; }
    }
}
