/*
 * Serves HTTP endpoints for managing pipeline triggers and for accepting inbound push webhooks
 * that start deployments. Management handlers load or create a trigger, check each field against
 * its kind (webhook or schedule) and save it; webhook triggers get a random token that becomes the
 * last segment of their hook URL. An inbound request passes the size checks and
 * ReadBodyWithLimitAsync, then HandleInboundWebhookAsync finds the trigger by token, verifies a
 * signature when a secret is stored, parses the payload, applies the ref and event filters, and
 * asks the deployment service to run with an idempotency key. The helpers are static and share no
 * state.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine;
using BrinoRex.DeployCenter.Engine.Services;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace BrinoRex.DeployCenter.Web;

public static class PipelineTriggerEndpoints
{
    /// <summary>
    /// The hook route template and the hook URLs returned by CreateAsync and RotateTokenAsync are
    /// both built from this prefix, so changing it changes both together.
    /// </summary>
    internal const string HookPathPrefix = "/api/hooks/";

    // Hard cap on inbound webhook body size. Applied both as an advertised ceiling
    // (Kestrel's per-request limit, which lets us reject an oversized Content-Length
    // before reading a single byte) and as a hard cap on the streamed read below, which
    // covers Transfer-Encoding: chunked where Content-Length is absent. This bounds
    // memory regardless of what the client declares.
    internal const long MaxHookBodyBytes = 1024 * 1024;

    /// <summary>
    /// Each lambda only binds route values and services, then delegates to an internal static
    /// method that can be called without HTTP. The builder is returned so calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapPipelineTriggerApi(this IEndpointRouteBuilder app)
    {
        // Trigger management lives under /api/manage and requires the DeveloperOrAdmin policy.
        var manage = app.MapGroup("/api/manage").RequireAuthorization("DeveloperOrAdmin");

        manage.MapGet(
            "/pipelines/{pipelineId:guid}/triggers",
            async (Guid pipelineId, IPipelineRepository pipelines, IPipelineTriggerRepository triggers, CancellationToken ct)
                => await ListByPipelineAsync(pipelineId, pipelines, triggers, ct));

        manage.MapGet(
            "/triggers",
            async (IPipelineTriggerRepository triggers, CancellationToken ct)
                => await ListAllAsync(triggers, ct));

        manage.MapPost(
            "/pipelines/{pipelineId:guid}/triggers",
            async (Guid pipelineId, CreatePipelineTriggerRequest request, IPipelineRepository pipelines, IPipelineTriggerRepository triggers, ISecretCipher cipher, CancellationToken ct)
                => await CreateAsync(pipelineId, request, pipelines, triggers, cipher, ct))
            .RequireAuthorization("DeveloperOrAdmin");

        manage.MapPut(
            "/triggers/{id:guid}",
            async (Guid id, UpdatePipelineTriggerRequest request, IPipelineTriggerRepository triggers, ISecretCipher cipher, CancellationToken ct)
                => await UpdateAsync(id, request, triggers, cipher, ct))
            .RequireAuthorization("DeveloperOrAdmin");

        manage.MapPost(
            "/triggers/{id:guid}/rotate-token",
            async (Guid id, IPipelineTriggerRepository triggers, CancellationToken ct)
                => await RotateTokenAsync(id, triggers, ct))
            .RequireAuthorization("DeveloperOrAdmin");

        manage.MapPost(
            "/triggers/{id:guid}/provider-webhook/synchronize",
            async (Guid id, ProviderWebhookSyncService synchronizer, CancellationToken ct)
                => await SynchronizeProviderWebhookAsync(id, synchronizer, ct))
            .RequireAuthorization("DeveloperOrAdmin");

        manage.MapDelete(
            "/triggers/{id:guid}",
            async (Guid id, IPipelineTriggerRepository triggers, CancellationToken ct)
                => await DeleteAsync(id, triggers, ct))
            .RequireAuthorization("DeveloperOrAdmin");

        // Inbound webhook senders (GitHub/GitLab) authenticate via the per-trigger secret in the
        // URL, not a session cookie, so this route is anonymous.
        app.MapPost(
            HookPathPrefix + "{token}",
            async (string token, HttpContext context, IPipelineTriggerRepository triggers, ISecretCipher cipher, IDeploymentService deployments, CancellationToken ct) =>
            {
                // Raise Kestrel's per-request body limit so the request isn't rejected by its
                // default before we can even look at the token. Our own streamed cap below
                // still bounds what we read.
                var feature = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
                // The feature may be absent, or read-only once the body has started being read. In
                // either case the server's own limit stays as it is, and the streamed cap below
                // still applies.
                if (feature is { IsReadOnly: false })
                {
                    feature.MaxRequestBodySize = MaxHookBodyBytes;
                }

                // Reject an oversized declared length before reading anything. An honest sender
                // whose real GitHub/GitLab payloads are small never trips this.
                if (context.Request.ContentLength is > MaxHookBodyBytes)
                {
                    // Example: a declared length of 2,097,152 exceeds 1,048,576, so the response
                    // is 413 with no bytes read. A missing Content-Length is null, which the `is
                    // >` pattern does not match, so chunked requests fall through to the streamed
                    // check.
                    return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
                }

                // Bound the bytes actually read (handles chunked bodies with no Content-Length).
                var (bodyWithinLimit, body) = await ReadBodyWithLimitAsync(context.Request.Body, MaxHookBodyBytes, ct);
                if (!bodyWithinLimit)
                {
                    return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
                }

                // The body reaches the handler as a UTF-8 decoded string, and both signature
                // checking and payload parsing work on that string.
                return await HandleInboundWebhookAsync(
                    token, body, context.Request.Headers, triggers, cipher, deployments, ct);
            })
            .AllowAnonymous();

        return app;
    }

    /// <summary>
    /// An unknown pipeline returns 404 rather than an empty list, so callers can tell a missing
    /// pipeline apart from one that has no triggers.
    /// </summary>
    internal static async Task<Results<Ok<List<PipelineTriggerDto>>, NotFound>> ListByPipelineAsync(
        Guid pipelineId,
        IPipelineRepository pipelines,
        IPipelineTriggerRepository triggers,
        CancellationToken ct)
    {
        var pipeline = await pipelines.GetByIdAsync(pipelineId, ct);
        if (pipeline is null)
        {
            return TypedResults.NotFound();
        }

        var items = await triggers.GetByPipelineAsync(pipelineId, ct);
        return TypedResults.Ok(items.Select(ToDto).ToList());
    }

    internal static async Task<Ok<List<PipelineTriggerDto>>> ListAllAsync(IPipelineTriggerRepository triggers, CancellationToken ct)
    {
        var items = await triggers.GetAllAsync(ct);
        return TypedResults.Ok(items.Select(ToDto).ToList());
    }

    /// <summary>
    /// A new trigger starts enabled, and the kind switch fills in the kind-specific fields. Every
    /// validation failure returns before AddAsync, so nothing is stored. The kind is trimmed and
    /// lower-cased, so " Webhook " is accepted, while a null kind falls through to the default
    /// error.
    /// </summary>
    internal static async Task<Results<Ok<PipelineTriggerCreatedDto>, NotFound, ValidationProblem>> CreateAsync(
        Guid pipelineId,
        CreatePipelineTriggerRequest request,
        IPipelineRepository pipelines,
        IPipelineTriggerRepository triggers,
        ISecretCipher cipher,
        CancellationToken ct)
    {
        var pipeline = await pipelines.GetByIdAsync(pipelineId, ct);
        if (pipeline is null)
        {
            return TypedResults.NotFound();
        }

        var now = DateTimeOffset.UtcNow;
        var trigger = new PipelineTrigger
        {
            Id = Guid.NewGuid(),
            PipelineId = pipelineId,
            IsEnabled = true,
            Description = NormalizeDescription(request.Description),
            CreatedAt = now,
            UpdatedAt = now
        };

        switch (request.Kind?.Trim().ToLowerInvariant())
        {
            case "webhook":
                if (!string.IsNullOrWhiteSpace(request.CronExpression))
                {
                    return Invalid("cronExpression", "Cron expressions only apply to schedule triggers.");
                }

                trigger.Kind = PipelineTriggerKind.Webhook;
                trigger.Token = NewToken();
                // A null or empty secret leaves SecretCipher null. HandleInboundWebhookAsync then
                // skips signature checking for this trigger and records the delivery as
                // unverified.
                trigger.SecretCipher = string.IsNullOrEmpty(request.Secret) ? null : cipher.Protect(request.Secret!);
                trigger.RefPattern = NormalizeFilter(request.RefPattern);
                trigger.EventFilter = NormalizeFilter(request.EventFilter);
                break;

            case "schedule":
            {
                if (!string.IsNullOrEmpty(request.Secret))
                {
                    return Invalid("secret", "Secrets only apply to webhook triggers.");
                }

                // One call both validates the expression and computes the first due time after
                // now, which becomes NextDueAt.
                if (!CronSchedule.TryGetNextOccurrence(request.CronExpression, now, out var nextDueAt))
                {
                    return Invalid("cronExpression", "A valid five-field cron expression (minute hour day month weekday) is required for schedule triggers.");
                }

                trigger.Kind = PipelineTriggerKind.Schedule;
                // .Trim(): same normalization as UpdateAsync — a persisted field must never carry
                // stray surrounding whitespace from user input.
                trigger.CronExpression = request.CronExpression!.Trim();
                trigger.NextDueAt = nextDueAt;
                break;
            }

            default:
                return Invalid("kind", "Trigger kind must be 'webhook' or 'schedule'.");
        }

        // Schedule triggers never get a token, so for them the created DTO carries a null token
        // and a null hook URL.
        await triggers.AddAsync(trigger, ct);

        // The plaintext secret (and webhook token) are returned exactly once; only ciphertext is stored.
        return TypedResults.Ok(new PipelineTriggerCreatedDto(
            ToDto(trigger),
            trigger.Token,
            trigger.Token is null ? null : HookPathPrefix + trigger.Token));
    }

    /// <summary>
    /// Partial update: a null request field leaves the stored value unchanged, and the kind itself
    /// cannot change here. Checks run in order and return early, so a later validation failure
    /// returns before triggers.UpdateAsync is called.
    /// </summary>
    internal static async Task<Results<Ok<PipelineTriggerDto>, NotFound, ValidationProblem>> UpdateAsync(
        Guid id,
        UpdatePipelineTriggerRequest request,
        IPipelineTriggerRepository triggers,
        ISecretCipher cipher,
        CancellationToken ct)
    {
        var trigger = await triggers.GetByIdAsync(id, ct);
        if (trigger is null)
        {
            return TypedResults.NotFound();
        }

        var now = DateTimeOffset.UtcNow;

        // A new cron expression also recomputes NextDueAt from now, so the next run follows the
        // new schedule rather than the old one.
        if (request.CronExpression is not null)
        {
            if (trigger.Kind != PipelineTriggerKind.Schedule)
            {
                return Invalid("cronExpression", "Cron expressions only apply to schedule triggers.");
            }

            if (!CronSchedule.TryGetNextOccurrence(request.CronExpression, now, out var nextDueAt))
            {
                return Invalid("cronExpression", "A valid five-field cron expression (minute hour day month weekday) is required.");
            }

            trigger.CronExpression = request.CronExpression.Trim();
            trigger.NextDueAt = nextDueAt;
        }

        // The test is IsNullOrEmpty, so an empty string keeps the existing secret; this endpoint
        // can replace a secret but cannot remove one.
        if (!string.IsNullOrEmpty(request.Secret))
        {
            if (trigger.Kind != PipelineTriggerKind.Webhook)
            {
                return Invalid("secret", "Secrets only apply to webhook triggers.");
            }

            trigger.SecretCipher = cipher.Protect(request.Secret!);
        }

        // Unlike the secret, a filter sent as an empty or whitespace string is cleared to null by
        // NormalizeFilter, and a null RefPattern later matches every ref.
        if (request.RefPattern is not null || request.EventFilter is not null)
        {
            if (trigger.Kind != PipelineTriggerKind.Webhook)
            {
                // The error is keyed to "refPattern" even when only an event filter was sent.
                return Invalid("refPattern", "Ref and event filters only apply to webhook triggers.");
            }

            if (request.RefPattern is not null)
            {
                trigger.RefPattern = NormalizeFilter(request.RefPattern);
            }

            if (request.EventFilter is not null)
            {
                trigger.EventFilter = NormalizeFilter(request.EventFilter);
            }
        }

        // Description follows the same rule: null keeps it, while blank text clears it.
        if (request.Description is not null)
        {
            trigger.Description = NormalizeDescription(request.Description);
        }

        if (request.IsEnabled.HasValue)
        {
            trigger.IsEnabled = request.IsEnabled.Value;
        }

        trigger.UpdatedAt = now;
        await triggers.UpdateAsync(trigger, ct);
        return TypedResults.Ok(ToDto(trigger));
    }

    /// <summary>
    /// The new token replaces the stored one, so the previous hook URL no longer carries this
    /// trigger's token. Senders still posting to the old URL must be given the new one.
    /// </summary>
    internal static async Task<Results<Ok<TriggerTokenDto>, NotFound, BadRequest<ApiMessage>>> RotateTokenAsync(
        Guid id,
        IPipelineTriggerRepository triggers,
        CancellationToken ct)
    {
        var trigger = await triggers.GetByIdAsync(id, ct);
        if (trigger is null)
        {
            return TypedResults.NotFound();
        }

        if (trigger.Kind != PipelineTriggerKind.Webhook)
        {
            return TypedResults.BadRequest(new ApiMessage("Only webhook triggers have a token to rotate."));
        }

        trigger.Token = NewToken();
        trigger.UpdatedAt = DateTimeOffset.UtcNow;
        await triggers.UpdateAsync(trigger, ct);
        return TypedResults.Ok(new TriggerTokenDto(trigger.Id, trigger.Token, HookPathPrefix + trigger.Token));
    }

    /// <summary>
    /// Maps the sync outcome: a missing trigger gives 404, error text gives 400, and otherwise
    /// Receipt is taken as present. The timestamp is the time of the response, not a value taken
    /// from the receipt.
    /// </summary>
    internal static async Task<Results<Ok<ProviderWebhookSyncDto>, NotFound, BadRequest<ApiMessage>>> SynchronizeProviderWebhookAsync(
        Guid id,
        ProviderWebhookSyncService synchronizer,
        CancellationToken ct)
    {
        var outcome = await synchronizer.SynchronizeAsync(id, ct);
        if (!outcome.Exists)
        {
            return TypedResults.NotFound();
        }

        if (outcome.Error is not null)
        {
            return TypedResults.BadRequest(new ApiMessage(outcome.Error));
        }

        var receipt = outcome.Receipt!;
        return TypedResults.Ok(new ProviderWebhookSyncDto(
            receipt.Provider,
            receipt.ExternalWebhookId,
            receipt.Updated,
            receipt.DeliveryUrl.AbsoluteUri,
            DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Looking the trigger up first makes an unknown id return 404 instead of 204.
    /// </summary>
    internal static async Task<Results<NoContent, NotFound>> DeleteAsync(Guid id, IPipelineTriggerRepository triggers, CancellationToken ct)
    {
        var trigger = await triggers.GetByIdAsync(id, ct);
        if (trigger is null)
        {
            return TypedResults.NotFound();
        }

        await triggers.DeleteAsync(id, ct);
        return TypedResults.NoContent();
    }

    /// <summary>
    /// An unknown token, a schedule trigger and a disabled trigger all produce the same 404, so the
    /// response does not reveal which case applied. Ping events and filter misses return 202 with
    /// Skipped set; accepted deliveries return 202 with the execution id.
    /// </summary>
    internal static async Task<Results<Accepted<WebhookAcceptedDto>, NotFound, UnauthorizedHttpResult>> HandleInboundWebhookAsync(
        string token,
        string body,
        IHeaderDictionary headers,
        IPipelineTriggerRepository triggers,
        ISecretCipher cipher,
        IDeploymentService deployments,
        CancellationToken ct)
    {
        var trigger = string.IsNullOrWhiteSpace(token) ? null : await triggers.GetByTokenAsync(token, ct);
        if (trigger is null || trigger.Kind != PipelineTriggerKind.Webhook || !trigger.IsEnabled)
        {
            return TypedResults.NotFound();
        }

        var signatureVerified = false;
        // Signatures are checked only when a secret is stored. signatureVerified records whether
        // that check happened and travels with the deployment request.
        if (!string.IsNullOrEmpty(trigger.SecretCipher))
        {
            var verified = false;
            try
            {
                verified = VerifySignature(headers, cipher.Unprotect(trigger.SecretCipher!), body);
            }
            catch (Exception)
            {
                // A corrupt/undecryptable secret or a malformed signature must never yield 500;
                // treat any failure as an unauthorized request.
                verified = false;
            }

            if (!verified)
            {
                return TypedResults.Unauthorized();
            }

            signatureVerified = true;
        }

        // Parsing runs only after authentication has passed. For the event type, the first
        // non-blank header in this order wins, and "push" is assumed when none is present.
        var push = ParsePushPayload(body, trigger.RefPattern);
        var eventType = FirstHeader(headers, "X-GitHub-Event")
            ?? FirstHeader(headers, "X-Gitlab-Event")
            ?? FirstHeader(headers, "X-Gitea-Event")
            ?? FirstHeader(headers, "X-Event-Key")
            ?? "push";

        // Ping events and filter misses get 202 with Skipped, so the sender sees success but
        // nothing is deployed. LastFiredAt is not touched on this path.
        if (eventType is "ping" or "diagnostics:ping" || !MatchesEventFilter(trigger.EventFilter, eventType) || !MatchesRefPattern(trigger.RefPattern, push.Ref))
        {
            return TypedResults.Accepted<WebhookAcceptedDto>((string?)null, new WebhookAcceptedDto(null, Skipped: true));
        }

        // With no pusher in the payload, the sender label falls back to the token's first eight
        // characters, for example 8 of the 32 hex characters from NewToken.
        var sender = string.IsNullOrWhiteSpace(push.Pusher) ? token[..Math.Min(8, token.Length)] : push.Pusher;
        // The source string joins trigger id, event, ref and commit sha with newlines. When there
        // is no sha, a SHA-256 of the body stands in, so repeated deliveries of the same body give
        // the same key.
        var sourceRef = string.Join('\n', trigger.Id.ToString("N"), eventType, push.Ref ?? string.Empty, push.CommitSha ?? Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(body))));
        // The key is "webhook:" plus 64 hex characters, 72 in all, whatever the length of the
        // inputs.
        var idempotencyKey = "webhook:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sourceRef)));
        var now = DateTimeOffset.UtcNow;

        DeploymentExecution execution;
        try
        {
            // Only policy rejections and InvalidOperationException are caught. Any other exception
            // leaves the handler without updating the trigger.
            execution = await deployments.TriggerDeploymentAsync(
                new TriggerDeploymentRequest(
                    trigger.PipelineId,
                    "webhook:" + sender,
                    BuildNote(push),
                    "webhook",
                    TriggerRef: push.Ref,
                    TriggerCommitSha: push.CommitSha,
                    TriggerEvent: eventType,
                    IdempotencyKey: idempotencyKey,
                    SignatureVerified: signatureVerified), ct);
        }
        catch (Exception ex) when (ex is ReleaseTagTriggerPolicyException or InvalidOperationException)
        {
            // A rejected delivery is still answered 202 with Skipped. The failure is kept on the
            // trigger as LastError, using fixed text for policy rejections and the exception
            // message otherwise.
            trigger.LastFiredAt = now;
            trigger.LastError = ex is ReleaseTagTriggerPolicyException ? "Webhook was rejected by the release-tag policy." : ex.Message;
            trigger.UpdatedAt = now;
            await triggers.UpdateAsync(trigger, ct);
            return TypedResults.Accepted<WebhookAcceptedDto>((string?)null, new WebhookAcceptedDto(null, Skipped: true));
        }

        // A successful trigger clears any earlier LastError.
        trigger.LastFiredAt = now;
        trigger.LastError = null;
        trigger.UpdatedAt = now;
        await triggers.UpdateAsync(trigger, ct);

        return TypedResults.Accepted<WebhookAcceptedDto>((string?)null, new WebhookAcceptedDto(execution.Id, Skipped: false));
    }

    // Verifies sender-specific authentication: GitHub/Gitea use a body HMAC-SHA256 signature,
    // and GitLab uses a shared token header.
    internal static bool VerifySignature(IHeaderDictionary headers, string secret, string body)
    {
        // One HMAC over the UTF-8 body, keyed with the secret, is computed up front. Each
        // signature header is then tried in turn, and the first one that matches returns true.
        var secretBytes = Encoding.UTF8.GetBytes(secret);
        var computed = HMACSHA256.HashData(secretBytes, Encoding.UTF8.GetBytes(body));

        var github = FirstHeader(headers, "X-Hub-Signature-256");
        if (SignatureMatches(github, computed))
        {
            return true;
        }

        // This header is compared against the same SHA-256 HMAC, so only a SHA-256 hex value here
        // can ever match.
        var bitbucket = FirstHeader(headers, "X-Hub-Signature");
        if (SignatureMatches(bitbucket, computed))
        {
            return true;
        }

        var gitea = FirstHeader(headers, "X-Gitea-Signature");
        // This header is compared as bare hex with no "sha256=" prefix, unlike the two above,
        // which pass through SignatureMatches.
        if (gitea is not null && HexMatches(gitea, computed))
        {
            return true;
        }

        var deployCenter = FirstHeader(headers, "X-DeployCenter-Signature");
        if (deployCenter is not null && HexMatches(deployCenter, computed))
        {
            return true;
        }

        // The token header is compared with the raw secret bytes rather than an HMAC.
        // FixedTimeEquals returns false when the lengths differ.
        var gitlabToken = FirstHeader(headers, "X-Gitlab-Token");
        return gitlabToken is not null
            && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(gitlabToken), secretBytes);
    }

    /// <summary>
    /// Pulls ref, display branch, commit sha, message and pusher out of several payload shapes.
    /// Blank, non-object or invalid JSON yields WebhookPushInfo.Empty instead of throwing. For the
    /// sha, head_commit.id comes first, then after, then checkout_sha, and a toHash from the
    /// selected change overrides all of them.
    /// </summary>
    internal static WebhookPushInfo ParsePushPayload(string body, string? preferredRefPattern = null)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return WebhookPushInfo.Empty;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return WebhookPushInfo.Empty;
            }

            string? gitRef = null;
            if (TryGetString(root, "ref", out var topRef))
            {
                gitRef = topRef;
            }

            // Human-facing display name of the ref; WebhookPushInfo.Ref keeps the full ref.
            string? branch = gitRef?.StartsWith("refs/heads/", StringComparison.Ordinal) == true
                ? gitRef["refs/heads/".Length..]
                : gitRef?[(gitRef!.LastIndexOf('/') + 1)..];
            // A ref such as "refs/heads/" leaves an empty name, which becomes null. A ref with no
            // slash gives LastIndexOf -1, so the whole ref is kept.
            if (branch is { Length: 0 })
            {
                branch = null;
            }

            string? sha = null;
            string? message = null;
            if (root.TryGetProperty("head_commit", out var headCommitElement) && headCommitElement.ValueKind == JsonValueKind.Object)
            {
                TryGetString(headCommitElement, "id", out sha);
                TryGetString(headCommitElement, "message", out message);
            }

            // Fallbacks for senders that don't populate head_commit.
            if (sha is null)
            {
                TryGetString(root, "after", out sha);
            }

            // GitLab sends the pushed commit as checkout_sha.
            if (sha is null)
            {
                TryGetString(root, "checkout_sha", out sha);
            }

            // Bitbucket Data Center sends a changes array; prefer the change whose ref matches the
            // trigger's ref pattern, otherwise fall back to the first change.
            if (root.TryGetProperty("changes", out var changesElement) && changesElement.ValueKind == JsonValueKind.Array)
            {
                JsonElement? selected = null;
                foreach (var change in changesElement.EnumerateArray())
                {
                    if (change.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    var candidateRef = GetBitbucketRef(change);
                    // The first object change is remembered, and a later change replaces it only
                    // if its ref matches the trigger's pattern. With no pattern, MatchesRefPattern
                    // returns true and the first change is chosen.
                    selected ??= change; // stable first fallback
                    if (MatchesRefPattern(preferredRefPattern, candidateRef))
                    {
                        selected = change;
                        break;
                    }
                }

                if (selected is JsonElement changedRef)
                {
                    // If the change carries no ref, the top-level ref is kept.
                    gitRef = GetBitbucketRef(changedRef) ?? gitRef;
                    if (gitRef is not null)
                    {
                        branch = RefDisplayName(gitRef);
                    }

                    if (TryGetString(changedRef, "toHash", out var toHash))
                    {
                        sha = toHash;
                    }
                }
            }

            if (message is null && root.TryGetProperty("commits", out var commits)
                && commits.ValueKind == JsonValueKind.Array && commits.GetArrayLength() > 0)
            {
                // Take the message of the last commit in the push.
                var lastCommit = commits[commits.GetArrayLength() - 1];
                if (lastCommit.ValueKind == JsonValueKind.Object)
                {
                    TryGetString(lastCommit, "message", out message);
                }
            }

            string? pusher = null;
            // The pusher name is taken from pusher.name, then pusher.login, then pusher.username;
            // the fallbacks below run only while it is still null.
            if (root.TryGetProperty("pusher", out var pusherElement) && pusherElement.ValueKind == JsonValueKind.Object
                && !TryGetString(pusherElement, "name", out pusher))
            {
                if (!TryGetString(pusherElement, "login", out pusher))
                {
                    TryGetString(pusherElement, "username", out pusher);
                }
            }

            if (pusher is null)
            {
                TryGetString(root, "user_username", out pusher);
            }

            if (pusher is null)
            {
                TryGetString(root, "user_name", out pusher);   // GitLab
            }

            // The actor object is tried in the order name, slug, displayName.
            if (pusher is null && root.TryGetProperty("actor", out var actorElement)
                && actorElement.ValueKind == JsonValueKind.Object
                && !TryGetString(actorElement, "name", out pusher)
                && !TryGetString(actorElement, "slug", out pusher))
            {
                TryGetString(actorElement, "displayName", out pusher);   // Bitbucket
            }

            // Last resort for the commit message: a toCommit object.
            if (message is null && root.TryGetProperty("toCommit", out var toCommitElement)
                && toCommitElement.ValueKind == JsonValueKind.Object)
            {
                TryGetString(toCommitElement, "message", out message);
            }

            return new WebhookPushInfo(gitRef, branch, sha, message, pusher);
        }
        catch (JsonException)
        {
            return WebhookPushInfo.Empty;
        }
    }

    /// <summary>
    /// Returns null when branch, sha and message are all unknown. Example: branch "main", sha
    /// "0123456789abc" and message "Fix build\nDetails" give "push main@0123456: Fix build". First
    /// lines are cut to 80 characters.
    /// </summary>
    internal static string? BuildNote(WebhookPushInfo push)
    {
        if (push.Branch is null && push.CommitSha is null && push.CommitMessage is null)
        {
            return null;
        }

        static string ShortSha(string sha) => sha[..Math.Min(7, sha.Length)];

        string sha = push.CommitSha is { Length: > 0 } s ? ShortSha(s) : "unknown";

        var note = $"push {push.Branch ?? "unknown"}@{sha}";
        if (push.CommitMessage is { Length: > 0 })
        {
            var firstLine = push.CommitMessage.Split('\n', 2)[0].TrimEnd('\r').Trim();
            if (firstLine.Length > 80)
            {
                firstLine = firstLine[..80];
            }

            if (firstLine.Length > 0)
            {
                note += ": " + firstLine;
            }
        }

        return note;
    }

    // Reads the request body but gives up — returning (false, _) — once more than `maxBytes`
    // arrive. This is what enforces the cap for chunked requests, where there is no
    // Content-Length to reject up front; the caller must treat it as a 413.
    internal static async Task<(bool WithinLimit, string Body)> ReadBodyWithLimitAsync(Stream stream, long maxBytes, CancellationToken ct)
    {
        // Example with maxBytes 1,048,576: a body of exactly that size is accepted, and one more
        // byte returns false. The running total is checked before writing, so the buffer never
        // grows past the cap. An empty stream returns (true, "").
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        long total = 0;
        int read;
        while ((read = await stream.ReadAsync(chunk, ct)) > 0)
        {
            total += read;
            if (total > maxBytes)
            {
                return (false, string.Empty);
            }

            buffer.Write(chunk, 0, read);
        }

        return (true, Encoding.UTF8.GetString(buffer.ToArray()));
    }

    /// <summary>
    /// 32 lowercase hex characters from a random Guid, with no dashes.
    /// </summary>
    internal static string NewToken() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// The DTO never includes the token or the ciphertext; it exposes only whether a secret is
    /// stored.
    /// </summary>
    private static PipelineTriggerDto ToDto(PipelineTrigger trigger) => new(
        trigger.Id,
        trigger.PipelineId,
        trigger.Kind.ToString(),
        trigger.IsEnabled,
        !string.IsNullOrEmpty(trigger.SecretCipher),
        trigger.CronExpression,
        trigger.NextDueAt,
        trigger.LastFiredAt,
        trigger.LastError,
        trigger.Description,
        trigger.RefPattern,
        trigger.EventFilter,
        trigger.CreatedAt,
        trigger.UpdatedAt);

    /// <summary>
    /// Whitespace-only text becomes null and other text is trimmed, so no stored description
    /// carries blank padding.
    /// </summary>
    private static string? NormalizeDescription(string? description)
        => string.IsNullOrWhiteSpace(description) ? null : description.Trim();

    private static string? NormalizeFilter(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    internal static bool MatchesRefPattern(string? pattern, string? gitRef)
    {
        if (string.IsNullOrWhiteSpace(pattern))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(gitRef))
        {
            return false;
        }

        var escaped = Regex.Escape(pattern.Trim()).Replace(@"\*", ".*", StringComparison.Ordinal).Replace(@"\?", ".", StringComparison.Ordinal);
        return Regex.IsMatch(gitRef, $"^{escaped}$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
    }

    /// <summary>
    /// The filter is a comma-separated list with each entry trimmed and compared exactly, ignoring
    /// case. Example: "push, tag_push" matches "Push" but not "push_hook".
    /// </summary>
    private static bool MatchesFilter(string? filter, string? value)
        => string.IsNullOrWhiteSpace(filter) || filter.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// If the event does not match directly, known push-style names are mapped to "push" and tested
    /// again. Example: with filter "push", "repo:refs_changed" is accepted. The alias is tested
    /// only when it differs from the original name.
    /// </summary>
    private static bool MatchesEventFilter(string? filter, string? value)
    {
        if (MatchesFilter(filter, value))
        {
            return true;
        }

        var alias = value?.Trim().ToLowerInvariant() is "repo:refs_changed" or "repo:push" or "push hook" ? "push" : value;
        return !string.Equals(alias, value, StringComparison.OrdinalIgnoreCase) && MatchesFilter(filter, alias);
    }

    /// <summary>
    /// An optional "sha256=" prefix is stripped, ignoring case, before the hex is compared. A blank
    /// header never matches.
    /// </summary>
    private static bool SignatureMatches(string? signature, byte[] computed)
    {
        if (string.IsNullOrWhiteSpace(signature))
        {
            return false;
        }

        var value = signature!;
        if (value.StartsWith("sha256=", StringComparison.OrdinalIgnoreCase))
        {
            value = value["sha256=".Length..];
        }

        return HexMatches(value, computed);
    }

    /// <summary>
    /// The ref is read from a flat refId first, then from a nested ref.id; null is returned when
    /// neither exists.
    /// </summary>
    private static string? GetBitbucketRef(JsonElement change)
    {
        if (TryGetString(change, "refId", out var refId))
        {
            return refId;
        }

        if (change.TryGetProperty("ref", out var nested) && nested.ValueKind == JsonValueKind.Object && TryGetString(nested, "id", out refId))
        {
            return refId;
        }

        return null;
    }

    /// <summary>
    /// Unlike the inline branch derivation in ParsePushPayload, tag refs drop "refs/tags/" as well.
    /// Example: "refs/heads/feature/x" gives "feature/x", "refs/pull/1/merge" gives "merge", and a
    /// ref ending in a slash is returned whole.
    /// </summary>
    private static string RefDisplayName(string gitRef)
    {
        if (gitRef.StartsWith("refs/heads/", StringComparison.Ordinal))
        {
            return gitRef["refs/heads/".Length..];
        }

        if (gitRef.StartsWith("refs/tags/", StringComparison.Ordinal))
        {
            return gitRef["refs/tags/".Length..];
        }

        var slash = gitRef.LastIndexOf('/');
        return slash >= 0 && slash + 1 < gitRef.Length ? gitRef[(slash + 1)..] : gitRef;
    }

    /// <summary>
    /// Produces a one-field validation problem so the client can tie the message to the request
    /// property it names.
    /// </summary>
    private static ValidationProblem Invalid(string field, string message)
        => TypedResults.ValidationProblem(new Dictionary<string, string[]> { [field] = [message] });

    /// <summary>
    /// Only the first value of a repeated header is used. It is trimmed, and a blank value counts
    /// as missing, which lets the `??` chains fall through.
    /// </summary>
    private static string? FirstHeader(IHeaderDictionary headers, string name)
    {
        var value = headers[name].FirstOrDefault();
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Convert.FromHexString accepts either case; odd-length or non-hex input throws
    /// FormatException, which becomes false. Comparison runs in fixed time through
    /// CryptographicOperations.FixedTimeEquals.
    /// </summary>
    private static bool HexMatches(string hex, byte[] computed)
    {
        try
        {
            var received = Convert.FromHexString(hex);
            return CryptographicOperations.FixedTimeEquals(received, computed);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only a JSON string with non-blank text counts. Numbers, nulls and blank strings set value to
    /// null and return false, so callers keep trying their fallbacks.
    /// </summary>
    private static bool TryGetString(JsonElement element, string name, out string? value)
    {
        if (element.TryGetProperty(name, out var property)
            && property.ValueKind == JsonValueKind.String)
        {
            var text = property.GetString();
            if (!string.IsNullOrWhiteSpace(text))
            {
                value = text;
                return true;
            }
        }

        value = null;
        return false;
    }
}
