namespace BrinoRex.DeployCenter.Application.StoreConnectors;

/// <summary>App Store Connect API key: issuer, key id and the .p8 (PKCS#8 EC P-256) PEM.</summary>
public sealed record AppleStoreCredentials(string IssuerId, string KeyId, string PrivateKeyPem);
