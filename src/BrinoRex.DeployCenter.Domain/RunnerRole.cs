namespace BrinoRex.DeployCenter.Domain;

/// <summary>What a registered runner may do: claim deployment jobs, or provision VM runners.</summary>
public static class RunnerRole
{
    public const string Execution = "execution";
    public const string Provisioner = "provisioner";

    /// <summary>Lower-cased and trimmed; a missing role means <see cref="Execution"/>.</summary>
    public static string Normalize(string? role) =>
        string.IsNullOrWhiteSpace(role) ? Execution : role.Trim().ToLowerInvariant();

    public static bool IsKnown(string? role) => Normalize(role) is Execution or Provisioner;
}
