/*
 * Returns the store connector that serves the given platform.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application.StoreConnectors;

public interface IStorePublisherConnectorFactory
{
    IStorePublisherConnector Get(StorePlatform platform);
}
