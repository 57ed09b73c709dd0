/*
 * Serves the HTTP API under /api/deploy for reading and managing deployment executions: a detail
 * view, cancel, three kinds of retry, archive and unarchive, delete, and batch archive. Most
 * handlers first load the execution and return 404 if it is missing, then call the repository or
 * the deployment service; an InvalidOperationException from a retry becomes a 400 carrying the
 * exception's message. The detail view combines step executions, the retry chain, and an optional
 * job list. For each job it works out whether the job is ready and, if not schedulable, which
 * runner filter stopped it. The job and runner repositories are optional parameters, and the
 * job-related output degrades to null or is skipped when they are absent.
 */
using System.Security.Claims;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine.Scheduling;
using BrinoRex.DeployCenter.Engine.Handlers;

namespace BrinoRex.DeployCenter.Web;

public static class DeployOperationsEndpoints
{
    public static void MapDeployOperationsEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route in the group needs the DeveloperOrAdmin policy; the per-route calls below
        // repeat that same policy, while the GET route relies on the group alone.
        var group = app.MapGroup("/api/deploy")
            .RequireAuthorization("DeveloperOrAdmin");

        // The route segment is named executionId here (id elsewhere) so it binds to the handler's
        // executionId parameter.
        group.MapGet("/{executionId:guid}", GetExecutionDetailsAsync);

        group.MapPost("/{id:guid}/cancel", CancelAsync)
            .RequireAuthorization("DeveloperOrAdmin");

        group.MapPost("/{id:guid}/retry", RetryAsync)
            .RequireAuthorization("DeveloperOrAdmin");

        group.MapPost("/{id:guid}/retry-from-step", RetryFromStepAsync)
            .RequireAuthorization("DeveloperOrAdmin");

        group.MapPost("/{id:guid}/retry-failed-jobs", RetryFailedJobsAsync)
            .RequireAuthorization("DeveloperOrAdmin");

        group.MapPost("/{id:guid}/archive", ArchiveAsync)
            .RequireAuthorization("DeveloperOrAdmin");

        group.MapPost("/{id:guid}/unarchive", UnarchiveAsync)
            .RequireAuthorization("DeveloperOrAdmin");

        group.MapDelete("/{id:guid}", DeleteAsync)
            .RequireAuthorization("DeveloperOrAdmin");

