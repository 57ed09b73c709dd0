/*
 * Maps endpoints under /api/manage/step-templates that create step templates, add versions to an
 * existing template, and list a template's versions, all through IStepTemplateRepository. The
 * create and add-version handlers share one JSON and timeout check. That check collects
 * field-keyed messages and returns a validation problem before anything is written. Creating a
 * template saves the template first and then its first version, which copies the template's
 * trimmed handler type. Later versions take their handler type from the stored template.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Web;

public static class ManagementTemplateWriteEndpoints
{
    public static void MapManagementTemplateWriteEndpoints(this IEndpointRouteBuilder app)
    {
        // The group-level policy covers every route mapped on this group, including the GET
        // versions route, which adds no policy of its own.
        var group = app.MapGroup("/api/manage/step-templates")
            .RequireAuthorization("DeveloperOrAdmin");

        group.MapPost("/", CreateTemplateAsync)
            .RequireAuthorization("DeveloperOrAdmin");

        // The :guid constraint means a templateId that is not a GUID does not match this route at
        // all.
        group.MapPost("/{templateId:guid}/versions", CreateTemplateVersionAsync)
            .RequireAuthorization("DeveloperOrAdmin");

        group.MapGet("/{templateId:guid}/versions", ListTemplateVersionsAsync);
    }

    internal static async Task<IResult> CreateTemplateAsync(
        StepTemplateCreateRequest request,
        ClaimsPrincipal user,
        IStepTemplateRepository repo,
        CancellationToken ct)
    {
        // Each key holds one message, so a later check on the same key replaces the earlier one,
        // as the duplicate check does for "key".
        var errors = new Dictionary<string, string[]>();
        if (string.IsNullOrWhiteSpace(request.Key))
            errors["key"] = ["Key is required."];
        
        if (string.IsNullOrWhiteSpace(request.Name))
            errors["name"] = ["Name is required."];
        
        if (string.IsNullOrWhiteSpace(request.HandlerType))
            errors["handlerType"] = ["Handler type is required."];

        AddJsonAndTimeoutErrors(errors, request.HandlerConfigJson, request.AssertionsJson, request.TimeoutMinutes);

        // The duplicate lookup uses the trimmed key, so " deploy " and "deploy" collide. It runs
        // only when a key is present, and it runs even if other fields have already failed, so all
        // errors come back together.
        if (!string.IsNullOrWhiteSpace(request.Key))
        {
            var existing = await repo.GetByKeyAsync(request.Key.Trim(), ct);
            if (existing is not null)
                errors["key"] = ["A step template with this key already exists."];
        }

        if (errors.Count > 0)
            return TypedResults.ValidationProblem(errors);

        var template = new StepTemplate
        {
            Id = Guid.NewGuid(),
            Key = request.Key.Trim(),
            Name = request.Name.Trim(),
            HandlerType = request.HandlerType.Trim(),
            Description = request.Description,
            CreatedAt = DateTimeOffset.UtcNow
        };

        // The template is saved before its first version because AddVersionAsync is given the
        // template's Id.
        await repo.AddAsync(template, ct);

        var version = await repo.AddVersionAsync(template.Id, new StepTemplateVersion
        {
            Id = Guid.NewGuid(),
            TemplateId = template.Id,
            HandlerType = template.HandlerType,
            DefaultStepName = request.DefaultStepName,
            HandlerConfigJson = request.HandlerConfigJson,
            AssertionsJson = request.AssertionsJson,
            TimeoutMinutes = request.TimeoutMinutes,
            CreatedBy = user.Identity?.Name,
            CreatedAt = DateTimeOffset.UtcNow
        }, ct);

        // The response carries both the new template and the version returned by the repository.
        return TypedResults.Ok(new StepTemplateCreatedDto(template, version));
    }

    internal static async Task<IResult> CreateTemplateVersionAsync(
        Guid templateId,
        StepTemplateVersionCreateRequest request,
        ClaimsPrincipal user,
        IStepTemplateRepository repo,
        CancellationToken ct)
    {
        // Existence is checked before validation, so an unknown id returns 404 even when the body
        // is also invalid.
        var template = await repo.GetByIdAsync(templateId, ct);
        if (template is null)
            return TypedResults.NotFound();

        var errors = new Dictionary<string, string[]>();
        AddJsonAndTimeoutErrors(errors, request.HandlerConfigJson, request.AssertionsJson, request.TimeoutMinutes);

        if (errors.Count > 0)
            return TypedResults.ValidationProblem(errors);

        var version = await repo.AddVersionAsync(templateId, new StepTemplateVersion
        {
            Id = Guid.NewGuid(),
            TemplateId = templateId,
            HandlerType = template.HandlerType,
            DefaultStepName = request.DefaultStepName,
            HandlerConfigJson = request.HandlerConfigJson,
            AssertionsJson = request.AssertionsJson,
            TimeoutMinutes = request.TimeoutMinutes,
            CreatedBy = user.Identity?.Name,
            CreatedAt = DateTimeOffset.UtcNow
        }, ct);

        return TypedResults.Ok(version);
    }

    internal static async Task<IResult> ListTemplateVersionsAsync(
        Guid templateId,
        IStepTemplateRepository repo,
        CancellationToken ct)
    {
        // Checking the template first separates an unknown id (404) from a known template, whose
        // version list is returned as the repository gives it.
        var template = await repo.GetByIdAsync(templateId, ct);
        if (template is null)
            return TypedResults.NotFound();

        var versions = await repo.GetVersionsAsync(templateId, ct);
        return TypedResults.Ok(versions);
    }

    /// <summary>
    /// Null or blank JSON strings and a null timeout count as not supplied and pass. An error is
    /// added only for a non-blank string that fails ManagementApiValidation.IsValidJson, or for a
    /// timeout of 0 or less, such as 0 or -5.
    /// </summary>
    private static void AddJsonAndTimeoutErrors(Dictionary<string, string[]> errors, string? handlerConfigJson, string? assertionsJson, int? timeoutMinutes)
    {
        if (!string.IsNullOrWhiteSpace(handlerConfigJson) && !ManagementApiValidation.IsValidJson(handlerConfigJson))
            errors["handlerConfigJson"] = ["Invalid JSON format."];

        if (!string.IsNullOrWhiteSpace(assertionsJson) && !ManagementApiValidation.IsValidJson(assertionsJson))
            errors["assertionsJson"] = ["Invalid JSON format."];

        if (timeoutMinutes.HasValue && timeoutMinutes.Value <= 0)
            errors["timeoutMinutes"] = ["Timeout must be greater than 0 if specified."];
    }
}
