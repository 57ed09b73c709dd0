using BrinoRex.DeployCenter.Application;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.DeployCenter.Engine.Handlers;

/// <summary>Handlers are transient and may take scoped services, so they are created per step in the step's scope.</summary>
public sealed class DeploymentHandlerRegistry : IDeploymentHandlerRegistry
{
    public IDeploymentHandler? Resolve(IServiceProvider services, string handlerType) =>
        services.GetServices<IDeploymentHandler>()
            .FirstOrDefault(h => string.Equals(h.Type, handlerType, StringComparison.OrdinalIgnoreCase));
}
