namespace BrinoRex.DeployCenter.Application.StoreConnectors;

/// <summary>A store refused a call or answered something unusable.</summary>
public sealed class StoreConnectorException(string message) : Exception(message);
