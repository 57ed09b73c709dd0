/*
 * Maps the session-authenticated management routes for runners and registration tokens under
 * /api/manage. Each runner handler loads the runner through the repository, runs its guard checks
 * in a fixed order, then saves the change with one UpdateAsync or DeleteAsync. The runner listing
 * joins each runner's active jobs with pipeline names and caches those lookups for the whole
 * request. Token creation mints a plaintext with RunnerTokens, keeps its SHA-256 hex hash on the
 * new row, and returns the plaintext in the response. Revoking a runner's access reuses the same
 * pair of helpers to overwrite the runner's stored hash.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine.Scheduling;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// Runner fleet + token administration. Runner-side calls authenticate with the runner token
/// (RunnerEndpoints); everything here is the session-authenticated management surface.
/// </summary>
public static class RunnerAdminEndpoints
{
    public static IEndpointRouteBuilder MapRunnerAdminEndpoints(this IEndpointRouteBuilder app)
    {
        // Routes that add AdminOnly also keep this group policy, so ASP.NET Core requires the
        // caller to satisfy both policies.
        var group = app.MapGroup("/api/manage").RequireAuthorization("DeveloperOrAdmin");

        // Fleet visibility: every runner plus the jobs it currently holds.
        group.MapGet("/runners", ListRunnersAsync);
        // Enable and disable share one handler and differ only in the fixed flag they pass.
        group.MapPost("/runners/{id:guid}/enable", async (Guid id, IRunnerRepository runners, CancellationToken ct) =>
            await SetEnabledAsync(id, true, runners, ct));
        group.MapPost("/runners/{id:guid}/disable", async (Guid id, IRunnerRepository runners, CancellationToken ct) =>
            await SetEnabledAsync(id, false, runners, ct));
        group.MapPost("/runners/{id:guid}/revoke-access", RevokeRunnerAccessAsync)
            .RequireAuthorization("AdminOnly");
        group.MapDelete("/runners/{id:guid}", DeleteRunnerAsync);
        group.MapPut("/runners/{id:guid}/acl", async (Guid id, SetRunnerAclRequest request,
            IRunnerRepository runners, CancellationToken ct) =>
            await SetRunnerAclAsync(id, request, runners, ct));

        group.MapGet("/runner-tokens", ListTokensAsync);
        group.MapPost("/runner-tokens", CreateTokenAsync).RequireAuthorization("AdminOnly");
        group.MapDelete("/runner-tokens/{id:guid}", RevokeTokenAsync).RequireAuthorization("DeveloperOrAdmin");

        return app;
    }

    /// <summary>
    /// Builds one summary per runner, costing one active-job query per runner plus execution and
    /// pipeline lookups that the cache below keeps to one per distinct execution.
    /// </summary>
    internal static async Task<IResult> ListRunnersAsync(IRunnerRepository runners, IDeploymentJobExecutionRepository jobExecutions,
        IDeploymentExecutionRepository executions, IPipelineRepository pipelines, CancellationToken ct = default)
    {
        // Captured once so every runner's online status in one response is judged against the same
        // instant.
        var now = DateTimeOffset.UtcNow;
        var result = new List<RunnerSummaryDto>();
        // Shared across all runners and also stores null results, so a missing execution or
        // pipeline is not queried again.
        var pipelineNameByExecutionId = new Dictionary<Guid, string?>();

        foreach (var runner in await runners.GetAllAsync(ct))
        {
            var active = await jobExecutions.GetActiveByRunnerAsync(runner.Id, ct);
            var activeDtos = new List<RunnerActiveJobDto>(active.Count);
            foreach (var job in active)
            {
                // For example, three jobs from one execution spread across two runners cause one
                // execution lookup and one pipeline lookup; the later jobs hit the cache.
                if (!pipelineNameByExecutionId.TryGetValue(job.DeploymentExecutionId, out var pipelineName))
                {
                    var execution = await executions.GetByIdAsync(job.DeploymentExecutionId, ct);
                    // The name is null when either the execution or its pipeline no longer
                    // resolves.
                    pipelineName = execution is null ? null
                        : (await pipelines.GetByIdAsync(execution.PipelineId, ct))?.Name;
                    pipelineNameByExecutionId[job.DeploymentExecutionId] = pipelineName;
                }

                activeDtos.Add(new RunnerActiveJobDto(job.Id, job.DeploymentExecutionId, job.JobKey, job.Name, pipelineName));
            }

            // The capabilities, allowed-pipelines and performance columns are stored as JSON and
            // are parsed on every listing.
            result.Add(new RunnerSummaryDto(runner.Id, runner.Name, runner.Description,
                JobGraphJson.ParseCapabilities(runner.CapabilitiesJson), runner.Slots, runner.IsEnabled,
                runner.Version, runner.RegisteredAt, runner.LastSeenAt, runner.IsOnline(now),
                activeDtos, JobGraphJson.ParseAllowedPipelines(runner.AllowedPipelinesJson),
                ParsePerformance(runner.PerformanceJson), RunnerRole.Normalize(runner.Role)));
        }

        return TypedResults.Ok(result);
    }

    private static RunnerPerformanceSnapshot? ParsePerformance(string json)
    {
        // Blank or whitespace text counts as no snapshot and never reaches the deserializer.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<RunnerPerformanceSnapshot>(json);
        }
        catch (JsonException)
        {
            // A malformed snapshot is "no data", not a 500.
            return null;
        }
    }

    /// <summary>
    /// Checks run in this order: unknown id gives 404, the embedded runner gives 409, a provisioner
    /// gives 409, and an empty allow-list gives a validation error. Only then is the list saved,
    /// replacing the previous list entirely.
    /// </summary>
    internal static async Task<IResult> SetRunnerAclAsync(Guid id, SetRunnerAclRequest request,
        IRunnerRepository runners, CancellationToken ct = default)
    {
        var runner = await runners.GetByIdAsync(id, ct);
        if (runner is null)
        {
            return TypedResults.NotFound();
        }

        // The name is matched case-insensitively, so "Embedded" is treated the same way.
        if (string.Equals(runner.Name, "embedded", StringComparison.OrdinalIgnoreCase))
        {
            // The embedded runner is engine-hosted and always unrestricted.
            return TypedResults.Conflict(new ApiMessage("The embedded runner is engine-hosted and always unrestricted; it cannot be pipeline-scoped."));
        }

        if (string.Equals(RunnerRole.Normalize(runner.Role), "provisioner", StringComparison.Ordinal))
        {
            // Provisioners never claim deployment jobs — pipeline restriction is meaningless.
            return TypedResults.Conflict(new ApiMessage("A provisioner does not claim deployment jobs and cannot be pipeline-scoped."));
        }

        // Empty GUIDs and duplicates are dropped, so [A, empty, A, B] becomes [A, B] and the reply
        // reads "restricted to 2 pipeline(s)".
        var ids = (request.AllowedPipelineIds ?? [])
            .Where(g => g != Guid.Empty)
            .Distinct()
            .ToList();
        // The check runs after cleanup, so a request holding only empty GUIDs is rejected just
        // like an empty list.
        if (ids.Count == 0)
        {
            return ManagementApiValidation.ValidationError(
                "allowedPipelineIds", "Select at least one pipeline for an external runner.");
        }

        runner.AllowedPipelinesJson = JobGraphJson.SerializeAllowedPipelines(ids);
        await runners.UpdateAsync(runner, ct);
        return TypedResults.Ok(new ApiMessage($"Runner restricted to {ids.Count} pipeline(s)."));
    }

    /// <summary>
    /// Has no embedded-runner guard, so the embedded runner can be disabled here. Only the flag
    /// changes.
    /// </summary>
    internal static async Task<IResult> SetEnabledAsync(Guid id, bool enabled, IRunnerRepository runners, CancellationToken ct = default)
    {
        var runner = await runners.GetByIdAsync(id, ct);
        if (runner is null)
        {
            return TypedResults.NotFound();
        }

        runner.IsEnabled = enabled;
        await runners.UpdateAsync(runner, ct);
        return TypedResults.Ok(new ApiMessage(enabled ? "Runner enabled." : "Runner disabled (in-flight jobs keep running)."));
    }

    /// <summary>
    /// Explicitly invalidates a runner's bearer credential without deleting its fleet identity.
    /// A fresh enrollment token is required to restore use.
    /// </summary>
    internal static async Task<IResult> RevokeRunnerAccessAsync(Guid id, IRunnerRepository runners, CancellationToken ct = default)
    {
        // Repeats the not-found and embedded guards used by the other runner handlers.
        var runner = await runners.GetByIdAsync(id, ct);
        if (runner is null)
        {
            return TypedResults.NotFound();
        }

        if (string.Equals(runner.Name, "embedded", StringComparison.OrdinalIgnoreCase))
        {
            return TypedResults.Conflict(new ApiMessage(
                "The embedded runner is engine-hosted and its access cannot be revoked."));
        }

        // The runner is disabled as well, so it stays unusable even after a new bearer is issued,
        // until it is re-enabled.
        runner.IsEnabled = false;
        // Replacing the hash with one of a discarded token invalidates the old bearer.
        runner.TokenHash = RunnerTokens.Hash(RunnerTokens.Generate());
        // Also make the offline/online presentation immediate.
        runner.LastSeenAt = DateTimeOffset.MinValue;
        // A single UpdateAsync saves the flag, the hash and the last-seen time together.
        await runners.UpdateAsync(runner, ct);
        return TypedResults.Ok(new ApiMessage(
            "Runner access revoked. Its current bearer is invalid; enroll a replacement before enabling it again."));
    }

    /// <summary>
    /// Guards run in order: not found, embedded, online, then in-flight jobs. A runner is deleted
    /// only when it is offline at this moment and holds no active jobs.
    /// </summary>
    internal static async Task<IResult> DeleteRunnerAsync(Guid id, IRunnerRepository runners,
        IDeploymentJobExecutionRepository jobExecutions, CancellationToken ct = default)
    {
        var runner = await runners.GetByIdAsync(id, ct);
        if (runner is null)
        {
            return TypedResults.NotFound();
        }

        if (string.Equals(runner.Name, "embedded", StringComparison.OrdinalIgnoreCase))
        {
            return TypedResults.Conflict(new ApiMessage("The embedded runner is engine-hosted and cannot be deleted; disable it instead."));
        }

        // Uses the current time, so a runner that has just stopped may still count as online until
        // its last-seen time ages out.
        if (runner.IsOnline(DateTimeOffset.UtcNow))
        {
            return TypedResults.Conflict(new ApiMessage("Runner is online; stop the runner process before deleting it."));
        }

        var active = await jobExecutions.GetActiveByRunnerAsync(id, ct);
        if (active.Count > 0)
        {
            return TypedResults.Conflict(new ApiMessage("Runner still owns in-flight jobs; wait for the lease monitor to reconcile them."));
        }

        await runners.DeleteAsync(id, ct);
        return TypedResults.Ok(new ApiMessage("Runner deleted; its token is no longer valid."));
    }

    /// <summary>
    /// The plaintext is not kept, so each listed token's hint comes from its hash.
    /// </summary>
    internal static async Task<IResult> ListTokensAsync(IRunnerRegistrationTokenRepository tokens, CancellationToken ct = default)
    {
        var all = await tokens.GetAllAsync(ct);
        return TypedResults.Ok(all.Select(t => ToDto(t)).ToList());
    }

    internal static async Task<IResult> CreateTokenAsync(CreateRunnerTokenRequest request,
        IRunnerRegistrationTokenRepository tokens, CancellationToken ct = default)
    {
        // The name is trimmed before the blank check, so a name of only spaces is rejected and
        // stored names have no surrounding whitespace.
        var name = request.Name?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            return ManagementApiValidation.ValidationError("name", "Token name is required.");
        }

        // A null expiry skips this check. Any expiry at or before the current instant is rejected.
        if (request.ExpiresAt is { } expiry && expiry <= DateTimeOffset.UtcNow)
        {
            return ManagementApiValidation.ValidationError("expiresAt", "Expiry must be in the future.");
        }

        // Pipeline restrictions are stored on the token for runners that enroll with it.
        var ids = (request.AllowedPipelineIds ?? [])
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();
        // The normalized role is what gets stored. The raw value is validated only when it is not
        // blank.
        var role = RunnerRole.Normalize(request.Role);
        if (!string.IsNullOrWhiteSpace(request.Role) && !RunnerRole.IsKnown(request.Role))
        {
            return ManagementApiValidation.ValidationError("role", "Role must be 'execution' or 'provisioner'.");
        }

        // This is an ordinal comparison against the normalized role, so only the execution role
        // needs a non-empty allow-list.
        if (role == "execution" && ids.Count == 0)
        {
            // An execution token needs a non-empty allow-list; provisioners claim no jobs,
            // so they are exempt.
            return ManagementApiValidation.ValidationError(
                "allowedPipelineIds", "Select at least one pipeline for a registration token.");
        }

        // The plaintext exists only in this method and its response. The row receives its hash
        // instead.
        var plain = RunnerTokens.Generate();
        var token = new RunnerRegistrationToken
        {
            Id = Guid.NewGuid(),
            Name = name,
            TokenHash = RunnerTokens.Hash(plain),
            CreatedAt = DateTimeOffset.UtcNow,
            ExpiresAt = request.ExpiresAt,
            Role = role,
            AllowedPipelinesJson = role == "execution"
                ? JobGraphJson.SerializeAllowedPipelines(ids) : null
        };
        // The row is saved before the response is built, so a failed save never hands out a
        // plaintext.
        await tokens.AddAsync(token, ct);
        // PlainToken ships exactly once, on this response.
        return TypedResults.Ok(new RunnerRegistrationTokenCreatedDto(ToDto(token, plain), plain));
    }

    /// <summary>
    /// Revoking is idempotent: an already revoked token keeps its original RevokedAt, and the
    /// caller still gets Ok.
    /// </summary>
    internal static async Task<IResult> RevokeTokenAsync(Guid id, IRunnerRegistrationTokenRepository tokens, CancellationToken ct = default)
    {
        var token = await tokens.GetByIdAsync(id, ct);
        if (token is null)
        {
            return TypedResults.NotFound();
        }

        if (token.RevokedAt is null)
        {
            await tokens.RevokeAsync(token.Id, DateTimeOffset.UtcNow, ct);
        }

        return TypedResults.Ok(new ApiMessage("Registration token revoked."));
    }

    /// <summary>
    /// Both sources are long enough for the four-character slice: the hash has 64 hex characters
    /// and the plaintext has 43. The same token shows a different hint here than in the listing,
    /// because one tail comes from the plaintext and the other from the hash.
    /// </summary>
    private static RunnerRegistrationTokenDto ToDto(RunnerRegistrationToken token, string? plain = null)
    {
        // Without the plaintext the hint is the hash's tail; the create path shows the plaintext's tail.
        var mask = plain is null
            ? token.TokenHash[^4..]
            : plain[^4..];
        return new RunnerRegistrationTokenDto(token.Id, token.Name, mask, token.CreatedAt,
            token.ExpiresAt, token.RevokedAt, token.LastUsedAt, token.ConsumedAt, token.ConsumedByRunnerId,
            RunnerRole.Normalize(token.Role));
    }
}

/// <summary>
/// Role defaults to null when omitted, and CreateTokenAsync then skips role validation.
/// </summary>
public sealed record CreateRunnerTokenRequest(string? Name, DateTimeOffset? ExpiresAt,
    IReadOnlyList<Guid>? AllowedPipelineIds, string? Role = null);

/// <summary>
/// Create returns the minted plaintext once; the row itself only ever stores the hash.
/// </summary>
public sealed record RunnerRegistrationTokenCreatedDto(
    RunnerRegistrationTokenDto Token,
    string PlainToken);

internal static class RunnerTokens
{
    /// <summary>
    /// Turns 32 random bytes into URL-safe Base64 without padding. The 44 Base64 characters lose
    /// one trailing '=', leaving 43 characters drawn from letters, digits, '-' and '_'.
    /// </summary>
    internal static string Generate()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Hashes the token's UTF-8 bytes with SHA-256 into 64 lowercase hex characters. Because the
    /// hash is deterministic, a presented token can be checked by hashing it again and comparing
    /// the result to the stored value.
    /// </summary>
    internal static string Hash(string token)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
}
