/*
 * Maps the HTTP endpoints for Parallels runner provisioning. Managers can plan, start, inspect and
 * resolve operations, and read or save the provisioning topology. Runners acting as provisioners
 * can claim and complete queued remote work. Plan and run requests pass through
 * options.PinExecutionRequest before they reach the provisioning service or the operation store.
 * Runner routes first resolve the caller to an enabled runner whose normalized role is
 * "provisioner" and only then touch the queue.
 */
using System.Security.Claims;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Web;

public static class RunnerProvisioningEndpoints
{
    public static IEndpointRouteBuilder MapRunnerProvisioningEndpoints(this IEndpointRouteBuilder app)
    {
        // Group and endpoint authorization policies combine, so each AdminOnly route below must
        // satisfy both DeveloperOrAdmin and AdminOnly.
        var group = app.MapGroup("/api/manage/runner-provisioning")
            .RequireAuthorization("DeveloperOrAdmin");

        group.MapPost("/parallels/plan", BuildParallelsPlanAsync)
            .RequireAuthorization("DeveloperOrAdmin");
        group.MapPost("/parallels/run", RunParallelsAsync)
            .RequireAuthorization("AdminOnly");
        group.MapGet("/parallels/operations/latest", GetLatestOperationAsync)
            .RequireAuthorization("AdminOnly");
        group.MapGet("/parallels/operations/{id:guid}", GetOperationAsync)
            .RequireAuthorization("AdminOnly");
        group.MapPost("/parallels/operations/{id:guid}/resolve", ResolveOperationAsync)
            .RequireAuthorization("AdminOnly");
        group.MapGet("/configuration", GetConfiguration)
            .RequireAuthorization("AdminOnly");
        group.MapPut("/configuration", UpdateConfiguration)
            .RequireAuthorization("AdminOnly");

        // This route is mapped on app rather than on either group, so neither the management nor
        // the RunnerOnly policy applies, and AllowAnonymous lets unauthenticated callers in.
        // Access rests on TryOpen accepting the token and file name; any rejected pair gets 404.
        app.MapGet("/api/runner/provisioning/assets/{token}/{fileName}",
                (string token, string fileName, IRunnerProvisioningAssetStore assets) =>
                {
                    if (!assets.TryOpen(token, fileName, out var asset))
                    {
                        return Results.NotFound();
                    }

                    // Range processing, ETag and Last-Modified are switched off, so every request
                    // streams the whole asset. Results.File disposes the stream after writing it.
                    return Results.File(
                        asset.Stream,
                        asset.ContentType,
                        asset.DownloadName,
                        lastModified: null,
                        entityTag: null,
                        enableRangeProcessing: false);
                })
            .AllowAnonymous();

        var runnerGroup = app.MapGroup("/api/runner/provisioning")
            .RequireAuthorization("RunnerOnly");
        runnerGroup.MapPost("/claim", ClaimRemoteProvisioningAsync);
        runnerGroup.MapPost("/{operationId:guid}/complete", CompleteRemoteProvisioningAsync);

        return app;
    }

    internal static IResult BuildParallelsPlanAsync(
        RunnerProvisioningRequest request,
        IRunnerProvisioningService provisioner,
        RunnerProvisioningOptions options)
    {
        try
        {
            // An InvalidOperationException from either pinning or planning becomes a 400 carrying
            // the exception message.
            return TypedResults.Ok(provisioner.BuildParallelsPlan(options.PinExecutionRequest(request)));
        }
        catch (InvalidOperationException ex)
        {
            return TypedResults.BadRequest(new ApiMessage(ex.Message));
        }
    }

    internal static IResult RunParallelsAsync(
        RunnerProvisioningRequest request,
        IRunnerProvisioningOperationStore operations,
        RunnerProvisioningOptions options)
    {
        try
        {
            // On success the response is 202 with a Location header pointing at the
            // GetOperationAsync route for the new id. Here an InvalidOperationException maps to
            // 409, unlike the 400 used for planning.
            var operation = operations.Start(options.PinExecutionRequest(request));
            return TypedResults.Accepted(
                $"/api/manage/runner-provisioning/parallels/operations/{operation.Id}",
                operation);
        }
        catch (InvalidOperationException ex)
        {
            return TypedResults.Conflict(new ApiMessage(ex.Message));
        }
    }

    internal static IResult GetOperationAsync(
        Guid id,
        IRunnerProvisioningOperationStore operations)
    {
        // Returns 404 when the store has no operation with this id.
        return operations.TryGet(id, out var operation)
            ? TypedResults.Ok(operation)
            : TypedResults.NotFound();
    }

    internal static IResult GetLatestOperationAsync(IRunnerProvisioningOperationStore operations)
    {
        var operation = operations.GetLatest();
        // Returns 404 when the store has no latest operation yet.
        return operation is null ? TypedResults.NotFound() : TypedResults.Ok(operation);
    }

