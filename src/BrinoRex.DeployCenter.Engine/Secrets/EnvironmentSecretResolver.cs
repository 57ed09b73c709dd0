/*
 * Loads an environment's stored secrets and decrypts each one into a name-to-value map. A secret
 * that fails to decrypt is logged and left out, and the other secrets are still returned.
 */
using BrinoRex.DeployCenter.Application;
using Microsoft.Extensions.Logging;

namespace BrinoRex.DeployCenter.Engine.Secrets;

/// <summary>Decrypts an environment's secrets for one execution.</summary>
public sealed class EnvironmentSecretResolver(
    IEnvironmentSecretRepository secrets, ISecretCipher cipher, ILogger<EnvironmentSecretResolver> logger)
{
    public async Task<IReadOnlyDictionary<string, string>> ResolveAsync(Guid environmentId, CancellationToken ct = default)
    {
        // Names match without regard to case. When two names differ only by case, the one that
        // comes later in repository order overwrites the earlier.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var secret in await secrets.GetByEnvironmentAsync(environmentId, ct))
        {
            try { values[secret.Name] = cipher.Unprotect(secret.CipherText); }
            catch (Exception ex) { logger.LogWarning(ex, "Environment secret {Name} could not be decrypted.", secret.Name); }
        }
        return values;
    }
}
