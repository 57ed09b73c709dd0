namespace BrinoRex.DeployCenter.Engine.Scheduling;

/// <summary>
/// A job's condition on a runner capability (capabilities are a string→string map, e.g. <c>label:embedded</c>).
/// Ops: <c>eq</c> / <c>ne</c> (value compared ordinally), <c>exists</c> / <c>missing</c> (no value),
/// <c>in</c> (value is a comma-separated list).
/// </summary>
public sealed record RequirementDefinition(string Key, string Op, string? Value)
{
    public static readonly IReadOnlySet<string> KnownOps = new HashSet<string>(StringComparer.Ordinal) { "eq", "ne", "exists", "missing", "in" };

    public static bool OpNeedsValue(string op) => op is "eq" or "ne" or "in";

    /// <summary>True when <paramref name="capabilities"/> satisfy this requirement; unknown ops never match.</summary>
    public bool IsSatisfiedBy(IReadOnlyDictionary<string, string> capabilities)
    {
        bool has = capabilities.TryGetValue(Key, out string? actual);
        return Op switch
        {
            "exists" => has,
            "missing" => !has,
            "eq" => has && string.Equals(actual, Value, StringComparison.Ordinal),
            "ne" => !has || !string.Equals(actual, Value, StringComparison.Ordinal),
            "in" => has && (Value ?? "").Split(',', StringSplitOptions.TrimEntries).Contains(actual, StringComparer.Ordinal),
            _ => false,
        };
    }
}
