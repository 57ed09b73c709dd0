using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// Streams a deploy's step logs to the CLI as server-sent events.
///
/// One connection per active execution — never per log line — so a fleet of
/// concurrent deploys costs one cheap, ~1 Hz polling loop each, independent
/// of log volume. Polling the execution/step-execution repositories (the
/// interactive polling paths this sits beside) is deliberate: no publisher
/// hand-offs, no runner or domain changes.
///
/// Event protocol on this endpoint:
///   event: status  — the execution status whenever it changes
///   event: log     — newly appended log text, tagged with its step id
///   event: done    — terminal: the execution finished, failed or was cancelled
/// plus SSE comment keepalives while a step is quiet.
/// </summary>
public static class DeployLogStreamEndpoints
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads; the anonymous payloads below
    /// are already lowercase.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static IEndpointRouteBuilder MapDeployLogStreamEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/deploy/{executionId:guid}/logs/stream", async (
                Guid executionId,
                HttpContext context,
                IDeploymentExecutionRepository executions,
                IDeploymentStepExecutionRepository stepExecutions,
                CancellationToken ct) =>
            {
                // This first lookup runs before any header is written, so an unknown id can still
                // answer with a plain 404.
                var execution = await executions.GetByIdAsync(executionId, ct);
                if (execution is null)
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }

                context.Response.Headers.ContentType = "text/event-stream";
                context.Response.Headers.CacheControl = "no-cache";
                // Tell any buffering reverse proxy (Nginx/IIS) not to hold events back.
                context.Response.Headers["X-Accel-Buffering"] = "no";

                // Character count already sent per step. Only text past it is emitted, so a log
                // that gets shorter emits nothing.
                var logOffsets = new Dictionary<Guid, int>();
                string? lastStatus = null;

                while (!ct.IsCancellationRequested)
                {
                    // Re-read every pass. If the execution vanishes mid-stream the loop ends
                    // without a done event.
                    execution = await executions.GetByIdAsync(executionId, ct);
                    if (execution is null)
                        break;

                    var steps = await stepExecutions.GetByDeploymentAsync(executionId, ct);
                    // Sorting by Order keeps a pass's log events in step order.
                    foreach (var step in steps.OrderBy(s => s.Order))
                    {
                        var log = step.Log ?? string.Empty;
                        var emitted = logOffsets.TryGetValue(step.Id, out var offset) ? offset : 0;
                        if (log.Length > emitted)
                        {
                            var payload = JsonSerializer.Serialize(new
                            {
                                stepId = step.Id,
                                order = step.Order,
                                status = step.Status.ToString(),
                                text = log[emitted..]
                            }, Json);
                            await WriteEventAsync(context, "log", payload, ct);
                            // Advanced only after the write completes, so a failed write never
                            // skips text.
                            logOffsets[step.Id] = log.Length;
                        }
                    }

                    // Logs go out before status, so a step's final text arrives before done.
                    var status = execution.Status.ToString();
                    if (status != lastStatus)
                    {
                        lastStatus = status;
                        await WriteEventAsync(context, "status", JsonSerializer.Serialize(new { status }, Json), ct);
                    }

                    if (execution.Status is DeploymentStatus.Succeeded or DeploymentStatus.Failed or DeploymentStatus.Cancelled)
                    {
                        await WriteEventAsync(context, "done", JsonSerializer.Serialize(new { status }, Json), ct);
                        break;
                    }

                    // Keepalive comment: keeps intermediaries from timing out a quiet connection.
                    await context.Response.WriteAsync(": ping\n\n", ct);
                    await context.Response.Body.FlushAsync(ct);
                    // A client disconnect cancels this delay with OperationCanceledException
                    // rather than waiting out the interval.
                    await Task.Delay(PollInterval, ct);
                }
            })
            .RequireAuthorization("DeveloperOrAdmin");

        return app;
    }

    /// <summary>
    /// The payload is compact JSON with any newlines escaped, so one data line holds it. The blank
    /// line ends the event.
    /// </summary>
    private static async Task WriteEventAsync(HttpContext context, string eventName, string data, CancellationToken ct)
    {
        await context.Response.WriteAsync($"event: {eventName}\n", ct);
        await context.Response.WriteAsync($"data: {data}\n\n", ct);
        await context.Response.Body.FlushAsync(ct);
    }
}
