using System.Net.Http.Json;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Engine.Handlers;

/// <summary>
/// Base of the release strategies. They keep the pipeline's <see cref="DeploymentReleaseState"/>, so the scheduler gives
/// them only to the embedded runner. Whatever they deploy to, probe or switch is an HTTP endpoint from the step config; URLs may hold
/// <c>{slot}</c>, <c>{percent}</c> and <c>{executionId}</c>. Slots are config <c>slots</c> (default blue, green).
/// Probes are retried <c>checkRetries</c> times (3), <c>checkIntervalSeconds</c> (2) apart.
/// </summary>
public abstract class DeploymentStrategyHandlerBase(IDeploymentReleaseStateRepository releaseStates, IHttpClientFactory httpClients) : IDeploymentHandler
{
    public const string BlueGreenType = "strategy.blue-green";
    public const string CanaryType = "strategy.canary";
    public const string RollbackType = "strategy.rollback";

    /// <summary>
    /// Matches the three strategy types case-insensitively. Null is never a strategy.
    /// </summary>
    public static bool IsStrategyHandler(string? handlerType) =>
        handlerType is not null && (string.Equals(handlerType, BlueGreenType, StringComparison.OrdinalIgnoreCase)
            || string.Equals(handlerType, CanaryType, StringComparison.OrdinalIgnoreCase)
            || string.Equals(handlerType, RollbackType, StringComparison.OrdinalIgnoreCase));

    public abstract string Type { get; }

    public async Task<HandlerResult> ExecuteAsync(HandlerExecutionContext context, CancellationToken ct = default)
    {
        // The state is read once before the run, and the handler works from this snapshot.
        var state = await releaseStates.GetByPipelineAsync(context.Execution.PipelineId, ct);
        await context.LogAsync(state is null
            ? "No release yet."
            : $"Release state: active '{state.ActiveSlot}', previous '{state.PreviousSlot}', last successful execution {state.LastSuccessfulExecutionId}.", ct);
        return await RunAsync(context, state, ct);
    }

    protected abstract Task<HandlerResult> RunAsync(HandlerExecutionContext context, DeploymentReleaseState? state, CancellationToken ct);

    /// <summary>The slot that is not active (the first slot when nothing is).</summary>
    protected static string NextSlot(HandlerExecutionContext context, DeploymentReleaseState? state)
    {
        var slots = HandlerSettings.List(context.Config, "slots") is { Count: > 0 } configured ? configured : ["blue", "green"];
        // With the default slots and 'green' active, this picks 'blue'. If every configured slot
        // equals the active one, the first slot is reused.
        return slots.FirstOrDefault(s => !string.Equals(s, state?.ActiveSlot, StringComparison.OrdinalIgnoreCase)) ?? slots[0];
    }

    /// <summary>Calls the endpoint of config <paramref name="key"/>; null when it answered 2xx or is not configured, else the error.</summary>
    protected async Task<string?> CallAsync(HandlerExecutionContext context, string key, HttpMethod method, string slot, int? percent, CancellationToken ct)
    {
        // A missing endpoint counts as success, so deployUrl, trafficUrl and checkUrl are each
        // optional.
        if (HandlerSettings.Text(context.Config, key) is not { } template) return null;
        var url = template.Replace("{slot}", Uri.EscapeDataString(slot)).Replace("{percent}", percent?.ToString() ?? "")
            .Replace("{executionId}", context.Execution.Id.ToString());
        using var request = new HttpRequestMessage(method, url);
        // GET requests carry no body. Other methods send the slot, percent and ids as JSON.
        if (method != HttpMethod.Get)
            request.Content = JsonContent.Create(new { slot, percent, executionId = context.Execution.Id, pipelineId = context.Execution.PipelineId });
        // Network errors and timeouts come back as error text, while a cancellation of ct itself
        // still propagates.
        try
        {
            using var response = await httpClients.CreateClient(nameof(DeploymentStrategyHandlerBase)).SendAsync(request, ct);
            await context.LogAsync($"{key}: {method} {url} -> {(int)response.StatusCode}", ct);
            return response.IsSuccessStatusCode ? null : $"{url} answered {(int)response.StatusCode} {response.ReasonPhrase}";
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            await context.LogAsync($"{key}: {method} {url} failed: {ex.Message}", ct);
            return $"{url} failed: {ex.Message}";
        }
    }

    /// <summary>GETs the probe of config <paramref name="key"/> until it answers 2xx or the retries run out.</summary>
    protected async Task<string?> ProbeAsync(HandlerExecutionContext context, string key, string slot, int? percent, CancellationToken ct)
    {
        // There is always at least one attempt, even when checkRetries is 0 or negative. With the
        // defaults, that is 3 attempts, 2 s apart.
        var attempts = Math.Max(1, HandlerSettings.Int(context.Config, "checkRetries", 3));
        var interval = TimeSpan.FromSeconds(HandlerSettings.Int(context.Config, "checkIntervalSeconds", 2));
        for (var attempt = 1; ; attempt++)
        {
            var error = await CallAsync(context, key, HttpMethod.Get, slot, percent, ct);
            // There is no delay after the last attempt; its error is returned as it is.
            if (error is null || attempt >= attempts) return error;
            await Task.Delay(interval, ct);
        }
    }

    protected async Task SaveAsync(HandlerExecutionContext context, string active, string previous, Guid? lastSuccessfulExecutionId, CancellationToken ct)
    {
        // There is one release state per pipeline, overwritten on each save.
        await releaseStates.UpsertAsync(new DeploymentReleaseState
        {
            PipelineId = context.Execution.PipelineId,
            ActiveSlot = active,
            PreviousSlot = previous,
            LastSuccessfulExecutionId = lastSuccessfulExecutionId,
            UpdatedAt = DateTimeOffset.UtcNow,
        }, ct);
        await context.LogAsync($"Release state: active '{active}', previous '{previous}'.", ct);
    }
}
