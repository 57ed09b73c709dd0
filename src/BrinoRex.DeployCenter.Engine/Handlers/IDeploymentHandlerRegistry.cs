using BrinoRex.DeployCenter.Application;

namespace BrinoRex.DeployCenter.Engine.Handlers;

/// <summary>Finds the step handler for a handler type.</summary>
public interface IDeploymentHandlerRegistry
{
    /// <summary>The handler of <paramref name="handlerType"/>, created in <paramref name="services"/> (the step's scope); null when unknown.</summary>
    IDeploymentHandler? Resolve(IServiceProvider services, string handlerType);
}
