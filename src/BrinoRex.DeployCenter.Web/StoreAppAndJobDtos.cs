/*
 * Declares immutable records for store credentials, store apps and store jobs: three request
 * shapes and one job shape, each with value equality and no behavior of its own.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http.Features;

namespace BrinoRex.DeployCenter.Web;

public sealed record StoreCredentialsWriteRequest(
    string? AppleIssuerId,
    string? AppleKeyId,
    string? ApplePrivateKeyPem,
    string? GoogleServiceAccountJson,
    string? MicrosoftTenantId,
    string? MicrosoftClientId,
    string? MicrosoftClientSecret);

public sealed record StoreJobCreateRequest(
    string Type,
    Guid? StoreAppId);

/// <summary>
/// TestChannel is the only parameter with a default, so callers may leave it out.
/// </summary>
public sealed record StoreAppWriteRequest(
    string? ExternalAppId,
    string? DisplayName,
    Guid? ProjectId,
    bool? IsActive,
    string? TestChannel = null);

public sealed record StoreJobDto(
    Guid Id,
    string Type,
    string Status,
    Guid StoreAccountId,
    Guid? StoreAppId,
    int Attempt,
    DateTimeOffset NextRunAt,
    DateTimeOffset CreatedAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt,
    string? ResultMessage,
    string? Error);
