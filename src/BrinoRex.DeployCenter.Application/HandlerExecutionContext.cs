using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

/// <summary>What a handler gets for one step run on the embedded runner.</summary>
public sealed class HandlerExecutionContext
{
    public required DeploymentExecution Execution { get; init; }
    public DeploymentJobExecution? Job { get; init; }
    public Guid? JobExecutionId => Job?.Id;
    /// <summary>The job's key; artifacts of this job are stored under it ("default" for legacy pipelines).</summary>
    public string JobKey => Job?.JobKey ?? "default";
    public required PipelineStep Step { get; init; }
    public required DeploymentStepExecution StepExecution { get; init; }
    /// <summary>The step's HandlerConfigJson with variables and <c>{{ secret:NAME }}</c> references resolved.</summary>
    public required string ConfigJson { get; init; }
    /// <summary>Job work directory (exists; shared by the job's steps).</summary>
    public required string WorkDirectory { get; init; }
    /// <summary>Services of the step's DI scope (artifact store, repositories, ...).</summary>
    public required IServiceProvider Services { get; init; }

    /// <summary>Replaces secret values with ***.</summary>
    public required Func<string, string> Mask { get; init; }

    /// <summary>Appends text to the step log (masked before it is stored).</summary>
    public required Func<string, CancellationToken, Task> AppendLogAsync { get; init; }

    public Task LogAsync(string line, CancellationToken ct = default) =>
        AppendLogAsync(line.EndsWith('\n') ? line : line + "\n", ct);

    /// <summary>Parses <see cref="ConfigJson"/> ({} when empty).</summary>
    public System.Text.Json.JsonElement Config =>
        System.Text.Json.JsonDocument.Parse(string.IsNullOrWhiteSpace(ConfigJson) ? "{}" : ConfigJson).RootElement;
}