    internal static IResult ResolveOperationAsync(
        Guid id,
        ResolveRunnerProvisioningOperationRequest request,
        IRunnerProvisioningOperationStore operations)
    {
        // The caller must set ConfirmVmState explicitly. If it is false, which is also the bool
        // default when the field is omitted, the request gets 400 before the store is touched.
        if (!request.ConfirmVmState)
        {
            return TypedResults.BadRequest(new ApiMessage(
                "Confirm the VM state before resolving an interrupted runner provisioning operation."));
        }

        try
        {
            // Returns 409 with the store's message when ResolveRecovery throws
            // InvalidOperationException.
            return TypedResults.Ok(operations.ResolveRecovery(id));
        }
        catch (InvalidOperationException ex)
        {
            return TypedResults.Conflict(new ApiMessage(ex.Message));
        }
    }

    internal static IResult GetConfiguration(RunnerProvisioningOptions options)
    {
        // Reading one snapshot keeps the provisioner name, allowed VM names, targets and revision
        // consistent with each other.
        var snapshot = options.GetTopologySnapshot();
        return TypedResults.Ok(new RunnerProvisioningConfigurationDto(
            snapshot.RemoteProvisionerName,
            snapshot.AllowedRemoteVmNames,
            snapshot.Targets,
            snapshot.Revision));
    }

    internal static IResult UpdateConfiguration(
        UpdateRunnerProvisioningConfigurationRequest request,
        RunnerProvisioningOptions options)
    {
        try
        {
            // Null lists are passed as empty arrays. ExpectedRevision lets SavePortableSettings
            // detect a stale update, which surfaces as
            // RunnerProvisioningTopologyConflictException.
            options.SavePortableSettings(
                request.RemoteProvisionerName,
                request.AllowedRemoteVmNames ?? Array.Empty<string>(),
                request.Targets ?? Array.Empty<RunnerProvisioningTargetRequest>(),
                request.ExpectedRevision);
            // The snapshot is re-read after the save, so the response shows the revision the
            // options hold at that point.
            var snapshot = options.GetTopologySnapshot();
            return TypedResults.Ok(new RunnerProvisioningConfigurationDto(
                snapshot.RemoteProvisionerName,
                snapshot.AllowedRemoteVmNames,
                snapshot.Targets,
                snapshot.Revision));
        }
        catch (RunnerProvisioningTopologyConflictException ex)
        {
            // This catch comes before the InvalidOperationException handler, so a conflict maps to
            // 409 even if the exception type also derives from InvalidOperationException.
            return TypedResults.Conflict(new ApiMessage(ex.Message));
        }
        catch (InvalidOperationException ex)
        {
            return TypedResults.BadRequest(new ApiMessage(ex.Message));
        }
    }

    internal static async Task<IResult> ClaimRemoteProvisioningAsync(
        ClaimsPrincipal user,
        IRunnerRepository runners,
        IRemoteRunnerProvisioningQueue queue,
        CancellationToken ct = default)
    {
        // A caller that is not an enabled provisioner runner gets 403.
        if (await RequireProvisionerAsync(user, runners, ct).ConfigureAwait(false) is not { } provisioner)
        {
            return TypedResults.Forbid();
        }

        // A null lease means no work is available for this provisioner, which returns 204 rather
        // than 404.
        return await queue.ClaimAsync(provisioner.Id, ct).ConfigureAwait(false) is { } lease
            ? TypedResults.Ok(lease)
            : TypedResults.NoContent();
    }

    internal static async Task<IResult> CompleteRemoteProvisioningAsync(
        Guid operationId,
        RemoteRunnerProvisioningCompletionDto completion,
        ClaimsPrincipal user,
        IRunnerRepository runners,
        IRemoteRunnerProvisioningQueue queue,
        CancellationToken ct = default)
    {
        if (await RequireProvisionerAsync(user, runners, ct).ConfigureAwait(false) is not { } provisioner)
        {
            return TypedResults.Forbid();
        }

        // The queue builds the IResult itself, so it decides the status codes for unknown or
        // mismatched operations.
        return await queue.CompleteAsync(provisioner.Id, operationId, completion, ct).ConfigureAwait(false);
    }

    private static async Task<Runner?> RequireProvisionerAsync(
        ClaimsPrincipal user,
        IRunnerRepository runners,
        CancellationToken ct)
    {
        // Returns null when the principal carries no runner id or no runner exists with that id.
        if (RunnerAuthentication.GetRunnerId(user) is not Guid id ||
            await runners.GetByIdAsync(id, ct).ConfigureAwait(false) is not { } runner)
        {
            return null;
        }

        // The role is compared ordinally after RunnerRole.Normalize, so only a normalized value of
        // exactly "provisioner" passes. A disabled runner is rejected even if its role matches.
        return runner.IsEnabled &&
               string.Equals(RunnerRole.Normalize(runner.Role), "provisioner", StringComparison.Ordinal)
            ? runner
            : null;
    }
}