        group.MapPost("/batch-archive", BatchArchiveAsync)
            .RequireAuthorization("DeveloperOrAdmin");
    }

    /// <summary>
    /// Builds the detail response from the execution, its ordered step executions with step names,
    /// the retry chain it belongs to, and the job list from BuildJobsAsync; returns 404 only when
    /// the execution itself is missing.
    /// </summary>
    internal static async Task<IResult> GetExecutionDetailsAsync(
        Guid executionId,
        IDeploymentExecutionRepository executions,
        IDeploymentStepExecutionRepository stepExecutions,
        IPipelineStepRepository pipelineSteps,
        IDeploymentJobExecutionRepository? jobExecutions = null,
        IRunnerRepository? runners = null,
        CancellationToken ct = default)
    {
        var execution = await executions.GetByIdAsync(executionId, ct);
        if (execution is null)
        {
            return TypedResults.NotFound();
        }

        var orderedPipelineSteps = await pipelineSteps.GetOrderedByPipelineAsync(execution.PipelineId, ct);
        // Maps pipeline step id to name; ToDictionary throws if the repository returns two steps
        // with the same id.
        var stepsByPipelineStepId = orderedPipelineSteps.ToDictionary(static s => s.Id, static s => s.Name);

        var stepExecutionRows = await stepExecutions.GetByDeploymentAsync(executionId, ct);
        // Steps are sorted by Order, then by start time; unstarted steps use
        // DateTimeOffset.MaxValue, so they sort after started steps that share the same Order.
        var stepExecutionList = stepExecutionRows
            .OrderBy(static se => se.Order)
            .ThenBy(static se => se.StartedAt ?? DateTimeOffset.MaxValue)
            .ToList();
        var steps = stepExecutionList
            .Select(se => new DeploymentStepExecutionDto(
                se.Id,
                se.PipelineStepId,
                se.Order,
                stepsByPipelineStepId.TryGetValue(se.PipelineStepId, out var stepName) ? stepName : null,
                se.Status.ToString(),
                se.StartedAt,
                se.FinishedAt,
                se.Log))
            .ToList();

        // An execution with no RootExecutionId is its own root, so the first run of a chain and
        // its retries resolve to the same root id.
        var rootId = execution.RootExecutionId ?? execution.Id;
        var chain = (await executions.GetChainByRootIdAsync(rootId, ct)).ToList();
        // If the chain query does not return the requested execution, it is put at the front so
        // the response always contains it.
        if (chain.All(e => e.Id != execution.Id))
        {
            chain.Insert(0, execution);
        }

        IReadOnlyList<DeploymentJobExecutionDto>? jobs = await BuildJobsAsync(
            execution,
            orderedPipelineSteps,
            stepExecutionList,
            steps,
            jobExecutions,
            runners,
            ct);

        return TypedResults.Ok(new DeploymentExecutionDetailsDto(
            ToSummary(execution),
            steps,
            chain.Select(ToSummary).ToList(),
            jobs));
    }

    /// <summary>
    /// Returns null, not an empty list, when no job repository is available or the execution has no
    /// job rows; otherwise returns one DTO per job row, in the row order, with its steps attached.
    /// </summary>
    private static async Task<IReadOnlyList<DeploymentJobExecutionDto>?> BuildJobsAsync(
        DeploymentExecution execution,
        IReadOnlyList<PipelineStep> pipelineSteps,
        IReadOnlyList<DeploymentStepExecution> stepExecutionRows,
        IReadOnlyList<DeploymentStepExecutionDto> stepDtos,
        IDeploymentJobExecutionRepository? jobExecutions,
        IRunnerRepository? runners,
        CancellationToken ct)
    {
        if (jobExecutions is null)
        {
            return null;
        }

        var jobRows = await jobExecutions.GetByExecutionAsync(execution.Id, ct);
        if (jobRows.Count == 0)
        {
            return null;
        }

        var stepDtoById = stepDtos.ToDictionary(static s => s.Id);
        // Step rows without a JobExecutionId are attached to the job whose key is "default"; if
        // there is no such job they group under Guid.Empty and match no job.
        var defaultJobId = jobRows.FirstOrDefault(static j => j.JobKey == "default")?.Id;
        var stepsByJob = stepExecutionRows
            .GroupBy(se => se.JobExecutionId ?? defaultJobId ?? Guid.Empty)
            .ToDictionary(
                static g => g.Key,
                g => g.Select(se => stepDtoById[se.Id]).ToList());

        var onlineRunners = new List<OnlineRunner>();
        if (runners is not null)
        {
            // Online status is judged against a single timestamp so every runner is checked at the
            // same instant.
            var now = DateTimeOffset.UtcNow;
            var runnerList = await runners.GetAllAsync(ct);
            onlineRunners = runnerList
                .Where(r => r.IsEnabled && r.IsOnline(now))
                .Select(r => new OnlineRunner(
                    JobGraphJson.ParseCapabilities(r.CapabilitiesJson),
                    JobGraphJson.ParseAllowedPipelines(r.AllowedPipelinesJson),
                    !string.Equals(r.Name, "embedded", StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }

        return jobRows.Select(job =>
        {
            // A job is ready only while Pending and once JobGraphOps says its dependencies have
            // succeeded; jobs that are running or finished are never ready.
            var ready = job.Status == JobExecutionStatus.Pending
                && JobGraphOps.DependenciesSucceeded(job, jobRows);
            // The blocker is computed only for ready jobs and only when the runner repository is
            // present; the Blocked flag in the DTO is simply whether a blocker name came back.
            var blocked = ready && runners is not null
                ? GetSchedulingBlocker(execution, job, pipelineSteps, onlineRunners)
                : null;
            return new DeploymentJobExecutionDto(
                job.Id,
                job.JobKey,
                job.Name,
                job.Order,
                job.Status.ToString(),
                JobGraphJson.ParseDependsOn(job.DependsOnJson),
                job.RunnerId,
                job.RunnerName,
                job.Attempt,
                job.QueuedAt,
                job.StartedAt,
                job.FinishedAt,
                job.Error,
                ready,
                blocked is not null,
                stepsByJob.TryGetValue(job.Id, out var steps) ? steps : [],
                blocked);
        }).ToList();
    }

    /// <summary>
    /// Narrows the online runners stage by stage and returns the name of the first stage that
    /// leaves none: requirements, secureTransport, embeddedRunner, pipelineScope; null means at
    /// least one runner survives all stages. Example: two runners meet the requirements, the job's
    /// steps need secure transport and only one is secure, a step uses a strategy handler and that
    /// runner lacks label:embedded, so the result is "embeddedRunner".
    /// </summary>
    private static string? GetSchedulingBlocker(
        DeploymentExecution execution,
        DeploymentJobExecution job,
        IReadOnlyList<PipelineStep> pipelineSteps,
        IReadOnlyList<OnlineRunner> onlineRunners)
    {
        var withRequirements = onlineRunners
            .Where(runner => RunnerCapabilityMatcher.Matches(job.RequirementsJson, runner.Capabilities))
            .ToList();
        if (withRequirements.Count == 0)
        {
            return "requirements";
        }

        var jobSteps = JobScheduler.StepsForJob(execution, job, pipelineSteps);
        // When the job's steps do not need secure transport, the requirement-matching set passes
        // through unchanged.
        var transportEligible = withRequirements;
        if (JobSecretTransportPolicy.RequiresSecureRunnerTransport(jobSteps))
        {
            transportEligible = withRequirements
                .Where(runner => RunnerTransportSecurity.IsSecure(runner.Capabilities))
                .ToList();
            if (transportEligible.Count == 0)
            {
                return "secureTransport";
            }
        }

        var strategyEligible = transportEligible;
        // Steps with a deployment strategy handler can only run on runners whose capabilities
        // contain the key label:embedded.
        if (jobSteps.Any(step => DeploymentStrategyHandlerBase.IsStrategyHandler(step.HandlerType)))
        {
            strategyEligible = transportEligible
                .Where(runner => runner.Capabilities.ContainsKey("label:embedded"))
                .ToList();
            if (strategyEligible.Count == 0)
            {
                return "embeddedRunner";
            }
        }

        // Passes if any remaining runner is unscoped or lists this execution's pipeline.
        if (!strategyEligible.Any(runner =>
                !runner.RequiresPipelineScope || runner.AllowedPipelines.Contains(execution.PipelineId)))
        {
            return "pipelineScope";
        }

        return null;
    }

    /// <summary>
    /// Snapshot of an enabled, online runner with its capabilities and allowed pipelines already
    /// parsed from JSON, so each job's check reuses it without parsing again.
    /// </summary>
    private sealed record OnlineRunner(
        IReadOnlyDictionary<string, string> Capabilities,
        IReadOnlyList<Guid> AllowedPipelines,
        bool RequiresPipelineScope);

    internal static async Task<IResult> CancelAsync(
          Guid id,
        IDeploymentExecutionRepository executions,
        IDeploymentService service,
        CancellationToken ct)
    {
        // Checking existence first makes an unknown id return 404 instead of the 400 used when the
        // service refuses to cancel.
        var existing = await executions.GetByIdAsync(id, ct);
        if (existing is null)
        {
            return TypedResults.NotFound();
        }

        var cancelled = await service.CancelDeploymentAsync(id, ct);
        if (!cancelled)
        {
            return TypedResults.BadRequest(new ApiMessage(
                "Cannot cancel deployment. Only pending or running deployments can be cancelled."));
        }

        return TypedResults.Ok(new ApiMessage("Deployment cancelled successfully."));
    }

    internal static async Task<IResult> RetryAsync(
        Guid id,
        ClaimsPrincipal user,
        IDeploymentExecutionRepository executions,
        IDeploymentService service,
        CancellationToken ct)
    {
        var existing = await executions.GetByIdAsync(id, ct);
        if (existing is null)
        {
            return TypedResults.NotFound();
        }

        try
        {
            // The retry is recorded as triggered by the caller's identity name, or "System" when
            // there is none.
            var retry = await service.RetryDeploymentAsync(id, TriggeredBy(user), cancellationToken: ct);
            return TypedResults.Ok(ToSummary(retry));
        }
        catch (InvalidOperationException ex)
        {
            return TypedResults.BadRequest(new ApiMessage(ex.Message));
        }
    }

    internal static async Task<IResult> RetryFromStepAsync(
        Guid id,
        int? order,
        ClaimsPrincipal user,
        IDeploymentExecutionRepository executions,
        IDeploymentService service,
        IDeploymentJobExecutionRepository? jobExecutions = null,
        CancellationToken ct = default)
    {
        // Null, zero and negative orders are rejected before any database lookup.
        if (order is null or <= 0)
        {
            return ManagementApiValidation.ValidationError("order", "Valid step order is required.");
        }

        var existing = await executions.GetByIdAsync(id, ct);
        if (existing is null)
        {
            return TypedResults.NotFound();
        }

        if (jobExecutions is not null)
        {
            var jobRows = await jobExecutions.GetByExecutionAsync(id, ct);
            // Any job row linked to a pipeline job marks a job-graph execution, which this
            // endpoint refuses; the check is skipped when the job repository is not injected.
            if (jobRows.Any(j => j.PipelineJobId is not null))
            {
                return TypedResults.BadRequest(new ApiMessage(
                    "Retry-from-step is only available for legacy single-job executions. Use retry-failed-jobs for job-graph pipelines."));
            }
        }

        try
        {
            var retry = await service.RetryFromStepAsync(id, order.Value, TriggeredBy(user), cancellationToken: ct);
            return TypedResults.Ok(ToSummary(retry));
        }
        catch (InvalidOperationException ex)
        {
            return TypedResults.BadRequest(new ApiMessage(ex.Message));
        }
    }

    internal static async Task<IResult> RetryFailedJobsAsync(
        Guid id,
        ClaimsPrincipal user,
        IDeploymentExecutionRepository executions,
        IDeploymentService service,
        CancellationToken ct = default)
    {
        var existing = await executions.GetByIdAsync(id, ct);
        if (existing is null)
        {
            return TypedResults.NotFound();
        }

        try
        {
            // Like the other retries, the new execution's summary is returned, and service-side
            // rule violations surface as 400 with the service's message.
            var retry = await service.RetryFailedJobsAsync(id, TriggeredBy(user), cancellationToken: ct);
            return TypedResults.Ok(ToSummary(retry));
        }
        catch (InvalidOperationException ex)
        {
            return TypedResults.BadRequest(new ApiMessage(ex.Message));
        }
    }

    internal static async Task<IResult> ArchiveAsync(
        Guid id,
        IDeploymentExecutionRepository executions,
        CancellationToken ct)
    {
        var existing = await executions.GetByIdAsync(id, ct);
        if (existing is null)
        {
            return TypedResults.NotFound();
        }

        // Unlike the batch endpoint, this does not skip executions that are already archived; the
        // repository call runs regardless.
        await executions.ArchiveAsync(id, ct);
        return TypedResults.Ok(new ApiMessage("Deployment archived successfully."));
    }

    internal static async Task<IResult> UnarchiveAsync(
        Guid id,
        IDeploymentExecutionRepository executions,
        CancellationToken ct)
    {
        var existing = await executions.GetByIdAsync(id, ct);
        if (existing is null)
        {
            return TypedResults.NotFound();
        }

        await executions.UnarchiveAsync(id, ct);
        return TypedResults.Ok(new ApiMessage("Deployment unarchived successfully."));
    }

    internal static async Task<IResult> DeleteAsync(
        Guid id,
        IDeploymentExecutionRepository executions,
        CancellationToken ct)
    {
        var existing = await executions.GetByIdAsync(id, ct);
        if (existing is null)
        {
            return TypedResults.NotFound();
        }

        // The existence check makes deleting an unknown id a 404 rather than a silent success.
        await executions.DeleteAsync(id, ct);
        return TypedResults.Ok(new ApiMessage("Deployment deleted successfully."));
    }

    /// <summary>
    /// Archives each distinct id that exists and is not yet archived, silently skipping the rest.
    /// The result pairs the raw request count, duplicates included, with the number actually
    /// archived. Example: ids [A, A, B] with B already archived gives 3 and 1.
    /// </summary>
    internal static async Task<IResult> BatchArchiveAsync(
        BatchArchiveRequest request,
        IDeploymentExecutionRepository executions,
        CancellationToken ct)
    {
        // A null or empty id list is a validation error, not a no-op success.
        if (request.Ids is null || request.Ids.Count == 0)
        {
            return ManagementApiValidation.ValidationError("ids", "At least one deployment id is required.");
        }

        var archived = 0;
        foreach (var id in request.Ids.Distinct())
        {
            var existing = await executions.GetByIdAsync(id, ct);
            if (existing is null || existing.IsArchived)
            {
                continue;
            }

            await executions.ArchiveAsync(id, ct);
            archived++;
        }

        return TypedResults.Ok(new BatchArchiveResultDto(request.Ids.Count, archived));
    }

    /// <summary>
    /// Falls back to "System" when the principal has no identity, a null name, or a whitespace-only
    /// name.
    /// </summary>
    internal static string TriggeredBy(ClaimsPrincipal user) =>
        user.Identity?.Name is { } name && !string.IsNullOrWhiteSpace(name) ? name : "System";

    /// <summary>
    /// Flattens an execution into the summary DTO used by the detail, chain and retry responses,
    /// with the status enum converted to its name string.
    /// </summary>
    internal static DeploymentExecutionSummaryDto ToSummary(DeploymentExecution execution) =>
        new(
            execution.Id,
            execution.PipelineId,
            execution.Status.ToString(),
            execution.TriggeredBy,
            execution.Note,
            execution.CreatedAt,
            execution.StartedAt,
            execution.FinishedAt,
            execution.IsArchived,
            execution.StartFromStepOrder,
            execution.RootExecutionId,
            execution.ParentExecutionId);
}
