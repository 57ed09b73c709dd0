using Microsoft.AspNetCore.Http.HttpResults;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine.Notifications;
using BrinoRex.DeployCenter.Engine.Scheduling;

namespace BrinoRex.DeployCenter.Web;

public sealed record ApprovalRequest(string? Actor, string? Comment, Guid? JobExecutionId = null);
public sealed record ApprovalResultDto(Guid ExecutionId, string Status, string Actor, DateTimeOffset ResolvedAt);

public static class DeployApprovalEndpoints
{
    public static IEndpointRouteBuilder MapDeployApprovalEndpoints(this IEndpointRouteBuilder app)
    {
        // The approve route injects no JobScheduler, so approving never sends a deployment event
        // from this handler.
        app.MapPost("/api/deploy/{executionId:guid}/approve", async (Guid executionId, ApprovalRequest request, HttpContext context, IDeploymentExecutionRepository executions, IDeploymentStepExecutionRepository stepExecutions, IDeploymentJobExecutionRepository jobExecutions, CancellationToken ct) =>
            await ResolveApprovalAsync(executionId, approve: true, request, ActorOf(context), executions, stepExecutions, jobExecutions, ct))
            .RequireAuthorization("DeveloperOrAdmin");

        // The reject route injects the scheduler so that a rejection that ends the run can send
        // its event.
        app.MapPost("/api/deploy/{executionId:guid}/reject", async (Guid executionId, ApprovalRequest request, HttpContext context, IDeploymentExecutionRepository executions, IDeploymentStepExecutionRepository stepExecutions, IDeploymentJobExecutionRepository jobExecutions, JobScheduler scheduler, CancellationToken ct) =>
            await ResolveApprovalAsync(executionId, approve: false, request, ActorOf(context), executions, stepExecutions, jobExecutions, ct, scheduler))
            .RequireAuthorization("DeveloperOrAdmin");
        return app;
    }

    /// <summary>
    /// An identity without a name is recorded as "unknown"; the Actor field in the request body is
    /// not read here.
    /// </summary>
    internal static string ActorOf(HttpContext context) => context.User.Identity?.Name ?? "unknown";

