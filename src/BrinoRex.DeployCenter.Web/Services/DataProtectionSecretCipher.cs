/*
 * Wraps an ASP.NET Core Data Protection protector under one fixed purpose string, so values
 * protected here unprotect only with a protector built from the same key ring and purpose.
 */
using Microsoft.AspNetCore.DataProtection;
using BrinoRex.DeployCenter.Application;

namespace BrinoRex.DeployCenter.Web.Services;

/// <summary>
/// ASP.NET Core Data Protection implementation of the application-side
/// ISecretCipher contract.
/// </summary>
public sealed class DataProtectionSecretCipher : ISecretCipher
{
    private const string Purpose = "DeployCenter.EnvironmentSecrets";

    private readonly IDataProtector _protector;

    public DataProtectionSecretCipher(IDataProtectionProvider provider)
    {
        _protector = provider.CreateProtector(Purpose);
    }

    public string Protect(string plaintext)   => _protector.Protect(plaintext);
    public string Unprotect(string cipherText) => _protector.Unprotect(cipherText);
}
