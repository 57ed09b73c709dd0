/*
 * Serves admin-only HTTP endpoints that list, read, create, update, delete and test-send project
 * notification channels through INotificationChannelRepository. Create and update run the same
 * checks in a fixed order: common fields and config, then events, then the project, then
 * per-project name uniqueness; the first failure is returned as a validation error. Secrets are
 * encrypted with ISecretCipher before they are stored, and responses show only whether one exists.
 * The test endpoint picks the sender registered for the channel's kind, decrypts the secret and
 * sends a synthetic event. It records a delivery receipt for every outcome once the channel is
 * found.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine.Notifications;

namespace BrinoRex.DeployCenter.Web;

public static class NotificationChannelEndpoints
{
    public static IEndpointRouteBuilder MapNotificationChannelApi(this IEndpointRouteBuilder app)
    {
        // Authorization is set on the group, so every route mapped below requires the "AdminOnly"
        // policy, including the test endpoint.
        var group = app.MapGroup("/api/manage/notification-channels")
            .RequireAuthorization("AdminOnly");

        group.MapGet("/", ListChannelsAsync);
        group.MapGet("/{id:guid}", GetChannelAsync);
        group.MapPost("/", CreateChannelAsync);
        group.MapPut("/{id:guid}", UpdateChannelAsync);
        group.MapDelete("/{id:guid}", DeleteChannelAsync);
        // The test route is a lambda so it can read the caller's name from HttpContext and build a
        // logger; a user with no identity name is recorded as "unknown".
        group.MapPost("/{id:guid}/test", async (
            Guid id,
            HttpContext context,
            INotificationChannelRepository channels,
            IEnumerable<INotificationSender> senders,
            ISecretCipher cipher,
            ILoggerFactory loggerFactory,
            CancellationToken ct) =>
        {
            var logger = loggerFactory.CreateLogger("BrinoRex.DeployCenter.NotificationChannelTest");
            return await TestChannelAsync(
                id,
                context.User.Identity?.Name ?? "unknown",
                channels,
                senders,
                cipher,
                logger,
                ct);
        });

        return app;
    }

    internal static async Task<IResult> ListChannelsAsync(
        INotificationChannelRepository channels,
        CancellationToken ct)
    {
        var items = await channels.GetAllAsync(ct);
        // Every channel is returned unfiltered, and each passes through ToDto so the stored secret
        // ciphertext is never sent back.
        return TypedResults.Ok(items.Select(ToDto).ToList());
    }

    internal static async Task<IResult> GetChannelAsync(
        Guid id,
        INotificationChannelRepository channels,
        CancellationToken ct)
    {
        var channel = await channels.GetByIdAsync(id, ct);
        return channel is null ? TypedResults.NotFound() : TypedResults.Ok(ToDto(channel));
    }

    internal static async Task<IResult> CreateChannelAsync(
        NotificationChannelWriteRequest request,
        INotificationChannelRepository channels,
        IProjectRepository projects,
        ISecretCipher cipher,
        CancellationToken ct)
    {
        // A new channel has no stored secret, so a BrinoRexInbox channel must include one in this
        // request.
        var validationError = ValidateCommon(request, out var kind, hasStoredSecret: false);
        if (validationError is not null)
        {
            return validationError;
        }

        // A null events list passes here with eventsCsv left null, which the initializer below
        // turns into the default "Failed".
        if (!TryNormalizeEvents(request.Events, out var eventsCsv, out var invalidEvent))
        {
            return InvalidEventsError(invalidEvent);
        }

        var projectValidation = await GetProjectValidationErrorAsync(request.ProjectId, projects, ct);
        if (projectValidation is not null)
        {
            return projectValidation;
        }

        // The null-forgiving Value is reached only after GetProjectValidationErrorAsync has
        // rejected null and Guid.Empty; the name is trimmed here just as it is when stored.
        var duplicate = await channels.GetByProjectAndNameAsync(request.ProjectId!.Value, request.Name.Trim(), ct);
        if (duplicate is not null)
        {
            return ManagementApiValidation.ValidationError(
                "name", "A notification channel with this name already exists for the project.");
        }

        // One timestamp is used for both CreatedAt and UpdatedAt, so a new channel shows them
        // equal.
        var now = DateTimeOffset.UtcNow;
        var channel = new NotificationChannel
        {
            Id = Guid.NewGuid(),
            ProjectId = request.ProjectId,
            Name = request.Name.Trim(),
            Kind = kind,
            IsEnabled = request.IsEnabled ?? true,
            ConfigJson = request.ConfigJson,
            SecretCipher = string.IsNullOrEmpty(request.Secret) ? null : cipher.Protect(request.Secret!),
            Events = eventsCsv ?? "Failed",
            CreatedAt = now,
            UpdatedAt = now,
        };

        await channels.AddAsync(channel, ct);
        return TypedResults.Ok(ToDto(channel));
    }

    /// <summary>
    /// Name, kind, project and config are always replaced, while secret, events and IsEnabled keep
    /// their stored values when the request omits them.
    /// </summary>
    internal static async Task<IResult> UpdateChannelAsync(
        Guid id,
        NotificationChannelWriteRequest request,
        INotificationChannelRepository channels,
        IProjectRepository projects,
        ISecretCipher cipher,
        CancellationToken ct)
    {
        var existing = await channels.GetByIdAsync(id, ct);
        if (existing is null)
        {
            return TypedResults.NotFound();
        }

        // An existing stored cipher meets the inbox secret rule, so an inbox channel can be edited
        // without sending its secret again.
        var validationError = ValidateCommon(request, out var kind, hasStoredSecret: !string.IsNullOrWhiteSpace(existing.SecretCipher));
        if (validationError is not null)
        {
            return validationError;
        }

        if (!TryNormalizeEvents(request.Events, out var eventsCsv, out var invalidEvent))
        {
            return InvalidEventsError(invalidEvent);
        }

        var projectValidation = await GetProjectValidationErrorAsync(request.ProjectId, projects, ct);
        if (projectValidation is not null)
        {
            return projectValidation;
        }

        var duplicate = await channels.GetByProjectAndNameAsync(request.ProjectId!.Value, request.Name.Trim(), ct);
        // A match on this same channel is not a conflict, so saving without renaming passes.
        if (duplicate is not null && duplicate.Id != existing.Id)
        {
            return ManagementApiValidation.ValidationError(
                "name", "A notification channel with this name already exists for the project.");
        }

        existing.ProjectId = request.ProjectId;
        existing.Name = request.Name.Trim();
        existing.Kind = kind;
        existing.ConfigJson = request.ConfigJson;
        // Only a non-empty secret replaces the stored cipher; this endpoint gives no way to clear
        // a secret.
        if (!string.IsNullOrEmpty(request.Secret))
        {
            existing.SecretCipher = cipher.Protect(request.Secret!);
        }

        // eventsCsv is null when events were omitted or every entry was blank, and in both cases
        // the current events stay.
        if (eventsCsv is not null)
        {
            existing.Events = eventsCsv;
        }

        existing.IsEnabled = request.IsEnabled ?? existing.IsEnabled;
        existing.UpdatedAt = DateTimeOffset.UtcNow;
        await channels.UpdateAsync(existing, ct);

        return TypedResults.Ok(ToDto(existing));
    }

    internal static async Task<IResult> DeleteChannelAsync(
        Guid id,
        INotificationChannelRepository channels,
        CancellationToken ct)
    {
        // The lookup comes first so an unknown id returns 404 instead of reaching DeleteAsync.
        var existing = await channels.GetByIdAsync(id, ct);
        if (existing is null)
        {
            return TypedResults.NotFound();
        }

        await channels.DeleteAsync(id, ct);
        return TypedResults.Ok(new ApiMessage("Notification channel deleted successfully."));
    }

    /// <summary>
    /// Only a missing channel gives 404; every other outcome writes a receipt via
    /// RecordDeliveryAsync and returns 200 with a success flag and the parsed receipt.
    /// </summary>
    internal static async Task<IResult> TestChannelAsync(
        Guid id,
        string actor,
        INotificationChannelRepository channels,
        IEnumerable<INotificationSender> senders,
        ISecretCipher cipher,
        ILogger logger,
        CancellationToken ct)
    {
        var channel = await channels.GetByIdAsync(id, ct);
        if (channel is null)
        {
            return TypedResults.NotFound();
        }

        // If more than one sender reports the same kind, the first in enumeration order is used.
        var sender = senders.FirstOrDefault(s => s.Kind == channel.Kind);
        if (sender is null)
        {
            var error = $"No notification sender is registered for kind '{channel.Kind}'.";
            var attemptedAt = DateTimeOffset.UtcNow;
            // The receipt is serialized for storage and then parsed back, so the response shows
            // the same shape that is stored.
            var failureReceipt = DeploymentNotifier.SerializeReceipt(attemptedAt, successful: false, result: null, error: error);
            await channels.RecordDeliveryAsync(channel.Id, attemptedAt, successful: false, failureReceipt, ct);
            return TypedResults.Ok(new NotificationChannelTestResult(false, error, ParseReceipt(failureReceipt)));
        }

        string? secret = null;
        if (!string.IsNullOrEmpty(channel.SecretCipher))
        {
            try
            {
                // Any exception from decryption becomes a fixed message telling the admin to save
                // a new secret; the exception itself is not logged or returned.
                secret = cipher.Unprotect(channel.SecretCipher);
            }
            catch (Exception)
            {
                var attemptedAt = DateTimeOffset.UtcNow;
                var receipt = DeploymentNotifier.SerializeReceipt(
                    attemptedAt,
                    successful: false,
                    result: null,
                    error: "The stored secret could not be decrypted; save a new secret and retry.");
                await channels.RecordDeliveryAsync(channel.Id, attemptedAt, successful: false, receipt, ct);
                return TypedResults.Ok(new NotificationChannelTestResult(
                    false,
                    "The stored secret could not be decrypted; save a new secret and retry.",
                    ParseReceipt(receipt)));
            }
        }

        // The synthetic event uses Guid.Empty as its second argument, the Started kind and the
        // caller's name as actor.
        var testEvent = new DeploymentEvent(
            Guid.NewGuid(),
            Guid.Empty,
            DeploymentEventKind.Started,
            actor,
            "Test notification from Deploy Center channel management.",
            DateTimeOffset.UtcNow);

        try
        {
            var attemptedAt = DateTimeOffset.UtcNow;
            // attemptedAt is captured before the send, so the receipt carries the start time of
            // the attempt.
            var result = await sender.SendAsync(channel, testEvent, secret, ct);
            var receipt = DeploymentNotifier.SerializeReceipt(attemptedAt, successful: true, result: result);
            await channels.RecordDeliveryAsync(channel.Id, attemptedAt, successful: true, receipt, ct);
            return TypedResults.Ok(new NotificationChannelTestResult(true, null, ParseReceipt(receipt)));
        }
        catch (Exception exception)
        {
            // Exception details go only to the log; the response and stored receipt carry a
            // generic message.
            logger.LogWarning(exception, "Notification channel test send failed for {ChannelId}.", channel.Id);
            var attemptedAt = DateTimeOffset.UtcNow;
            var receipt = DeploymentNotifier.SerializeReceipt(
                attemptedAt,
                successful: false,
                result: null,
                error: "Test notification could not be delivered. Check the channel settings and server logs.");
            await channels.RecordDeliveryAsync(channel.Id, attemptedAt, successful: false, receipt, ct);
            return TypedResults.Ok(new NotificationChannelTestResult(
                false,
                "Test notification could not be delivered. Check the channel settings and server logs.",
                ParseReceipt(receipt)));
        }
    }

    /// <summary>
    /// Events are split on commas with blanks dropped and entries trimmed, e.g. "Failed, Down"
    /// becomes ["Failed","Down"]; null Events gives an empty array and unreadable receipt JSON
    /// gives null.
    /// </summary>
    internal static NotificationChannelDto ToDto(NotificationChannel channel) => new(
        channel.Id,
        channel.ProjectId,
        channel.Name,
        channel.Kind.ToString(),
        channel.IsEnabled,
        channel.ConfigJson,
        HasSecret: !string.IsNullOrEmpty(channel.SecretCipher),
        channel.Events?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? Array.Empty<string>(),
        ParseReceipt(channel.LastDeliveryReceiptJson),
        channel.CreatedAt,
        channel.UpdatedAt);

    private static async Task<IResult?> GetProjectValidationErrorAsync(
        Guid? projectId,
        IProjectRepository projects,
        CancellationToken ct)
    {
        // The pattern rejects both a null id and Guid.Empty with the same message.
        if (projectId is not { } id || id == Guid.Empty)
        {
            return ManagementApiValidation.ValidationError("projectId", "Project is required.");
        }

        var project = await projects.GetByIdAsync(id, ct);
        // An inactive project is rejected with the same error as a missing one.
        return project is null || !project.IsActive
            ? ManagementApiValidation.ValidationError("projectId", "Project was not found or is archived.")
            : null;
    }

    private static IResult? ValidateCommon(
        NotificationChannelWriteRequest request,
        out NotificationChannelKind kind,
        bool hasStoredSecret)
    {
        // The out parameter must be set before the early return on a blank name.
        kind = default;

        if (string.IsNullOrWhiteSpace(request.Name))
        {
            return ManagementApiValidation.ValidationError("name", "Name is required.");
        }

        if (!TryParseKind(request.Kind, out kind))
        {
            return ManagementApiValidation.ValidationError(
                "kind", "Kind must be 'Email', 'Webhook', or 'BrinoRexInbox'.");
        }

        // The secret is required only for BrinoRexInbox, and only when there is neither a stored
        // cipher nor a non-blank secret in the request.
        if (kind == NotificationChannelKind.BrinoRexInbox
            && !hasStoredSecret
            && string.IsNullOrWhiteSpace(request.Secret))
        {
            return ManagementApiValidation.ValidationError("secret", "BrinoRex Inbox requires an OAuth client secret.");
        }

        // Config is checked last, once kind is known, because the kind picks the parser.
        return ValidateConfig(kind, request.ConfigJson);
    }

    internal static bool TryParseKind(string? kind, out NotificationChannelKind parsed)
    {
        parsed = default;
        // Enum.TryParse also accepts numeric strings, so IsDefined is what rejects a value such as
        // "42" that names no member.
        return !string.IsNullOrWhiteSpace(kind)
            && Enum.TryParse(kind, ignoreCase: true, out parsed)
            && Enum.IsDefined(parsed);
    }

    /// <summary>
    /// The parsed config is discarded; only InvalidOperationException becomes a configJson
    /// validation error carrying its message, and other exceptions propagate. Any kind other than
    /// Webhook or Email goes to the inbox parser.
    /// </summary>
    internal static IResult? ValidateConfig(NotificationChannelKind kind, string? configJson)
    {
        try
        {
            if (kind == NotificationChannelKind.Webhook)
            {
                WebhookNotificationSender.ParseConfig(configJson);
            }
            else if (kind == NotificationChannelKind.Email)
            {
                EmailNotificationSender.ParseConfig(configJson);
            }
            else
            {
                BrinoRexInboxNotificationSender.ParseConfig(configJson);
            }
            return null;
        }
        catch (InvalidOperationException exception)
        {
            return ManagementApiValidation.ValidationError("configJson", exception.Message);
        }
    }

    /// <summary>
    /// Entries match case-insensitively but are stored in this spelling, and the error message
    /// lists them in this order.
    /// </summary>
    private static readonly string[] AllowedEvents =
    {
        "Succeeded",
        "Failed",
        "Cancelled",
        "WaitingApproval",
        "Down",
        "Recovered",
        "StateRegressed",
        "Timeout",
    };

    /// <summary>
    /// Blank entries are skipped, the first unknown entry stops with false, and duplicates collapse
    /// in first-seen order. Example: [" failed", "FAILED", "", "down"] gives "Failed,Down". An
    /// empty or all-blank list returns true with null eventsCsv.
    /// </summary>
    internal static bool TryNormalizeEvents(
        IReadOnlyList<string>? events,
        out string? eventsCsv,
        out string? invalidEntry)
    {
        eventsCsv = null;
        invalidEntry = null;

        if (events is null)
        {
            return true;
        }

        var normalized = new List<string>();
        foreach (var entry in events)
        {
            var trimmed = entry?.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                continue;
            }

            var match = AllowedEvents.FirstOrDefault(e => string.Equals(e, trimmed, StringComparison.OrdinalIgnoreCase));
            if (match is null)
            {
                invalidEntry = trimmed;
                return false;
            }

            if (!normalized.Contains(match))
            {
                normalized.Add(match);
            }
        }

        if (normalized.Count > 0)
        {
            eventsCsv = string.Join(",", normalized);
        }

        return true;
    }

    private static IResult InvalidEventsError(string? invalidEntry) =>
        ManagementApiValidation.ValidationError(
            "events",
            $"Unknown event '{invalidEntry}'. Allowed events: {string.Join(", ", AllowedEvents)}.");

    internal static NotificationDeliveryReceiptDto? ParseReceipt(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // Web defaults make property matching case-insensitive; blank or malformed JSON yields
            // null instead of an error, so one bad stored receipt does not break listing.
            return JsonSerializer.Deserialize<NotificationDeliveryReceiptDto>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
