using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Application.StoreConnectors;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Web.Services;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// Resolves <see cref="StoreCredentials"/> from the <c>StoreAccount</c> +
/// <c>StoreAccountCredentials</c> rows, decrypting the private-key/JSON/secret fields on the
/// way out via <see cref="StoreSecretsEncryption"/>.
/// </summary>
/// <remarks>
/// Maps a stored row's <see cref="StorePlatform"/> to the matching platform-credential record
/// and fills in its fields. An unknown platform value returns <c>null</c> rather than throwing.
/// </remarks>
public sealed class DatabaseStoreCredentialsProvider : IStoreCredentialsProvider
{
    private readonly IStoreAccountCredentialsRepository _credentialsRepo;
    private readonly IStoreAccountRepository _accountRepo;
    private readonly StoreSecretsEncryption _encryption;

    public DatabaseStoreCredentialsProvider(
        IStoreAccountCredentialsRepository credentialsRepo,
        IStoreAccountRepository accountRepo,
        StoreSecretsEncryption encryption)
    {
        _credentialsRepo = credentialsRepo;
        _accountRepo = accountRepo;
        _encryption = encryption;
    }

    public async Task<StoreCredentials?> GetAsync(Guid storeAccountId, CancellationToken ct = default)
    {
        var account = await _accountRepo.GetByIdAsync(storeAccountId, ct);
        if (account is null) return null;

        var c = await _credentialsRepo.GetByStoreAccountIdAsync(storeAccountId, ct);
        if (c is null) return null;

        return account.Platform switch
        {
            StorePlatform.AppleAppStore => new StoreCredentials(account.Platform,
                Apple: new AppleStoreCredentials(c.AppleIssuerId ?? string.Empty, c.AppleKeyId ?? string.Empty,
                    _encryption.Decrypt(c.ApplePrivateKeyPemEncrypted) ?? string.Empty)),
            StorePlatform.GooglePlay => new StoreCredentials(account.Platform,
                GooglePlay: new GooglePlayCredentials(_encryption.Decrypt(c.GoogleServiceAccountJsonEncrypted) ?? string.Empty)),
            StorePlatform.MicrosoftStore => new StoreCredentials(account.Platform,
                Microsoft: new MicrosoftStoreCredentials(c.MicrosoftTenantId ?? string.Empty, c.MicrosoftClientId ?? string.Empty,
                    _encryption.Decrypt(c.MicrosoftClientSecretEncrypted) ?? string.Empty)),
            _ => null,
        };
    }
}
