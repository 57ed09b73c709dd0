namespace BrinoRex.DeployCenter.Domain;

public sealed class EnvironmentSecret
{
    public Guid Id { get; set; }
    public Guid ProjectEnvironmentId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>The value protected by ISecretCipher; never returned by the API.</summary>
    public string CipherText { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