    // Dual-mode: target a specific Job's gate via JobExecutionId, else the most recent.
    internal static async Task<Results<Ok<ApprovalResultDto>, NotFound, BadRequest<ApiMessage>>> ResolveApprovalAsync(
        Guid executionId, bool approve, ApprovalRequest request, string actor,
        IDeploymentExecutionRepository executions, IDeploymentStepExecutionRepository stepExecutions,
        IDeploymentJobExecutionRepository? jobExecutions = null, CancellationToken ct = default, JobScheduler? scheduler = null)
    {
        var execution = await executions.GetByIdAsync(executionId, ct);
        if (execution is null) return TypedResults.NotFound();
        // Only a run currently in WaitingForApproval can be resolved; any other status returns 400
        // naming the current status.
        if (execution.Status != DeploymentStatus.WaitingForApproval)
            return TypedResults.BadRequest(new ApiMessage($"Execution is not waiting for approval (current status: {execution.Status})."));

        var all = await stepExecutions.GetByDeploymentAsync(executionId, ct);
        // Only gates still waiting are candidates, so a gate that was already approved or rejected
        // cannot be resolved twice.
        var pending = all.Where(s => s.Status == DeploymentStatus.WaitingForApproval).ToList();
        DeploymentStepExecution? gate;
        if (request?.JobExecutionId is { } targetJobExecutionId)
        {
            gate = pending.FirstOrDefault(s => s.JobExecutionId == targetJobExecutionId);
            if (gate is null) return TypedResults.BadRequest(new ApiMessage($"No approval gate is waiting on job execution '{targetJobExecutionId}'."));
        }
        else
        {
            // Without a JobExecutionId, the most recently started waiting gate is chosen; gates
            // with no StartedAt sort last through MinValue.
            gate = pending.OrderByDescending(s => s.StartedAt ?? DateTimeOffset.MinValue).FirstOrDefault();
            if (gate is null) return TypedResults.BadRequest(new ApiMessage("No approval gate step found on this execution."));
        }

        var now = DateTimeOffset.UtcNow;
        // For a comment "ok" this gives " Comment: ok", appended after the log sentence; a blank
        // comment appends nothing.
        var comment = string.IsNullOrWhiteSpace(request?.Comment) ? string.Empty : " Comment: " + request!.Comment;
        // Log may be null; normalising it lets the += below append instead of starting from null.
        gate.Log ??= string.Empty;

        // The gate's owning Job; null when the gate has none.
        DeploymentJobExecution? gateJob = gate.JobExecutionId is { } gateJobId && jobExecutions is not null
            ? await jobExecutions.GetByIdAsync(gateJobId, ct) : null;

        if (approve)
        {
            gate.Status = DeploymentStatus.Succeeded;
            gate.FinishedAt = now;
            gate.Log += $"\nApproved by {actor} at {now:u}.{comment}";
            await stepExecutions.UpdateAsync(gate, ct);

            // Without a gate job the execution is requeued directly; otherwise only if the job update wins.
            // While another gate still waits, the execution stays WaitingForApproval.
            var mayRequeue = gateJob is null || jobExecutions is null;
            if (gateJob is not null && jobExecutions is not null && gateJob.Status == JobExecutionStatus.WaitingApproval)
            {
                // Resume the gated job: with no runner it is finished; otherwise it goes back to Queued.
                if (!gateJob.RunnerId.HasValue)
                    { gateJob.Status = JobExecutionStatus.Succeeded; gateJob.FinishedAt = now; }
                else
                    { gateJob.Status = JobExecutionStatus.Queued; gateJob.LeaseUntil = null; }
                // If another actor won the conditional update, it owns the transition and the
                // execution must not be flipped back to Queued here.
                mayRequeue = await jobExecutions.TryUpdateAsync(gateJob, ct);
            }

            // The count was taken before this gate was updated and still includes it, so 1 means
            // no other gate is waiting.
            if (mayRequeue && pending.Count == 1)
            {
                execution.Status = DeploymentStatus.Queued;
                // The run resumes, so any earlier finish time is cleared.
                execution.FinishedAt = null;
                await executions.UpdateAsync(execution, ct);
            }
        }
        else
        {
            gate.Status = DeploymentStatus.Cancelled;
            gate.FinishedAt = now;
            gate.Log += $"\nRejected by {actor} at {now:u}.{comment}";
            await stepExecutions.UpdateAsync(gate, ct);

            if (gateJob is not null && jobExecutions is not null)
            {
                // Cancel the gated job and skip its dependents. The gate job is only cancelled while it is
                // still WaitingApproval and the update wins; then the full job set is re-read, skips are
                // propagated against it, and the execution status is recomputed from the jobs.
                if (gateJob.Status == JobExecutionStatus.WaitingApproval)
                {
                    gateJob.Status = JobExecutionStatus.Cancelled;
                    gateJob.FinishedAt = now;
                    gateJob.Error = "Rejected by " + actor + ".";
                    // If this conditional update loses, the step stays Cancelled but the run's
                    // status is left unchanged here.
                    var swapped = await jobExecutions.TryUpdateAsync(gateJob, ct);
                    if (swapped)
                    {
                        // The job set is re-read after the winning update, so skip propagation
                        // starts from the persisted Cancelled gate job.
                        var jobs = await jobExecutions.GetByExecutionAsync(executionId, ct);
                        foreach (var j in JobGraphOps.PropagateSkips(jobs, now))
                            await jobExecutions.TryUpdateAsync(j, ct);
                        var status = JobGraphStatusEvaluator.Evaluate(jobs);
                        execution.Status = status;
                        // FinishedAt is stamped only for Succeeded, Failed or Cancelled; for any
                        // other status it is left as it was.
                        if (status is DeploymentStatus.Succeeded or DeploymentStatus.Failed or DeploymentStatus.Cancelled)
                            execution.FinishedAt = now;
                        await executions.UpdateAsync(execution, ct);
                    }
                }
            }
            else
            {
                // A rejected gate without a job cancels the whole execution.
                execution.Status = DeploymentStatus.Cancelled;
                execution.FinishedAt = now;
                await executions.UpdateAsync(execution, ct);
            }
            // A run ended by the rejection sends its event here; maintenance leaves finished runs alone.
            if (JobScheduler.IsTerminal(execution.Status))
                scheduler?.Notify(new DeploymentEvent(execution.Id, execution.PipelineId,
                    execution.Status == DeploymentStatus.Cancelled ? DeploymentEventKind.Cancelled : DeploymentEventKind.Failed,
                    execution.TriggeredBy, $"Rejected by {actor}.", now));
        }

        // The status returned is the run's status after this call, which can still be
        // WaitingForApproval.
        return TypedResults.Ok(new ApprovalResultDto(execution.Id, execution.Status.ToString(), actor, now));
    }
}
