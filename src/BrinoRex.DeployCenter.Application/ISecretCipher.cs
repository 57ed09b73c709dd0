/*
 * Reversible string protection; EnvironmentSecret.CipherText holds values produced by Protect.
 */
namespace BrinoRex.DeployCenter.Application;

public interface ISecretCipher
{
    string Protect(string plaintext);
    string Unprotect(string cipherText);
}
