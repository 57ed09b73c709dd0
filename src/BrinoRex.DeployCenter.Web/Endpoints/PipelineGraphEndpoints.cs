/*
 * Serves a pipeline's job graph over HTTP: GET reads job rows and step rows and turns them into a
 * node list plus a step-to-job-key map, and PUT checks a submitted graph against the pipeline's
 * current steps before storing it. PutGraphAsync gathers every problem into one field-keyed error
 * map, runs PipelineGraphValidator over job definitions built from the nodes and their assigned
 * steps, and writes only when no error was found. After writing, PUT calls GetGraphAsync, so both
 * endpoints return the same response shape; ToNode is the read-side inverse of the JSON
 * serialization done on write.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine.Scheduling;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// Graph view of a pipeline's step-group DAG. GET loads the graph from the
/// existing `jobs` / `depends_on` columns; PUT validates the whole graph with
/// <see cref="PipelineGraphValidator"/> and replaces the graph atomically, then returns the
/// freshly-read graph. Both require Developer or Admin, like every other pipeline mutation.
/// </summary>
public static class PipelineGraphEndpoints
{
    /// <summary>Registers the graph endpoints and returns the builder.</summary>
    public static IEndpointRouteBuilder MapPipelineGraphEndpoints(this IEndpointRouteBuilder app)
    {
        // Both routes sit under this group, so the DeveloperOrAdmin policy applies to GET and PUT
        // alike.
        RouteGroupBuilder manage = app.MapGroup("/api/manage").RequireAuthorization("DeveloperOrAdmin");

        // GET: load the graph.
        manage.MapGet("/pipelines/{pipelineId:guid}/graph", GetGraphAsync);

        // PUT: validate, then replace the whole graph atomically.
        manage.MapPut("/pipelines/{pipelineId:guid}/graph", PutGraphAsync)
            .RequireAuthorization("DeveloperOrAdmin");

        // The root builder, not the group, is returned, so further mappings chained on it are not
        // prefixed with /api/manage.
        return app;
    }

    /// <summary>Loads the graph (a single legacy default job, or multiple jobs).</summary>
    internal static async Task<IResult> GetGraphAsync(
        Guid pipelineId,
        IPipelineRepository pipelines,
        IPipelineJobRepository pipelineJobs,
        IPipelineStepRepository pipelineSteps,
        CancellationToken ct = default)
    {
        // An unknown pipeline id ends with 404 before any job or step lookup.
        Pipeline? pipeline = await pipelines.GetByIdAsync(pipelineId, ct);
        if (pipeline is null)
        {
            return TypedResults.NotFound();
        }

        IReadOnlyList<PipelineJob> jobs = await pipelineJobs.GetByPipelineAsync(pipelineId, ct);
        IReadOnlyList<PipelineStep> steps = await pipelineSteps.GetOrderedByPipelineAsync(pipelineId, ct);

        // With no job rows the pipeline has not been split into jobs yet, so one synthetic node is
        // returned with Guid.Empty as its Id and every step mapped to its key "default".
        if (jobs.Count == 0)
        {
            // No jobs yet: every step is part of the implicit default job.
            Dictionary<Guid, string> defaultAssignments = steps.ToDictionary(s => s.Id, _ => "default");
            return TypedResults.Ok(new PipelineGraphDto(
                IsLegacyDefault: true,
                Jobs: new[]
                {
                    new PipelineJobGraphNodeDto(
                        Id: Guid.Empty,
                        Key: "default",
                        Name: "default",
                        Order: 1,
                        DependsOn: Array.Empty<string>(),
                        Requirements: Array.Empty<RequirementDefinition>(),
                        ArtifactInputs: Array.Empty<ArtifactInputDefinition>(),
                        TimeoutMinutes: null, RetryOnRunnerLoss: false),
                },
                StepAssignments: defaultAssignments));
        }

        Dictionary<Guid, string> keyById = jobs.ToDictionary(j => j.Id, j => j.Key);
        // Steps whose JobId is null, or points at a job not in this pipeline, are left out of the
        // map rather than reported.
        Dictionary<Guid, string> assignments = steps
            .Where(s => s.JobId is not null && keyById.ContainsKey(s.JobId.Value))
            .ToDictionary(s => s.Id, s => keyById[s.JobId!.Value]);

        return TypedResults.Ok(new PipelineGraphDto(
            IsLegacyDefault: false,
            Jobs: jobs.Select(ToNode).ToList(),
            StepAssignments: assignments));
    }

    /// <summary>Validates and replaces the whole graph (nodes + assignments) atomically.</summary>
    internal static async Task<IResult> PutGraphAsync(
        Guid pipelineId,
        PipelineGraphWriteRequest request,
        IPipelineRepository pipelines,
        IPipelineJobRepository pipelineJobs,
        IPipelineStepRepository pipelineSteps,
        CancellationToken ct = default)
    {
        // As in GET, a missing pipeline returns 404 before the request body is examined.
        Pipeline? pipeline = await pipelines.GetByIdAsync(pipelineId, ct);
        if (pipeline is null)
        {
            return TypedResults.NotFound();
        }

        // Null keys become empty strings so that the ordinal sets and dictionaries below never
        // hold a null key; a missing Jobs list counts as zero nodes.
        IReadOnlyList<PipelineJobGraphNodeDto> nodes = (request.Jobs ?? Array.Empty<PipelineJobGraphNodeDto>()).Select(n => n with { Key = n.Key ?? "" }).ToList();
        IReadOnlyDictionary<Guid, string> assignments = request.StepAssignments
            ?? new Dictionary<Guid, string>();

        // All steps are loaded, including ones about to be deleted, so deleted ids and assignment
        // ids can be checked for membership in this pipeline.
        IReadOnlyList<PipelineStep> allSteps = await pipelineSteps.GetOrderedByPipelineAsync(pipelineId, ct);
        IReadOnlyList<Guid> deletedStepIds = request.DeletedStepIds ?? Array.Empty<Guid>();
        HashSet<Guid> deletedStepIdSet = deletedStepIds.ToHashSet();

        // Errors are grouped by field name and each field can hold several messages, so the client
        // sees every problem at once instead of only the first.
        var errors = new Dictionary<string, List<string>>();
        void AddError(string field, string message)
        {
            if (!errors.TryGetValue(field, out List<string>? list))
            {
                errors[field] = list = new List<string>();
            }
            list.Add(message);
        }

        // Duplicates are found by comparing sizes: deleting [a, a, b] gives a set of 2 and a list
        // of 3, which yields one error.
        if (deletedStepIdSet.Count != deletedStepIds.Count)
        {
            AddError("deletedStepIds", "A step can be deleted only once in a graph save.");
        }

        HashSet<Guid> stepIds = allSteps.Select(step => step.Id).ToHashSet();
        foreach (Guid deletedStepId in deletedStepIdSet)
        {
            if (!stepIds.Contains(deletedStepId))
            {
                AddError("deletedStepIds", $"Step '{deletedStepId}' does not belong to this pipeline.");
            }
        }

        // Only the surviving steps must be assigned to a job; deleted steps are exempt.
        List<PipelineStep> steps = allSteps
            .Where(step => !deletedStepIdSet.Contains(step.Id))
            .ToList();

        // Step assignments must target an existing step and an existing node key.
        HashSet<string> nodeKeys = nodes.Select(n => n.Key).ToHashSet(StringComparer.Ordinal);
        Dictionary<string, List<PipelineStep>> stepsByJobKey = new(StringComparer.Ordinal);
        foreach (PipelineStep step in steps)
        {
            // A missing or whitespace-only key counts as unassigned, and the step is not added to
            // any job's list.
            if (!assignments.TryGetValue(step.Id, out string? jobKey) || string.IsNullOrWhiteSpace(jobKey))
            {
                AddError("stepAssignments", $"Step '{step.Name}' ({step.Id}) is not assigned to a job.");
                continue;
            }

            // Keys are compared ordinally, so "Build" does not match a node keyed "build".
            if (!nodeKeys.Contains(jobKey))
            {
                AddError("stepAssignments", $"Step '{step.Name}' ({step.Id}) references unknown job '{jobKey}'.");
                continue;
            }

            if (!stepsByJobKey.TryGetValue(jobKey, out List<PipelineStep>? assigned))
            {
                stepsByJobKey[jobKey] = assigned = new List<PipelineStep>();
            }
            assigned.Add(step);
        }

        // This pass runs over the request's own map, catching entries the step loop cannot see:
        // assignments for steps being deleted and ids that are not steps of this pipeline.
        foreach ((Guid assignmentStepId, string assignedJobKey) in assignments)
        {
            if (deletedStepIdSet.Contains(assignmentStepId))
            {
                AddError("stepAssignments", $"Deleted step '{assignmentStepId}' cannot be assigned to job '{assignedJobKey}'.");
                continue;
            }

            if (!stepIds.Contains(assignmentStepId))
            {
                AddError("stepAssignments", $"Assignment references unknown step '{assignmentStepId}' (job '{assignedJobKey}').");
            }
        }

        // Full-graph validation.
        List<GraphJobDefinition> definitions = nodes.Select(n => new GraphJobDefinition(
            Key: n.Key,
            DependsOn: n.DependsOn ?? Array.Empty<string>(),
            ArtifactInputJobKeys: (n.ArtifactInputs ?? Array.Empty<ArtifactInputDefinition>())
                .Select(i => i.FromJob)
                .ToList(),
            StepHandlerTypes: stepsByJobKey.TryGetValue(n.Key, out List<PipelineStep>? assignedSteps)
                ? assignedSteps.Select(step => step.HandlerType).ToList()
                : new List<string>(),
            StepHandlerConfigs: stepsByJobKey.TryGetValue(n.Key, out List<PipelineStep>? assignedCfg)
                ? assignedCfg.Select(step => step.HandlerConfigJson).ToList()
                : new List<string>(),
            Requirements: n.Requirements ?? Array.Empty<RequirementDefinition>())).ToList();

        // The validator's errors are merged under the field names it gives, next to the endpoint's
        // own step and deletion errors.
        foreach (GraphValidationError error in PipelineGraphValidator.Validate(definitions))
        {
            AddError(error.Field, error.Message);
        }

        if (errors.Count > 0)
        {
            // Any error, from either source, returns 400 with a validation problem body and
            // nothing is written.
            return TypedResults.ValidationProblem(errors.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray()));
        }

        // All valid: map to entities (fresh Ids for nodes without one) and replace atomically.
        List<PipelineJob> entities = nodes.Select(n => new PipelineJob
        {
            Id = n.Id is { } id && id != Guid.Empty ? id : Guid.NewGuid(),
            PipelineId = pipelineId,
            Key = n.Key,
            Name = string.IsNullOrWhiteSpace(n.Name) ? n.Key : n.Name,
            Order = n.Order,
            DependsOnJson = JobGraphJson.SerializeDependsOn(n.DependsOn ?? Array.Empty<string>()),
            RequirementsJson = JobGraphJson.SerializeRequirements(n.Requirements ?? Array.Empty<RequirementDefinition>()),
            ArtifactInputsJson = JobGraphJson.SerializeArtifactInputs(n.ArtifactInputs ?? Array.Empty<ArtifactInputDefinition>()),
            TimeoutMinutes = n.TimeoutMinutes,
            RetryOnRunnerLoss = n.RetryOnRunnerLoss,
            Priority = n.Priority,
            PreferredLabelsJson = JobGraphJson.SerializePreferredLabels(n.PreferredLabels ?? Array.Empty<string>()),
        }).ToList();

        // Each entity built above keeps its node's Id unless that Id is null or Guid.Empty, such
        // as the legacy "default" node, in which case a new Guid is made; a blank Name falls back
        // to the Key.
        Dictionary<string, Guid> idByKey = entities.ToDictionary(e => e.Key, e => e.Id, StringComparer.Ordinal);
        // This lookup cannot miss here: every assignment that was not rejected above belongs to a
        // surviving step and names an existing node key. Example: {s1: "build"} with node "build"
        // given Id J maps s1 to J.
        Dictionary<Guid, Guid> stepIdToJobId = assignments.ToDictionary(kv => kv.Key, kv => idByKey[kv.Value]);

        // The nodes, the step-to-job Ids and the deleted step ids go to the repository in a single
        // call.
        await pipelineJobs.ReplaceGraphAsync(
            pipelineId,
            entities,
            stepIdToJobId,
            deletedStepIdSet,
            ct);

        // Reloaded graph, so the frontend does not have to refetch it separately.
        return await GetGraphAsync(pipelineId, pipelines, pipelineJobs, pipelineSteps, ct);
    }

    /// <summary>
    /// Turns a stored job row into a response node, parsing its four JSON columns back into lists;
    /// this reverses the serialization done in PutGraphAsync.
    /// </summary>
    private static PipelineJobGraphNodeDto ToNode(PipelineJob job) => new(
        Id: job.Id,
        Key: job.Key,
        Name: job.Name,
        Order: job.Order,
        DependsOn: JobGraphJson.ParseDependsOn(job.DependsOnJson),
        Requirements: JobGraphJson.ParseRequirements(job.RequirementsJson),
        ArtifactInputs: JobGraphJson.ParseArtifactInputs(job.ArtifactInputsJson),
        TimeoutMinutes: job.TimeoutMinutes,
        RetryOnRunnerLoss: job.RetryOnRunnerLoss,
        Priority: job.Priority,
        PreferredLabels: JobGraphJson.ParsePreferredLabels(job.PreferredLabelsJson));
}
