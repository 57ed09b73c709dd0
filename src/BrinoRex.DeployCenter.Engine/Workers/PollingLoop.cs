using Microsoft.Extensions.Logging;

namespace BrinoRex.DeployCenter.Engine.Workers;

/// <summary>The background workers' loop: one pass every interval until the host stops; a failed pass is logged.</summary>
internal static class PollingLoop
{
    public static async Task RunAsync(
        Func<CancellationToken, Task> pass, TimeSpan interval, ILogger logger, string failureMessage, CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await pass(stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { logger.LogError(ex, "{Failure}", failureMessage); }
            try { await Task.Delay(interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }
}
