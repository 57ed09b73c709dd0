namespace BrinoRex.DeployCenter.Application;

/// <summary>A step handler. <see cref="Type"/> is the pipeline step's HandlerType (YAML <c>handler</c>).</summary>
public interface IDeploymentHandler
{
    string Type { get; }

    /// <summary>Runs one step. Throwing fails the step with the exception message; cancellation cancels it.</summary>
    Task<HandlerResult> ExecuteAsync(HandlerExecutionContext context, CancellationToken ct = default);
}
