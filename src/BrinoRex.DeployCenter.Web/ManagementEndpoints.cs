/*
 * Registers minimal-API management routes under /api/manage for projects, their environments,
 * pipelines with their ordered steps, and read-only step templates. Each handler gets its route
 * values, JSON body, injected repository and cancellation token through parameter binding. Create
 * handlers assign a new Guid and the parent id from the route before calling AddAsync. Update
 * handlers load the stored entity, copy a fixed set of body fields onto it, and then call
 * UpdateAsync. Project creation is delegated to CreateProjectAsync, which validates the name and
 * key and trims the key before saving. Failures are returned as 404, as 400 with an anonymous
 * error object, or as validation errors.
 */
using Microsoft.AspNetCore.Authorization;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Web;

public static class ManagementEndpoints
{
    public static void MapManagementEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route mapped on this group inherits the "DeveloperOrAdmin" policy. The
        // RequireAuthorization calls on individual endpoints name the same policy.
        var group = app.MapGroup("/api/manage")
                       .RequireAuthorization("DeveloperOrAdmin");

        // -----------------------
        // Project CRUD
        // -----------------------
        group.MapPost("/projects", async (Project project, IProjectRepository repo, CancellationToken ct) =>
            await CreateProjectAsync(project, repo, ct))
            .RequireAuthorization("DeveloperOrAdmin");

        // includeArchived is an optional query value. Only an explicit true reaches
        // GetAllIncludingArchivedAsync; a missing value or false both use GetAllAsync.
        group.MapGet("/projects", async (
            bool? includeArchived,
            IProjectRepository repo,
            CancellationToken ct) =>
        {
            var projects = includeArchived == true
                ? await repo.GetAllIncludingArchivedAsync(ct)
                : await repo.GetAllAsync(ct);

            return Results.Ok(projects);
        });

        // The :guid constraint keeps the route from matching ids that are not Guids, so a request
        // like /projects/abc never reaches this handler.
        group.MapGet("/projects/{id:guid}", async (Guid id, IProjectRepository repo, CancellationToken ct) =>
        {
            var project = await repo.GetByIdAsync(id, ct);
            return project is null ? Results.NotFound() : Results.Ok(project);
        });

        // The project is looked up before archiving so that an unknown id yields 404 instead of
        // calling ArchiveAsync. On success the reply echoes the id with a message rather than
        // returning the project.
        group.MapPost("/projects/{id:guid}/archive", async (Guid id, IProjectRepository repo, CancellationToken ct) =>
        {
            var project = await repo.GetByIdAsync(id, ct);
            if (project is null) return Results.NotFound();

            await repo.ArchiveAsync(id, ct);
            return Results.Ok(new { message = "Project archived successfully", projectId = id });
        }).RequireAuthorization("DeveloperOrAdmin");

        // -----------------------
        // Environments
        // -----------------------
        group.MapPost("/projects/{projectId:guid}/environments",
            async (Guid projectId, ProjectEnvironment env, IProjectEnvironmentRepository repo, CancellationToken ct) =>
            {
                // A null, empty or whitespace SettingsJson skips the JSON check and is stored as
                // sent. Only non-blank text has to parse.
                if (!string.IsNullOrWhiteSpace(env.SettingsJson) && !ManagementApiValidation.IsValidJson(env.SettingsJson))
                    return ManagementApiValidation.ValidationError("settingsJson", "Invalid JSON format.");
                // Any Id or ProjectId in the body is overwritten, so the route decides which
                // project the new environment belongs to.
                env.Id = Guid.NewGuid();
                env.ProjectId = projectId;
                await repo.AddAsync(env, ct);
                return Results.Ok(env);
            }).RequireAuthorization("DeveloperOrAdmin");

        group.MapGet("/projects/{projectId:guid}/environments",
            async (Guid projectId, IProjectEnvironmentRepository repo, CancellationToken ct) =>
                Results.Ok(await repo.GetByProjectAsync(projectId, ct)));

