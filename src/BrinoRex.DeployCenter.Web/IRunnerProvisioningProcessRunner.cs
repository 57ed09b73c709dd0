using BrinoRex.DeployCenter.Domain.Models;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// Implementations return the program's outcome as a result; only a timeout is surfaced as an
/// exception.
/// </summary>
public interface IRunnerProvisioningProcessRunner
{
    /// <summary>Runs a host program; throws <see cref="TimeoutException"/> (after killing it) when it outlives <paramref name="timeoutSeconds"/>.</summary>
    Task<RunnerProvisioningProcessResult> RunAsync(
        string fileName,
        IReadOnlyList<string> arguments,
        string? workingDirectory,
        int timeoutSeconds,
        CancellationToken ct = default);
}
