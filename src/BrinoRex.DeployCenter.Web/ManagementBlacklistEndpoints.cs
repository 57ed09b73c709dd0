/*
 * Maps routes for managing a publisher's path blacklist entries under one route group that
 * requires the "DeveloperOrAdmin" policy. Each handler gets its repositories by injection and runs
 * checks before any write. List, create, update and replace first load the publisher. Update,
 * delete and toggle load the entry and compare its PublisherId with the route. Each handler then
 * writes through the blacklist repository and returns the entity or the list that results. Create
 * and update normalize single patterns with NormalizePathPattern; replace hands its paths to the
 * repository as received.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// A null IsActive means true on create; on update it keeps the entry's current value.
/// </summary>
public sealed record BlacklistWriteRequest(string PathPattern, string? Description, bool? IsActive);

/// <summary>
/// The full desired set of paths for a publisher. Null is rejected, and an empty list clears the
/// blacklist.
/// </summary>
public sealed record BlacklistReplaceRequest(IReadOnlyList<string> Paths);

/// <summary>
/// REST endpoints for managing per-publisher blacklisted file-system paths.
/// </summary>
public static class ManagementBlacklistEndpoints
{
    /// <summary>Maps <c>/api/manage/publishers/{publisherId}/blacklists</c> routes.</summary>
    public static void MapManagementBlacklistEndpoints(this IEndpointRouteBuilder app)
    {
        // The guid constraint means a non-GUID publisherId segment does not match these routes.
        // The group policy covers every endpoint, so the per-endpoint calls below only repeat the
        // same policy.
        var group = app.MapGroup("/api/manage/publishers/{publisherId:guid}/blacklists")
            .RequireAuthorization("DeveloperOrAdmin");

        group.MapGet("/", ListBlacklistsAsync);
        group.MapPost("/", CreateBlacklistAsync).RequireAuthorization("DeveloperOrAdmin");
        group.MapPut("/", ReplaceBlacklistAsync).RequireAuthorization("DeveloperOrAdmin");
        group.MapPut("/{id:guid}", UpdateBlacklistAsync).RequireAuthorization("DeveloperOrAdmin");
        group.MapDelete("/{id:guid}", DeleteBlacklistAsync).RequireAuthorization("DeveloperOrAdmin");
        group.MapPost("/{id:guid}/toggle", ToggleBlacklistAsync).RequireAuthorization("DeveloperOrAdmin");
    }

    internal static async Task<IResult> ListBlacklistsAsync(
        Guid publisherId,
        IPublisherRepository publishers,
        IExportBlacklistRepository blacklists,
        CancellationToken ct)
    {
        // An unknown publisher gives 404 rather than an empty list.
        var publisher = await publishers.GetByIdAsync(publisherId, ct);
        if (publisher is null)
        {
            return TypedResults.NotFound();
        }

        var entries = await blacklists.GetAllByPublisherAsync(publisherId, ct);
        return TypedResults.Ok(entries);
    }

    internal static async Task<IResult> CreateBlacklistAsync(
        Guid publisherId,
        BlacklistWriteRequest request,
        IPublisherRepository publishers,
        IExportBlacklistRepository blacklists,
        CancellationToken ct)
    {
        var publisher = await publishers.GetByIdAsync(publisherId, ct);
        if (publisher is null)
        {
            return TypedResults.NotFound();
        }

        // This runs after the publisher lookup, so an unknown publisher gives 404 even when the
        // pattern is also blank.
        if (string.IsNullOrWhiteSpace(request.PathPattern))
        {
            return ManagementApiValidation.ValidationError(
                "pathPattern",
                "Path pattern is required.");
        }

        // One timestamp is shared so CreatedAt equals UpdatedAt on a new entry.
        var now = DateTimeOffset.UtcNow;
        var entry = new ExportBlacklist
        {
            Id = Guid.NewGuid(),
            PublisherId = publisherId,
            PathPattern = NormalizePathPattern(request.PathPattern),
            Description = request.Description?.Trim(),
            IsActive = request.IsActive ?? true,
            CreatedAt = now,
            UpdatedAt = now
        };

        await blacklists.AddAsync(entry, ct);
        // The response is the object built here, including the Guid generated above.
        return TypedResults.Ok(entry);
    }

    internal static async Task<IResult> UpdateBlacklistAsync(
        Guid publisherId,
        Guid id,
        BlacklistWriteRequest request,
        IPublisherRepository publishers,
        IExportBlacklistRepository blacklists,
        CancellationToken ct)
    {
        var publisher = await publishers.GetByIdAsync(publisherId, ct);
        if (publisher is null)
        {
            return TypedResults.NotFound();
        }

        var existing = await blacklists.GetByIdAsync(id, ct);
        if (existing is null)
        {
            return TypedResults.NotFound();
        }

        // An entry that exists under another publisher gives 400, not 404.
        if (existing.PublisherId != publisherId)
        {
            return TypedResults.BadRequest(new ApiMessage("Blacklist entry does not belong to publisher."));
        }

        if (string.IsNullOrWhiteSpace(request.PathPattern))
        {
            return ManagementApiValidation.ValidationError(
                "pathPattern",
                "Path pattern is required.");
        }

        // Every field is overwritten. For example, pathPattern " logs\\tmp " with description and
        // isActive omitted stores "logs/tmp", clears Description to null and keeps IsActive
        // unchanged.
        existing.PathPattern = NormalizePathPattern(request.PathPattern);
        existing.Description = request.Description?.Trim();
        existing.IsActive = request.IsActive ?? existing.IsActive;

        await blacklists.UpdateAsync(existing, ct);
        return TypedResults.Ok(existing);
    }

    internal static async Task<IResult> DeleteBlacklistAsync(
        Guid publisherId,
        Guid id,
        IExportBlacklistRepository blacklists,
        CancellationToken ct)
    {
        // No publisher lookup happens here: a missing entry gives 404 and a mismatched owner gives
        // 400.
        var existing = await blacklists.GetByIdAsync(id, ct);
        if (existing is null)
        {
            return TypedResults.NotFound();
        }

        if (existing.PublisherId != publisherId)
        {
            return TypedResults.BadRequest(new ApiMessage("Blacklist entry does not belong to publisher."));
        }

        await blacklists.DeleteAsync(id, ct);
        return TypedResults.Ok(new ApiMessage("Blacklist entry deleted successfully."));
    }

    internal static async Task<IResult> ToggleBlacklistAsync(
        Guid publisherId,
        Guid id,
        IExportBlacklistRepository blacklists,
        CancellationToken ct)
    {
        var existing = await blacklists.GetByIdAsync(id, ct);
        if (existing is null)
        {
            return TypedResults.NotFound();
        }

        if (existing.PublisherId != publisherId)
        {
            return TypedResults.BadRequest(new ApiMessage("Blacklist entry does not belong to publisher."));
        }

        // Flips the stored flag, so two calls in a row restore the original value.
        existing.IsActive = !existing.IsActive;
        await blacklists.UpdateAsync(existing, ct);
        return TypedResults.Ok(existing);
    }

    internal static async Task<IResult> ReplaceBlacklistAsync(
        Guid publisherId,
        BlacklistReplaceRequest request,
        IPublisherRepository publishers,
        IExportBlacklistRepository blacklists,
        CancellationToken ct)
    {
        var publisher = await publishers.GetByIdAsync(publisherId, ct);
        if (publisher is null)
        {
            return TypedResults.NotFound();
        }

        if (request.Paths is null)
        {
            return ManagementApiValidation.ValidationError(
                "paths",
                "Paths list is required (use an empty list to clear the blacklist).");
        }

        await blacklists.ReplacePublisherBlacklistAsync(publisherId, request.Paths, ct);
        // Re-reads after the replacement so the response shows what the repository now holds for
        // this publisher.
        var entries = await blacklists.GetAllByPublisherAsync(publisherId, ct);
        return TypedResults.Ok(entries);
    }

    /// <summary>
    /// Trims only outer whitespace and turns each backslash into a forward slash. For example, "
    /// bin\\Debug\\ " becomes "bin/Debug/". Repeated slashes are not collapsed.
    /// </summary>
    private static string NormalizePathPattern(string pathPattern) =>
        pathPattern.Trim().Replace('\\', '/');
}
