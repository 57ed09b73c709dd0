namespace BrinoRex.DeployCenter.Engine.Execution;

/// <summary>Replaces secret values with *** in text that is logged or stored.</summary>
public sealed class SecretMasker
{
    public const string MaskText = "***";
    public static readonly SecretMasker Empty = new([]);
    private readonly string[] _values;

    public SecretMasker(IEnumerable<string> values) =>
        _values = values.Where(v => !string.IsNullOrWhiteSpace(v) && v.Length >= 3)
            .Distinct(StringComparer.Ordinal).OrderByDescending(v => v.Length).ToArray();

    public string Mask(string text)
    {
        foreach (var value in _values)
            if (text.Contains(value, StringComparison.Ordinal))
                text = text.Replace(value, MaskText, StringComparison.Ordinal);
        return text;
    }

    /// <summary>Masks text about to be persisted (null stays null).</summary>
    public string? MaskForPersistence(string? text) => text is null ? null : Mask(text);
}
