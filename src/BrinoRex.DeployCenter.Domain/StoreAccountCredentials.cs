/*
 * Mutable entity holding one store account's credentials, linked by StoreAccountId. It stores
 * Apple issuer and key ids and Microsoft tenant and client ids in plain fields. The Apple private
 * key, Google service account JSON and Microsoft client secret sit in fields named as encrypted.
 */
namespace BrinoRex.DeployCenter.Domain;

public sealed class StoreAccountCredentials
{
    public Guid Id { get; set; }
    public Guid StoreAccountId { get; set; }
    public string? AppleIssuerId { get; set; }
    public string? AppleKeyId { get; set; }
    public string? ApplePrivateKeyPemEncrypted { get; set; }
    public string? GoogleServiceAccountJsonEncrypted { get; set; }
    public string? MicrosoftTenantId { get; set; }
    public string? MicrosoftClientId { get; set; }
    public string? MicrosoftClientSecretEncrypted { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
