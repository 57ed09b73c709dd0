/*
 * Minimal API handlers that edit a project and delete environments, pipelines and pipeline steps,
 * each reached through repository interfaces resolved per request. Every handler follows the same
 * order: load the parent and target records (returning 404 if either is missing), check that the
 * target belongs to the parent from the route, check for dependents that block the change, and
 * only then write. Ownership mismatches and blocking dependents return 400 with an ApiMessage.
 * Successful calls return 200.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// Request DTO for updating a project. Mirrors <see cref="ProjectCreateRequest"/>
/// with the project ID provided as a route parameter.
/// </summary>
public sealed record ProjectUpdateRequest(
    string Name,
    string Key,
    string ProjectType,
    string? Description);

/// <summary>
/// Extended management API endpoints for project updates and environment/pipeline/step deletion.
/// </summary>
public static class ManagementProjectWriteEndpoints
{
    public static void MapManagementProjectWriteEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route in the group shares the prefix and requires the "DeveloperOrAdmin"
        // authorization policy.
        var group = app.MapGroup("/api/manage")
            .RequireAuthorization("DeveloperOrAdmin");

        // The guid constraints mean a non-GUID id does not match these routes, so the handlers
        // never see malformed ids.
        group.MapPut("/projects/{id:guid}", UpdateProjectAsync);
        group.MapDelete("/projects/{projectId:guid}/environments/{envId:guid}", DeleteEnvironmentAsync);
        group.MapDelete("/projects/{projectId:guid}/pipelines/{pipelineId:guid}", DeletePipelineAsync);
        group.MapDelete("/pipelines/{pipelineId:guid}/steps/{stepId:guid}", DeletePipelineStepAsync);
    }

    internal static async Task<IResult> UpdateProjectAsync(
        Guid id,
        ProjectUpdateRequest request,
        IProjectRepository repo,
        CancellationToken ct)
    {
        // Existence is checked before validation, so an unknown id gives 404 even when the body is
        // invalid.
        var existing = await repo.GetByIdAsync(id, ct);
        if (existing is null)
            return TypedResults.NotFound();

        var errors = new Dictionary<string, string[]>();

        // Name and key checks are independent, so one ValidationProblem can report both fields at
        // once.
        if (string.IsNullOrWhiteSpace(request.Name))
            errors["name"] = ["Name is required."];

        if (string.IsNullOrWhiteSpace(request.Key))
        {
            errors["key"] = ["Key is required."];
        }
        else
        {
            // The lookup uses the trimmed key, so " web " and "web" collide; a match with this
            // project's own id is no conflict, which allows saving an unchanged key.
            var conflict = await repo.GetByKeyAsync(request.Key.Trim(), ct);
            if (conflict is not null && conflict.Id != id)
                errors["key"] = ["Project key '" + request.Key.Trim() + "' already exists. Please choose a different key."];
        }

        if (errors.Count > 0)
            return TypedResults.ValidationProblem(errors);

        // Trimming happens only after validation has rejected null or blank Name and Key, so these
        // Trim calls cannot receive null.
        existing.Name = request.Name.Trim();
        existing.Key = request.Key.Trim();
        // A null or blank ProjectType becomes "Web"; Description is stored exactly as sent,
        // untrimmed and possibly null.
        existing.ProjectType = string.IsNullOrWhiteSpace(request.ProjectType) ? "Web" : request.ProjectType.Trim();
        existing.Description = request.Description;

        await repo.UpdateAsync(existing, ct);

        return TypedResults.Ok(existing);
    }

    internal static async Task<IResult> DeleteEnvironmentAsync(
        Guid projectId,
        Guid envId,
        IProjectRepository projects,
        IProjectEnvironmentRepository environments,
        IPipelineRepository pipelines,
        CancellationToken ct)
    {
        var project = await projects.GetByIdAsync(projectId, ct);
        if (project is null)
            return TypedResults.NotFound();

        var environment = await environments.GetByIdAsync(envId, ct);
        if (environment is null)
            return TypedResults.NotFound();

        // Requiring the environment's own ProjectId to match stops a valid envId from being
        // deleted through another project's route.
        if (environment.ProjectId != projectId)
            return TypedResults.BadRequest(new ApiMessage("Environment does not belong to project."));

        // Only this project's pipelines are scanned; any one targeting envId blocks the delete.
        var projectPipelines = await pipelines.GetByProjectAsync(projectId, ct);
        if (projectPipelines.Any(p => p.TargetEnvironmentId == envId))
            return TypedResults.BadRequest(new ApiMessage("Cannot delete environment that is used by pipelines."));

        await environments.DeleteAsync(envId, ct);

        return TypedResults.Ok(new ApiMessage("Environment deleted successfully."));
    }

    internal static async Task<IResult> DeletePipelineAsync(
        Guid projectId,
        Guid pipelineId,
        IProjectRepository projects,
        IPipelineRepository pipelines,
        IPipelineStepRepository steps,
        IDeploymentExecutionRepository executions,
        CancellationToken ct)
    {
        var project = await projects.GetByIdAsync(projectId, ct);
        if (project is null)
            return TypedResults.NotFound();

        var pipeline = await pipelines.GetByIdAsync(pipelineId, ct);
        if (pipeline is null)
            return TypedResults.NotFound();

        if (pipeline.ProjectId != projectId)
            return TypedResults.BadRequest(new ApiMessage("Pipeline does not belong to project."));

        // A limit of 1 is enough, because only the existence of an execution matters.
        var recentExecutions = await executions.GetRecentByPipelineAsync(pipelineId, 1, ct);
        if (recentExecutions.Any())
            return TypedResults.BadRequest(new ApiMessage("Cannot delete pipeline that has deployment executions."));

        // Steps are deleted one call each before their pipeline, so no remaining step points at
        // the removed pipeline.
        var pipelineSteps = await steps.GetByPipelineAsync(pipelineId, ct);
        foreach (var step in pipelineSteps)
        {
            await steps.DeleteAsync(step.Id, ct);
        }

        await pipelines.DeleteAsync(pipelineId, ct);

        return TypedResults.Ok(new ApiMessage("Pipeline deleted successfully."));
    }

    internal static async Task<IResult> DeletePipelineStepAsync(
        Guid pipelineId,
        Guid stepId,
        IPipelineRepository pipelines,
        IPipelineStepRepository steps,
        CancellationToken ct)
    {
        // No project id appears on this route; ownership is checked only between the step and the
        // pipeline.
        var pipeline = await pipelines.GetByIdAsync(pipelineId, ct);
        if (pipeline is null)
            return TypedResults.NotFound();

        var step = await steps.GetByIdAsync(stepId, ct);
        if (step is null)
            return TypedResults.NotFound();

        if (step.PipelineId != pipelineId)
            return TypedResults.BadRequest(new ApiMessage("Step does not belong to pipeline."));

        await steps.DeleteAsync(stepId, ct);

        return TypedResults.Ok(new ApiMessage("Pipeline step deleted successfully."));
    }
}
