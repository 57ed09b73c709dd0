/*
 * Reports one external release checkpoint from inside a running step handler.
 */
namespace BrinoRex.DeployCenter.Application;

public interface IExternalReleaseCheckpointReporter
{
    Task ReportAsync(HandlerExecutionContext context, ExternalReleaseCheckpoint checkpoint, CancellationToken ct = default);
}
