/*
 * Immutable records that carry step template fields, with handler configuration and optional
 * assertions as raw JSON strings and an optional timeout in minutes.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// The last four fields repeat those of StepTemplateVersionCreateRequest, after the template's own
/// key, name, handler type and description.
/// </summary>
public sealed record StepTemplateCreateRequest(
    string Key,
    string Name,
    string HandlerType,
    string? Description,
    string DefaultStepName,
    string HandlerConfigJson,
    string? AssertionsJson,
    int? TimeoutMinutes);

public sealed record StepTemplateVersionCreateRequest(
    string DefaultStepName,
    string HandlerConfigJson,
    string? AssertionsJson,
    int? TimeoutMinutes);

/// <summary>
/// Pairs one StepTemplate with one StepTemplateVersion.
/// </summary>
public sealed record StepTemplateCreatedDto(
    StepTemplate Template,
    StepTemplateVersion FirstVersion);
