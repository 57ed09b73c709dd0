/*
 * Picks the store connector for a platform from all registered connectors.
 */
using BrinoRex.DeployCenter.Application.StoreConnectors;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Engine.StoreConnectors;

public sealed class StorePublisherConnectorFactory(IEnumerable<IStorePublisherConnector> connectors) : IStorePublisherConnectorFactory
{
    /// <summary>
    /// The first match wins, and no match throws StoreConnectorException.
    /// </summary>
    public IStorePublisherConnector Get(StorePlatform platform) =>
        connectors.FirstOrDefault(c => c.Platform == platform)
        ?? throw new StoreConnectorException($"No store connector is registered for {platform}.");
}