        group.MapPut("/projects/{projectId:guid}/environments/{envId:guid}",
            async (Guid projectId, Guid envId, ProjectEnvironment input,
                IProjectEnvironmentRepository repo, CancellationToken ct) =>
            {
                // Only EnvironmentName, EnvironmentKey and SettingsJson are copied from the body
                // further down. Id and ProjectId always keep their stored values.
                var existing = await repo.GetByIdAsync(envId, ct);
                if (existing is null) return Results.NotFound();

                // This ensures the environment belongs to the project in the URL. For example, env
                // E stored under project A but addressed via /projects/B/environments/E gets 400
                // and is not changed.
                if (existing.ProjectId != projectId)
                    return Results.BadRequest(new { error = "Environment does not belong to project", projectId, envId });

                // The JSON check runs after the lookups, so an unknown environment returns 404
                // even if its settings are invalid.
                if (!string.IsNullOrWhiteSpace(input.SettingsJson) && !ManagementApiValidation.IsValidJson(input.SettingsJson))
                    return ManagementApiValidation.ValidationError("settingsJson", "Invalid JSON format.");
                existing.EnvironmentName = input.EnvironmentName;
                existing.EnvironmentKey = input.EnvironmentKey;
                existing.SettingsJson = input.SettingsJson;

                await repo.UpdateAsync(existing, ct);
                return Results.Ok(existing);
            }).RequireAuthorization("DeveloperOrAdmin");

        // -----------------------
        // Pipelines
        // -----------------------
        group.MapPost("/projects/{projectId:guid}/pipelines",
            async (Guid projectId, Pipeline pipeline, IPipelineRepository repo, CancellationToken ct) =>
            {
                // As with environments, the body's Id and ProjectId are replaced, so the pipeline
                // always belongs to the route's project.
                pipeline.Id = Guid.NewGuid();
                pipeline.ProjectId = projectId;
                await repo.AddAsync(pipeline, ct);
                return Results.Ok(pipeline);
            }).RequireAuthorization("DeveloperOrAdmin");

        group.MapGet("/projects/{projectId:guid}/pipelines",
            async (Guid projectId, IPipelineRepository repo, CancellationToken ct) =>
                Results.Ok(await repo.GetByProjectAsync(projectId, ct)));

        group.MapPost("/pipelines/{pipelineId:guid}/steps",
            async (Guid pipelineId, PipelineStep step, IPipelineStepRepository repo, CancellationToken ct) =>
            {
                // The step is attached to the route's pipeline. Order and the other fields are
                // stored exactly as sent, and other steps are not renumbered.
                step.Id = Guid.NewGuid();
                step.PipelineId = pipelineId;
                await repo.AddAsync(step, ct);
                return Results.Ok(step);
            }).RequireAuthorization("DeveloperOrAdmin");

        group.MapGet("/pipelines/{pipelineId:guid}",
            async (Guid pipelineId, IPipelineRepository repo, CancellationToken ct) =>
            {
                var pipeline = await repo.GetByIdAsync(pipelineId, ct);
                return pipeline is null ? Results.NotFound() : Results.Ok(pipeline);
            });

        group.MapPut("/pipelines/{pipelineId:guid}",
            async (Guid pipelineId, Pipeline input, IPipelineRepository repo, CancellationToken ct) =>
            {
                // Only Name, Key, TargetEnvironmentId and IsEnabled are replaced, while Id and
                // ProjectId stay as stored. The route has no project segment, so no ownership
                // check is made here.
                var existing = await repo.GetByIdAsync(pipelineId, ct);
                if (existing is null) return Results.NotFound();

                existing.Name = input.Name;
                existing.Key = input.Key;
                existing.TargetEnvironmentId = input.TargetEnvironmentId;
                existing.IsEnabled = input.IsEnabled;

                await repo.UpdateAsync(existing, ct);
                return Results.Ok(existing);
            }).RequireAuthorization("DeveloperOrAdmin");

        group.MapGet("/pipelines/{pipelineId:guid}/steps",
            async (Guid pipelineId, IPipelineStepRepository repo, CancellationToken ct) =>
                Results.Ok(await repo.GetOrderedByPipelineAsync(pipelineId, ct)));

