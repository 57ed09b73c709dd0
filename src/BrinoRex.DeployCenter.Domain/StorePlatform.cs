/*
 * The three store platforms an account can belong to; AppleAppStore is the default.
 */
namespace BrinoRex.DeployCenter.Domain;

public enum StorePlatform
{
    AppleAppStore,
    GooglePlay,
    MicrosoftStore,
}
