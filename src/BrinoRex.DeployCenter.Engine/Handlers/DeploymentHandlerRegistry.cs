using BrinoRex.DeployCenter.Application;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.DeployCenter.Engine.Handlers;

/// <summary>
/// Handlers are transient and may take scoped services, so they are created per step in the step's scope;
/// the registry itself only keeps the list of types.
/// </summary>
public sealed class DeploymentHandlerRegistry(IServiceScopeFactory scopes) : IDeploymentHandlerRegistry
{
    private IReadOnlyCollection<string>? _types;

    public IReadOnlyCollection<string> HandlerTypes => _types ??= LoadTypes();

    private IReadOnlyCollection<string> LoadTypes()
    {
        using var scope = scopes.CreateScope();
        return scope.ServiceProvider.GetServices<IDeploymentHandler>().Select(h => h.Type)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public IDeploymentHandler? Resolve(IServiceProvider services, string handlerType) =>
        services.GetServices<IDeploymentHandler>()
            .FirstOrDefault(h => string.Equals(h.Type, handlerType, StringComparison.OrdinalIgnoreCase));
}
