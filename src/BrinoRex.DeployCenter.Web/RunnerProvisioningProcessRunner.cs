/*
 * Starts a host program directly, with each argument passed separately, and captures its standard
 * output and error. It waits for exit under a timeout linked to the caller's token. When the wait
 * ends early, the whole process tree is killed. Caller cancellation surfaces as cancellation; the
 * timeout surfaces as a TimeoutException.
 */
using System.Diagnostics;
using BrinoRex.DeployCenter.Domain.Models;

namespace BrinoRex.DeployCenter.Web;

/// <summary>Runs host programs (prlctl, dotnet, tar) with captured output and a hard timeout.</summary>
public sealed class RunnerProvisioningProcessRunner : IRunnerProvisioningProcessRunner
{
    public async Task<RunnerProvisioningProcessResult> RunAsync(
        string fileName,
        IReadOnlyList<string> arguments,
        string? workingDirectory,
        int timeoutSeconds,
        CancellationToken ct = default)
    {
        var info = new ProcessStartInfo(fileName)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WorkingDirectory = workingDirectory ?? string.Empty,
        };
        // ArgumentList quotes each entry itself, so arguments containing spaces or quotes reach
        // the program intact without manual escaping.
        foreach (var argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }

        using var process = Process.Start(info)
            ?? throw new InvalidOperationException($"Could not start '{fileName}'.");
        // Both streams are drained concurrently from the start so a full pipe cannot block the
        // child. They take no token, so they finish once the process exits or is killed.
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Timeouts below one second are raised to one; for example, 0 becomes 1.
        timeout.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, timeoutSeconds)));
        try
        {
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Kill can throw if the process exited between the timeout and this call; that case is
            // ignored.
            try { process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            // If the caller's token fired, the exception is cancellation; otherwise the linked
            // timeout fired and a TimeoutException is raised instead.
            ct.ThrowIfCancellationRequested();
            throw new TimeoutException($"'{Path.GetFileName(fileName)}' did not finish within {timeoutSeconds} seconds.");
        }

        return new RunnerProvisioningProcessResult(process.ExitCode, await output.ConfigureAwait(false), await error.ConfigureAwait(false));
    }
}
