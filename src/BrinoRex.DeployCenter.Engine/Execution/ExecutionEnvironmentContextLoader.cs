/*
 * Builds an ExecutionEnvironmentContext for an execution. It looks up the pipeline, then the
 * pipeline's target environment, that environment's settings JSON, and the secrets the resolver
 * returns for it. A missing pipeline or environment still yields a context, with empty settings
 * and secrets. The steps argument is accepted but not read here.
 */
using System.Text.Json;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine.Secrets;

namespace BrinoRex.DeployCenter.Engine.Execution;

/// <summary>Loads the settings and secrets of the pipeline's target environment for an execution.</summary>
public sealed class ExecutionEnvironmentContextLoader(
    IPipelineRepository pipelines,
    IProjectEnvironmentRepository environments,
    EnvironmentSecretResolver secretResolver)
{
    public async Task<ExecutionEnvironmentContext> LoadAsync(
        Guid pipelineId, DeploymentExecution execution, IReadOnlyList<PipelineStep> steps, CancellationToken ct = default)
    {
        var pipeline = await pipelines.GetByIdAsync(pipelineId, ct);
        var environment = pipeline is null ? null : await environments.GetByIdAsync(pipeline.TargetEnvironmentId, ct);
        var settings = ParseSettings(environment?.SettingsJson);
        var secrets = environment is null
            ? new Dictionary<string, string>()
            : await secretResolver.ResolveAsync(environment.Id, ct);
        return new ExecutionEnvironmentContext(execution, settings, secrets);
    }

    private static Dictionary<string, string> ParseSettings(string? json)
    {
        // Setting names match case-insensitively, and a name repeated in the JSON keeps its last
        // value.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json)) return result;
        // JsonDocument.Parse reads the whole text before any entry is added, so malformed JSON
        // yields an empty dictionary.
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A root that is not an object, such as an array, gives no settings.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return result;
            foreach (var property in doc.RootElement.EnumerateObject())
                result[property.Name] = property.Value.ValueKind == JsonValueKind.String
                    ? property.Value.GetString()!
                    : property.Value.GetRawText();
        }
        catch (JsonException) { }
        return result;
    }
}
