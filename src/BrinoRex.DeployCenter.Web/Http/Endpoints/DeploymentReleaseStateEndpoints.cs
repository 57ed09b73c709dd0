/*
 * Serves a pipeline's current release state over an authorized GET: the repository lookup is
 * reshaped into a ReleaseStateDto, or answered with 204 when nothing is stored.
 */
using Microsoft.AspNetCore.Authorization;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Web;

public static class DeploymentReleaseStateEndpoints
{
    public static IEndpointRouteBuilder MapDeploymentReleaseStateEndpoints(this IEndpointRouteBuilder app)
    {
        // The guid constraint keeps non-GUID ids from matching this route at all.
        app.MapGet("/api/manage/pipelines/{pipelineId:guid}/release-state", GetAsync)
           .RequireAuthorization("DeveloperOrAdmin");

        return app;
    }

    internal static async Task<IResult> GetAsync(
        Guid pipelineId,
        IDeploymentReleaseStateRepository releaseStates,
        CancellationToken ct = default)
    {
        var state = await releaseStates.GetByPipelineAsync(pipelineId, ct);
        // A pipeline with no stored release state gets 204 No Content rather than 404.
        if (state is null)
            return TypedResults.NoContent();

        var dto = new ReleaseStateDto(
            state.ActiveSlot,
            state.PreviousSlot,
            state.LastSuccessfulExecutionId,
            state.UpdatedAt);

        return TypedResults.Ok(dto);
    }
}

/// <summary>
/// This is the response body for the release-state GET.
/// </summary>
public sealed record ReleaseStateDto(
    string ActiveSlot,
    string PreviousSlot,
    Guid? LastSuccessfulExecutionId,
    DateTimeOffset UpdatedAt);
