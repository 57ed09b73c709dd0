/*
 * Serves and accepts the YAML form of a single pipeline under one authorized route group. Export
 * loads the pipeline and its job and step graph through LoadGraphAsync, then serializes it. Import
 * validates the body against the registered handler types, builds fresh job and step entities, and
 * serializes them in the same way as the stored graph. Only a difference between the two texts
 * triggers a full replacement, after which the stored definition is read back and returned.
 * Because LoadGraphAsync feeds both export and the comparison, both sides of the comparison are
 * built from the stored data in the same way.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine.Scheduling;
using Microsoft.AspNetCore.Authorization;
using YamlDotNet.Core;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// YAML round-trip for one pipeline definition.
/// - GET exports the persisted pipeline as YAML.
/// - PUT imports a YAML body and replaces the pipeline's job/step set in one
///   call. A document that exports to the same YAML as the stored definition
///   is not written.
/// </summary>
public static class PipelineYamlEndpoints
{
    public static IEndpointRouteBuilder MapPipelineYamlEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route added to this group requires the DeveloperOrAdmin policy.
        var group = app.MapGroup("/api/manage").RequireAuthorization("DeveloperOrAdmin");
        group.MapGet("/pipelines/{pipelineId:guid}/yaml", GetYamlAsync);
        group.MapPut("/pipelines/{pipelineId:guid}/yaml", PutYamlAsync).RequireAuthorization("DeveloperOrAdmin");
        return app;
    }

    internal static async Task<IResult> GetYamlAsync(
        Guid pipelineId,
        IPipelineRepository pipelines,
        IPipelineJobRepository pipelineJobs,
        IPipelineStepRepository pipelineSteps,
        CancellationToken ct = default)
    {
        var pipeline = await pipelines.GetByIdAsync(pipelineId, ct);
        // A missing pipeline returns 404 before any job or step query runs.
        if (pipeline is null) return TypedResults.NotFound();

        var (jobs, stepRows, stepAssignments) = await LoadGraphAsync(pipelineId, pipelineJobs, pipelineSteps, ct);

        var yamlText = PipelineYamlSerializer.Export(pipeline, jobs, stepRows, stepAssignments);
        return TypedResults.Text(yamlText, "text/yaml");
    }

    private static async Task<IResult> PutYamlAsync(
        Guid pipelineId,
        HttpRequest request,
        IPipelineRepository pipelines,
        IPipelineJobRepository pipelineJobs,
        IPipelineStepRepository pipelineSteps,
        IEnumerable<IDeploymentHandler> handlers,
        CancellationToken ct = default)
    {
        // The whole body is read as one string, because the serializer parses complete text rather
        // than a stream.
        using var reader = new StreamReader(request.Body);
        var yamlText = await reader.ReadToEndAsync(ct);

        // Handler type names match case-insensitively, and manual.approval is accepted even when
        // no registered handler reports that type.
        var knownHandlerTypes = new HashSet<string>(
            handlers.Select(h => h.Type), StringComparer.OrdinalIgnoreCase)
        {
            "manual.approval"
        };
        return await ApplyYamlAsync(pipelineId, yamlText, pipelines, pipelineJobs, pipelineSteps, knownHandlerTypes, ct);
    }

    internal static async Task<IResult> ApplyYamlAsync(
        Guid pipelineId,
        string yamlText,
        IPipelineRepository pipelines,
        IPipelineJobRepository pipelineJobs,
        IPipelineStepRepository pipelineSteps,
        IReadOnlySet<string> knownHandlerTypes,
        CancellationToken ct = default)
    {
        var pipeline = await pipelines.GetByIdAsync(pipelineId, ct);
        if (pipeline is null) return TypedResults.NotFound();

        // When parsing or validation fails, parsed is null and problems holds per-field messages,
        // which are returned as a 400 validation problem.
        var (parsed, problems) = PipelineYamlSerializer.Import(yamlText, knownHandlerTypes);
        if (parsed is null)
        {
            return TypedResults.ValidationProblem(
                new Dictionary<string, string[]>(problems));
        }

        var jobEntities = new List<PipelineJob>();
        var stepEntities = new List<PipelineStep>();
        var stepAssignments = new Dictionary<Guid, Guid>();

        // The step counter runs across all jobs, so default step orders are global. For example,
        // job A with two steps and job B with one step get orders 1, 2 and 3.
        var nextStepOrder = 0;
        foreach (var jobYaml in parsed.Jobs)
        {
            var jobEntityId = Guid.NewGuid();
            // Count is read before this Add, so a job without an explicit order gets its position
            // among the imported jobs: 1 for the first, 2 for the second, and so on.
            jobEntities.Add(new PipelineJob
            {
                Id = jobEntityId,
                PipelineId = pipelineId,
                Key = jobYaml.Key,
                Name = string.IsNullOrWhiteSpace(jobYaml.Name) ? jobYaml.Key : jobYaml.Name,
                Order = jobYaml.Order ?? jobEntities.Count + 1,
                Priority = jobYaml.Priority ?? 0,
                PreferredLabelsJson = JobGraphJson.SerializePreferredLabels(jobYaml.PreferredLabels ?? Array.Empty<string>()),
                DependsOnJson = JobGraphJson.SerializeDependsOn(jobYaml.DependsOn ?? Array.Empty<string>()),
                RequirementsJson = JobGraphJson.SerializeRequirements(jobYaml.Requirements ?? Array.Empty<RequirementDefinition>()),
                ArtifactInputsJson = JobGraphJson.SerializeArtifactInputs(jobYaml.ArtifactInputs ?? Array.Empty<ArtifactInputDefinition>()),
                TimeoutMinutes = jobYaml.TimeoutMinutes,
                RetryOnRunnerLoss = jobYaml.RetryOnRunnerLoss ?? false,
            });

            foreach (var stepYaml in jobYaml.Steps)
            {
                var stepId = Guid.NewGuid();
                // The counter advances for every step, including steps with an explicit order, so
                // later default orders still follow their position.
                nextStepOrder++;
                // JobId stays null here because the link to the job is carried separately in
                // stepAssignments and passed to the replace call.
                stepEntities.Add(new PipelineStep
                {
                    Id = stepId,
                    PipelineId = pipelineId,
                    JobId = null,
                    Order = stepYaml.Order ?? nextStepOrder,
                    Name = stepYaml.Name,
                    HandlerType = stepYaml.Handler,
                    HandlerConfigJson = stepYaml.Config?.ToJsonString(),
                    AssertionsJson = stepYaml.Assertions?.ToJsonString(),
                    TimeoutMinutes = stepYaml.TimeoutMinutes,
                });
                stepAssignments[stepId] = jobEntityId;
            }
        }

        // The stored graph is loaded only after the import has parsed, so invalid YAML never
        // triggers these queries.
        var (emittedJobsBefore, emittedStepsBefore, stepOriginJobKeysBefore) =
            await LoadGraphAsync(pipelineId, pipelineJobs, pipelineSteps, ct);

        var emittedBeforeYaml = PipelineYamlSerializer.Export(pipeline, emittedJobsBefore, emittedStepsBefore, stepOriginJobKeysBefore);

        // Map each imported step to the key of the job it was declared under.
        var candidateJobKeys = jobEntities.ToDictionary(job => job.Id, job => job.Key);
        // The lookup cannot miss, because every assignment value is the id of a job added above.
        var candidateStepOriginJobKeys = stepAssignments.ToDictionary(
            assignment => assignment.Key,
            assignment => candidateJobKeys[assignment.Value]);

        // Compare what the import would serialize vs. what is currently stored. An identical
        // round trip short-circuits persistence so unchanged definitions stay untouched.
        var candidateYaml = PipelineYamlSerializer.Export(pipeline, jobEntities, stepEntities, candidateStepOriginJobKeys);
        // The comparison is ordinal and exact. Any textual difference in the exported form,
        // including a changed order or label, counts as a change.
        if (string.Equals(emittedBeforeYaml, candidateYaml, StringComparison.Ordinal))
        {
            // An unchanged definition is answered with the stored YAML, and nothing is written.
            return TypedResults.Text(emittedBeforeYaml, "text/yaml");
        }

        // Jobs, steps and step-to-job links are all handed over in a single call that replaces the
        // pipeline's whole definition.
        await pipelineJobs.ReplacePipelineDefinitionAsync(pipelineId, stepEntities, jobEntities, stepAssignments, ct);

        // Respond with the definition as persisted.
        return await GetYamlAsync(pipelineId, pipelines, pipelineJobs, pipelineSteps, ct);
    }

    internal static async Task<(List<PipelineJob> Jobs, IReadOnlyList<PipelineStep> Steps, Dictionary<Guid, string> StepOriginJobKeys)> LoadGraphAsync(
        Guid pipelineId,
        IPipelineJobRepository pipelineJobs,
        IPipelineStepRepository pipelineSteps,
        CancellationToken ct)
    {
        var jobs = await pipelineJobs.GetByPipelineAsync(pipelineId, ct);
        var steps = await pipelineSteps.GetOrderedByPipelineAsync(pipelineId, ct);

        // A pipeline with no jobs is shown as one synthetic "default" job with an empty id, and
        // every step is attributed to it. This lets job-less pipelines export and compare like the
        // others.
        if (jobs.Count == 0)
        {
            var synthetic = new PipelineJob
            {
                Id = Guid.Empty,
                PipelineId = pipelineId,
                Key = "default",
                Name = "default",
                Order = 1,
            };
            var originKeys = steps.ToDictionary(s => s.Id, _ => "default");
            return ([synthetic], steps, originKeys);
        }

        var keyById = jobs.ToDictionary(j => j.Id, j => j.Key);
        // Steps whose JobId is null, or whose JobId points to no loaded job, get no entry in the
        // origin-key map.
        var map = steps.Where(s => s.JobId.HasValue && keyById.ContainsKey(s.JobId!.Value))
            .ToDictionary(s => s.Id, s => keyById[s.JobId!.Value]);
        // The jobs are copied into a new list to match the mutable list type in the return tuple.
        return ([.. jobs], steps, map);
    }
}

/// <summary>
/// YAML-side shape of a pipeline. Lives next to the endpoints so the serializer
/// can round-trip a pipeline document without leaking YAML concerns into the
/// domain.
/// </summary>
public sealed record PipelineYaml
{
    public string? Key { get; init; }
    public string? Name { get; init; }
    public string? EnvironmentId { get; init; }
    public string? EnvironmentKey { get; init; }
    public bool? Enabled { get; init; }
    /// <summary>
    /// Jobs starts as an empty list, so a document that sets no jobs yields an empty sequence
    /// rather than null.
    /// </summary>
    public IReadOnlyList<JobYaml> Jobs { get; init; } = [];
}
