namespace BrinoRex.DeployCenter.Application.StoreConnectors;

public interface IStoreCredentialsProvider
{
    /// <summary>The decrypted credentials of an account, or null when the account or its credentials are missing.</summary>
    Task<StoreCredentials?> GetAsync(Guid storeAccountId, CancellationToken ct = default);
}
