/*
 * Credentials for one store account: the Platform plus platform-specific credential objects, each
 * defaulting to null.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application.StoreConnectors;

public sealed record StoreCredentials(
    StorePlatform Platform,
    AppleStoreCredentials? Apple = null,
    GooglePlayCredentials? GooglePlay = null,
    MicrosoftStoreCredentials? Microsoft = null);
