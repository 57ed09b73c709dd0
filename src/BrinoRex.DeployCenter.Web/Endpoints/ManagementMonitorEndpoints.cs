/*
 * Exposes HTTP routes under /api/manage/monitors to list, fetch, create, update, delete and toggle
 * service monitors, with each handler taking the monitor repository from dependency injection.
 * Create and update send the request body through Validate, which returns either a 400 validation
 * problem or null, and they save only when it returns null. Update, delete and toggle first load
 * the monitor by id and return 404 if it is absent. They then change the loaded entity and save it
 * with UpdateAsync, or remove it with DeleteAsync. Create, update and toggle respond with the
 * saved monitor, and delete responds with a message.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// Write payload for a service-monitor probe definition. These endpoints sit
/// behind the <c>DeveloperOrAdmin</c> policy like all other management routes.
/// </summary>
/// <param name="Name">Monitor display name (required).</param>
/// <param name="IsEnabled">Whether the monitor is enabled; defaults to enabled on create and unchanged on update.</param>
/// <param name="ProbesJson">JSON describing the probes — validated as well-formed JSON before persisting.</param>
public sealed record MonitorWriteRequest(string Name, bool? IsEnabled, string ProbesJson);

/// <summary>
/// Developer/Admin CRUD for service monitors.
/// </summary>
public static class ManagementMonitorEndpoints
{
    public static void MapManagementMonitorEndpoints(this IEndpointRouteBuilder app)
    {
        // The DeveloperOrAdmin policy set on the group applies to every route mapped on it,
        // including the two GET routes that set no policy of their own.
        var group = app.MapGroup("/api/manage/monitors")
            .RequireAuthorization("DeveloperOrAdmin");

        group.MapGet("/", ListMonitorsAsync);
        // The guid route constraint keeps non-GUID ids from matching this route, so the handler
        // only receives parsed Guid values.
        group.MapGet("/{id:guid}", GetMonitorAsync);
        group.MapPost("/", CreateMonitorAsync).RequireAuthorization("DeveloperOrAdmin");
        group.MapPut("/{id:guid}", UpdateMonitorAsync).RequireAuthorization("DeveloperOrAdmin");
        group.MapDelete("/{id:guid}", DeleteMonitorAsync).RequireAuthorization("DeveloperOrAdmin");
        group.MapPost("/{id:guid}/toggle", ToggleMonitorAsync).RequireAuthorization("DeveloperOrAdmin");
    }

    internal static async Task<IResult> ListMonitorsAsync(
        IServiceMonitorRepository repo,
        CancellationToken ct)
    {
        var monitors = await repo.GetAllAsync(ct);
        return TypedResults.Ok(monitors);
    }

    internal static async Task<IResult> GetMonitorAsync(
        Guid id,
        IServiceMonitorRepository repo,
        CancellationToken ct)
    {
        var monitor = await repo.GetByIdAsync(id, ct);
        return monitor is not null ? TypedResults.Ok(monitor) : TypedResults.NotFound();
    }

    internal static async Task<IResult> CreateMonitorAsync(
        MonitorWriteRequest request,
        IServiceMonitorRepository repo,
        CancellationToken ct)
    {
        // Validation runs before any entity is built, so a rejected body never reaches AddAsync.
        var validationError = Validate(request);
        if (validationError is not null) return validationError;

        // The id is generated here and never taken from the request, and IsEnabled falls back to
        // true when the body omits it.
        var monitor = new ServiceMonitor
        {
            Id = Guid.NewGuid(),
            Name = request.Name.Trim(),
            IsEnabled = request.IsEnabled ?? true,
            ProbesJson = request.ProbesJson,
        };

        await repo.AddAsync(monitor, ct);
        return TypedResults.Ok(monitor);
    }

    internal static async Task<IResult> UpdateMonitorAsync(
        Guid id,
        MonitorWriteRequest request,
        IServiceMonitorRepository repo,
        CancellationToken ct)
    {
        var existing = await repo.GetByIdAsync(id, ct);
        // The existence check comes before validation, so an unknown id sent with an invalid body
        // yields 404 rather than 400.
        if (existing is null) return TypedResults.NotFound();

        var validationError = Validate(request);
        if (validationError is not null) return validationError;

        existing.Name = request.Name.Trim();
        // A null IsEnabled keeps the current value, while Name and ProbesJson are always
        // overwritten.
        existing.IsEnabled = request.IsEnabled ?? existing.IsEnabled;
        existing.ProbesJson = request.ProbesJson;

        await repo.UpdateAsync(existing, ct);
        return TypedResults.Ok(existing);
    }

    internal static async Task<IResult> DeleteMonitorAsync(
        Guid id,
        IServiceMonitorRepository repo,
        CancellationToken ct)
    {
        var existing = await repo.GetByIdAsync(id, ct);
        if (existing is null) return TypedResults.NotFound();

        await repo.DeleteAsync(id, ct);
        return TypedResults.Ok(new ApiMessage("Monitor deleted successfully."));
    }

    internal static async Task<IResult> ToggleMonitorAsync(
        Guid id,
        IServiceMonitorRepository repo,
        CancellationToken ct)
    {
        var existing = await repo.GetByIdAsync(id, ct);
        if (existing is null) return TypedResults.NotFound();

        // Each call flips the stored flag, so two calls in a row return the monitor to its
        // starting state.
        existing.IsEnabled = !existing.IsEnabled;

        await repo.UpdateAsync(existing, ct);
        return TypedResults.Ok(existing);
    }

    /// <summary>
    /// Name + probes-JSON shape guard — aggregates into one 400
    /// <c>ValidationProblem</c>. <c>ProbesJson</c> must be well-formed JSON.
    /// </summary>
    private static IResult? Validate(MonitorWriteRequest request)
    {
        // Each field gets at most one message, and the two fields are checked independently, so
        // one 400 response can report name and probesJson errors together.
        var errors = new Dictionary<string, string[]>();
        // The length limit applies after trimming. A 205-character name with ten surrounding
        // spaces trims to 195 and passes, while 201 non-blank characters fail.
        if (string.IsNullOrWhiteSpace(request.Name))
            errors["name"] = ["Name is required."];
        else if (request.Name.Trim().Length > 200)
            errors["name"] = ["Name is too long."];

        if (string.IsNullOrWhiteSpace(request.ProbesJson))
            errors["probesJson"] = ["Probes JSON is required."];
        else if (!ManagementApiValidation.IsValidJson(request.ProbesJson))
            errors["probesJson"] = ["Invalid JSON format."];
        // A null return means the request passed, and the callers return any non-null result as
        // their response unchanged.
        return errors.Count > 0 ? TypedResults.ValidationProblem(errors) : null;
    }
}
