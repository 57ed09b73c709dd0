/*
 * One app as listed by a store: its store-side id and display name.
 */
namespace BrinoRex.DeployCenter.Application.StoreConnectors;

public sealed record StoreAppInfo(string ExternalAppId, string DisplayName);