        group.MapPut("/pipelines/{pipelineId:guid}/steps/{stepId:guid}",
            async (Guid pipelineId, Guid stepId, PipelineStep input,
                IPipelineStepRepository repo, CancellationToken ct) =>
            {
                var existing = await repo.GetByIdAsync(stepId, ct);
                if (existing is null) return Results.NotFound();

                // Same ownership rule as environments: a step stored under another pipeline yields
                // 400 with both ids and is left unchanged.
                if (existing.PipelineId != pipelineId)
                    return Results.BadRequest(new { error = "Step does not belong to pipeline", pipelineId, stepId });

                // The new Order is written as given. Two steps can end up with the same Order
                // unless the repository prevents it.
                existing.Order = input.Order;
                existing.Name = input.Name;
                existing.HandlerType = input.HandlerType;
                existing.HandlerConfigJson = input.HandlerConfigJson;
                existing.AssertionsJson = input.AssertionsJson;
                existing.TimeoutMinutes = input.TimeoutMinutes;
                existing.TemplateId = input.TemplateId;
                existing.TemplateVersionId = input.TemplateVersionId;

                await repo.UpdateAsync(existing, ct);
                return Results.Ok(existing);
            }).RequireAuthorization("DeveloperOrAdmin");

        // -----------------------
        // Step Templates
        // -----------------------
        group.MapGet("/step-templates",
            async (IStepTemplateRepository repo, CancellationToken ct) =>
                Results.Ok(await repo.GetAllAsync(ct)));

        // The key segment has no constraint, so any string matches and is passed unchanged to
        // GetByKeyAsync.
        group.MapGet("/step-templates/by-key/{key}",
            async (string key, IStepTemplateRepository repo, CancellationToken ct) =>
            {
                var template = await repo.GetByKeyAsync(key, ct);
                return template is null ? Results.NotFound() : Results.Ok(template);
            });

        group.MapGet("/step-templates/{templateId:guid}/versions/latest",
            async (Guid templateId, IStepTemplateRepository repo, CancellationToken ct) =>
            {
                var version = await repo.GetLatestVersionAsync(templateId, ct);
                return version is null ? Results.NotFound() : Results.Ok(version);
            });

        group.MapGet("/step-templates/by-key/{key}/latest",
            async (string key, IStepTemplateRepository repo, CancellationToken ct) =>
            {
                var template = await repo.GetByKeyAsync(key, ct);
                if (template is null) return Results.NotFound();

                // The template's Id from the first lookup drives the version query. A missing
                // template or a template with no version both give 404, and success returns both
                // together.
                var version = await repo.GetLatestVersionAsync(template.Id, ct);
                if (version is null) return Results.NotFound();

                return Results.Ok(new { template, version });
            });
    }

    /// <summary>
    /// Checks in order: name, key presence, then key uniqueness. The first failure returns at once,
    /// so a request missing both name and key only reports the name error.
    /// </summary>
    internal static async Task<IResult> CreateProjectAsync(Project project, IProjectRepository repo, CancellationToken ct)
    {
        // 1) validate
        if (string.IsNullOrWhiteSpace(project.Name))
            return ManagementApiValidation.ValidationError("name", "Project name is required.");
        // Whitespace-only keys such as "   " count as missing, which guarantees the Trim calls
        // below never see a null key.
        if (string.IsNullOrWhiteSpace(project.Key))
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["key"] = new[] { "Project key is required." }
            });

        // 2) enforce unique key
        var existing = await repo.GetByKeyAsync(project.Key.Trim(), ct);
        // The lookup uses the trimmed key, so " web " collides with a stored "web". The error
        // message shows the trimmed form.
        if (existing is not null)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["key"] = new[] { $"A project with key '{project.Key.Trim()}' already exists." }
            });
        }

        // 3) normalize + persist
        project.Id = Guid.NewGuid();
        // The key is stored trimmed, matching the value the uniqueness check used. The name is
        // saved without trimming, and any client-supplied Id is replaced.
        project.Key = project.Key.Trim();

        await repo.AddAsync(project, ct);
        return Results.Ok(project);
    }
}
