/*
 * Encrypts and decrypts store-account credentials with a Data Protection protector under the
 * "StoreSecrets" purpose. Blank values pass through unchanged, and failures are rewrapped in
 * InvalidOperationException with a message meant for users.
 */
using Microsoft.AspNetCore.DataProtection;

namespace BrinoRex.DeployCenter.Web.Services;

/// <summary>
/// Shared Data Protection for stored store-account private keys.
/// </summary>
public sealed class StoreSecretsEncryption
{
    private readonly IDataProtector _protector;

    public StoreSecretsEncryption(IDataProtectionProvider provider, IConfiguration config)
    {
        _protector = provider.CreateProtector("StoreSecrets");

        // The setting defaults to true when absent; setting it to false throws during
        // construction, so encryption cannot be turned off.
        var enabled = config.GetValue("StoreSecrets:EncryptionEnabled", true);
        if (!enabled)
            throw new InvalidOperationException("Store credential encryption cannot be disabled.");
    }

    public string Encrypt(string plaintext)
    {
        // Blank input is returned as is, so empty credentials stay unencrypted and Decrypt hands
        // them back the same way.
        if (string.IsNullOrWhiteSpace(plaintext))
            return plaintext;

        try
        {
            return _protector.Protect(plaintext);
        }
        catch (Exception exc)
        {
            throw new InvalidOperationException(
                "Store credential encryption failed. The credential was not saved.",
                exc);
        }
    }

    public string Decrypt(string ciphertext)
    {
        if (string.IsNullOrWhiteSpace(ciphertext))
            return ciphertext;

        try
        {
            return _protector.Unprotect(ciphertext);
        }
        catch (Exception exc)
        {
            throw new InvalidOperationException(
                "Stored store credentials cannot be decrypted. Restore the Data Protection key ring or re-enter the credential in Deploy Center.",
                exc);
        }
    }

    /// <summary>
    /// Reports whether the value unprotects with this key ring and purpose; blank values and any
    /// failure give false.
    /// </summary>
    public bool IsEncrypted(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;
        try
        {
            _ = _protector.Unprotect(value);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
