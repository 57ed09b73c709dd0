using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine.Scheduling;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// Serializes pipeline design trees to/from the YAML document. The document mirrors
/// the design tree: jobs in execution order, and the steps assigned to each job nested under
/// that job. Serialization is deterministic: fixed key order, jobs sorted by (Order, Key),
/// steps emitted in step-Order order, block style, LF line endings, and exactly one trailing
/// newline.
/// </summary>
public static class PipelineYamlSerializer
{
    /// <summary>
    /// These constants are the YAML key names used by both export and import, so renaming one
    /// changes the format and stops earlier documents from reading that field back.
    /// </summary>
    private const string FKey = "key";
    private const string FName = "name";
    private const string FEnvironmentId = "environmentId";
    private const string FEnvironmentKey = "environmentKey";
    private const string FEnabled = "enabled";
    private const string FJobs = "jobs";
    private const string FOrder = "order";
    private const string FPriority = "priority";
    private const string FPreferredLabels = "preferredLabels";
    private const string FDependsOn = "dependsOn";
    private const string FRequirements = "requirements";
    private const string FArtifactInputs = "artifactInputs";
    private const string FTimeoutMinutes = "timeoutMinutes";
    private const string FRetryOnRunnerLoss = "retryOnRunnerLoss";
    private const string FSteps = "steps";
    private const string FHandler = "handler";
    private const string FConfig = "config";
    private const string FAssertions = "assertions";
    private const string FOp = "op";
    private const string FValue = "value";
    private const string FFromJob = "fromJob";

    // ---- Export -----------------------------------------------------------------------

    /// <summary>
    /// Serializes the design tree. <paramref name="assignments"/> maps each step id to the job
    /// key that owns it.
    /// </summary>
    public static string Export(
        Pipeline pipeline,
        IReadOnlyList<PipelineJob> jobs,
        IReadOnlyList<PipelineStep> steps,
        IReadOnlyDictionary<Guid, string> assignments)
    {
        // Keys are added in a fixed sequence so that the same pipeline always produces the same
        // text; the emitter writes them in this insertion order.
        var root = new YamlMappingNode();
        AddString(root, FKey, pipeline.Key);
        AddString(root, FName, pipeline.Name);
        // A Guid.Empty target is left out, so the document has no environmentId key at all.
        if (pipeline.TargetEnvironmentId != Guid.Empty)
        {
            AddString(root, FEnvironmentId, pipeline.TargetEnvironmentId.ToString());
        }
        // 'enabled' is written only when the pipeline is disabled; when the key is absent, Import
        // reads Enabled as null.
        if (!pipeline.IsEnabled)
        {
            root.Add(FEnabled, YamlJsonBridge.Plain("false"));
        }

        var jobsNode = new YamlSequenceNode();
        // Jobs with equal Order are tie-broken by ordinal Key, e.g. two jobs at order 1 keyed "b"
        // and "a" come out as "a" then "b".
        foreach (var job in jobs.OrderBy(j => j.Order).ThenBy(j => j.Key, StringComparer.Ordinal))
        {
            jobsNode.Add(ExportJob(job, steps, assignments));
        }
        root.Add(FJobs, jobsNode);

        return Serialize(root);
    }

    /// <summary>
    /// Portable export: environment is referenced by the env's human Key (not the install-local
    /// Guid), so the YAML round-trips between environments.
    /// </summary>
    public static string ExportPortable(
        Pipeline pipeline,
        string environmentKey,
        IReadOnlyList<PipelineJob> jobs,
        IReadOnlyList<PipelineStep> steps,
        IReadOnlyDictionary<Guid, string> assignments)
    {
        var root = new YamlMappingNode();
        AddString(root, FKey, pipeline.Key);
        AddString(root, FName, pipeline.Name);
        // This form writes the supplied environment key and never the Guid; a blank key leaves out
        // both environment fields.
        if (!string.IsNullOrWhiteSpace(environmentKey))
        {
            AddString(root, FEnvironmentKey, environmentKey);
        }
        if (!pipeline.IsEnabled)
        {
            root.Add(FEnabled, YamlJsonBridge.Plain("false"));
        }

        var jobsNode = new YamlSequenceNode();
        foreach (var job in jobs.OrderBy(j => j.Order).ThenBy(j => j.Key, StringComparer.Ordinal))
        {
            jobsNode.Add(ExportJob(job, steps, assignments));
        }
        root.Add(FJobs, jobsNode);

        return Serialize(root);
    }

    private static YamlMappingNode ExportJob(
        PipelineJob job,
        IReadOnlyList<PipelineStep> steps,
        IReadOnlyDictionary<Guid, string> assignments)
    {
        var node = new YamlMappingNode();
        AddString(node, FKey, job.Key);
        // The name is left out when it is blank or equal to the key, e.g. key "build" with name
        // "build" writes only 'key'; Import then reads Name as null.
        if (!string.IsNullOrWhiteSpace(job.Name) && !string.Equals(job.Name, job.Key, StringComparison.Ordinal))
        {
            AddString(node, FName, job.Name);
        }
        // 'order' is always written, using the invariant culture so digits do not vary by locale;
        // 'priority' only appears when it is non-zero.
        node.Add(FOrder, YamlJsonBridge.Plain(job.Order.ToString(CultureInfo.InvariantCulture)));
        if (job.Priority != 0)
        {
            node.Add(FPriority, YamlJsonBridge.Plain(job.Priority.ToString(CultureInfo.InvariantCulture)));
        }
        // AddStringSequence writes nothing for an empty list, so jobs without labels or
        // dependencies have neither key.
        AddStringSequence(node, FPreferredLabels, JobGraphJson.ParsePreferredLabels(job.PreferredLabelsJson));
        AddStringSequence(node, FDependsOn, JobGraphJson.ParseDependsOn(job.DependsOnJson));

        var requirements = JobGraphJson.ParseRequirements(job.RequirementsJson);
        if (requirements.Count > 0)
        {
            var seq = new YamlSequenceNode();
            foreach (var r in requirements)
            {
                var map = new YamlMappingNode();
                AddString(map, FKey, r.Key);
                AddString(map, FOp, r.Op);
                // A requirement whose Value is null is written with only 'key' and 'op'.
                if (r.Value is not null)
                {
                    AddString(map, FValue, r.Value);
                }
                seq.Add(map);
            }
            node.Add(FRequirements, seq);
        }

        var artifactInputs = JobGraphJson.ParseArtifactInputs(job.ArtifactInputsJson);
        if (artifactInputs.Count > 0)
        {
            var seq = new YamlSequenceNode();
            foreach (var a in artifactInputs)
            {
                var map = new YamlMappingNode();
                AddString(map, FFromJob, a.FromJob);
                if (a.Name is not null)
                {
                    AddString(map, FName, a.Name);
                }
                seq.Add(map);
            }
            node.Add(FArtifactInputs, seq);
        }

        // Timeout and retry flags follow the same rule of leaving out default values: no timeout
        // and false retry produce no keys.
        if (job.TimeoutMinutes is { } timeout)
        {
            node.Add(FTimeoutMinutes, YamlJsonBridge.Plain(timeout.ToString(CultureInfo.InvariantCulture)));
        }
        if (job.RetryOnRunnerLoss)
        {
            node.Add(FRetryOnRunnerLoss, YamlJsonBridge.Plain("true"));
        }

        var stepsNode = new YamlSequenceNode();
        // A step appears only under the job its assignment names, compared by ordinal key. Steps
        // with no assignment, or assigned to a key that is not in jobs, are not written at all.
        // OrderBy is stable, so steps with equal Order keep their input order.
        var groupSteps = steps
            .Where(s => assignments.TryGetValue(s.Id, out var k) && string.Equals(k, job.Key, StringComparison.Ordinal))
            .OrderBy(s => s.Order);
        foreach (var step in groupSteps)
        {
            stepsNode.Add(ExportStep(step));
        }
        // 'steps' is added even when the job has no steps.
        node.Add(FSteps, stepsNode);
        return node;
    }

    private static YamlMappingNode ExportStep(PipelineStep step)
    {
        var node = new YamlMappingNode();
        node.Add(FOrder, YamlJsonBridge.Plain(step.Order.ToString(CultureInfo.InvariantCulture)));
        AddString(node, FName, step.Name);
        AddString(node, FHandler, step.HandlerType);
        // Stored config and assertion text goes through ParseJsonOrString, so valid JSON becomes
        // nested YAML, while other text becomes a single string scalar.
        if (!string.IsNullOrWhiteSpace(step.HandlerConfigJson))
        {
            node.Add(FConfig, YamlJsonBridge.JsonToYaml(ParseJsonOrString(step.HandlerConfigJson)));
        }
        if (!string.IsNullOrWhiteSpace(step.AssertionsJson))
        {
            node.Add(FAssertions, YamlJsonBridge.JsonToYaml(ParseJsonOrString(step.AssertionsJson)));
        }
        if (step.TimeoutMinutes is { } timeout)
        {
            node.Add(FTimeoutMinutes, YamlJsonBridge.Plain(timeout.ToString(CultureInfo.InvariantCulture)));
        }
        return node;
    }

    // ---- Import -----------------------------------------------------------------------

    /// <summary>
    /// Parses and validates a pipeline YAML document. Returns the parsed document
    /// plus an error map that is empty when the document validates.
    /// </summary>
    public static (PipelineYaml? Document, IReadOnlyDictionary<string, string[]> Errors) Import(
        string yaml,
        IReadOnlySet<string> knownHandlerTypes)
    {
        // Messages are grouped by field name with ordinal comparison, and the local Add appends to
        // that field's list, so one field can collect several messages.
        var errors = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        void Add(string field, string message)
        {
            if (!errors.TryGetValue(field, out var list))
            {
                errors[field] = list = [];
            }
            list.Add(message);
        }

        YamlMappingNode? root;
        try
        {
            var stream = new YamlStream();
            // A null input is read as empty text. An empty stream has no documents, so root
            // becomes null and gets the mapping error. Only the first document is read.
            using var reader = new StringReader(yaml ?? string.Empty);
            stream.Load(reader);
            root = stream.Documents.Count > 0 ? stream.Documents[0].RootNode as YamlMappingNode : null;
        }
        catch (YamlException ex)
        {
            // A parse failure ends the import at once, because there is no node tree left to
            // validate.
            Add("yaml", "The document is not valid YAML: " + ex.Message);
            return (null, ToArrays(errors));
        }

        if (root is null)
        {
            Add("yaml", "The document must be a YAML mapping describing a pipeline.");
            return (null, ToArrays(errors));
        }

        var jobs = new List<JobYaml>();
        // A missing 'jobs' key is not reported here; it leads to the "at least one job" error
        // below.
        if (TryGetChild(root, FJobs, out var jobsValue))
        {
            if (jobsValue is YamlSequenceNode jobsSeq)
            {
                foreach (var child in jobsSeq.Children)
                {
                    if (child is YamlMappingNode jobMap)
                    {
                        // Entries that are not mappings are reported and skipped, so a list made
                        // only of such entries also triggers the empty-jobs error.
                        jobs.Add(ReadJob(jobMap, Add));
                    }
                    else
                    {
                        Add(FJobs, "Each job must be a YAML mapping.");
                    }
                }
            }
            else
            {
                Add(FJobs, "'jobs' must be a YAML sequence.");
            }
        }
        if (jobs.Count == 0)
        {
            Add(FJobs, "A pipeline must declare at least one job.");
        }

        // The document is built even when errors exist so that validation can run over it, but the
        // final return discards it in that case.
        var document = new PipelineYaml
        {
            Key = GetString(root, FKey),
            Name = GetString(root, FName),
            EnvironmentId = GetString(root, FEnvironmentId),
            EnvironmentKey = GetString(root, FEnvironmentKey),
            Enabled = GetBool(root, FEnabled),
            Jobs = jobs
        };

        // Graph validation over the jobs and their steps.
        var graphJobs = jobs
            .Select(j => new GraphJobDefinition(
                j.Key ?? string.Empty,
                j.DependsOn ?? [],
                (j.ArtifactInputs ?? []).Select(i => i.FromJob).ToList(),
                j.Steps.Select(s => s.Handler ?? string.Empty).ToList(),
                j.Steps.Select(s => s.Config?.ToJsonString()).ToList(),
                j.Requirements))
            .ToList();
        foreach (var error in PipelineGraphValidator.Validate(graphJobs))
        {
            Add(error.Field, error.Message);
        }

        // Handler registry validation: unknown handler types are reported per job.
        foreach (var job in jobs)
        {
            // Step errors are keyed by the job's key; steps of a job without a key are grouped
            // under "steps".
            var groupKey = string.IsNullOrWhiteSpace(job.Key) ? FSteps : job.Key!;
            foreach (var step in job.Steps)
            {
                if (string.IsNullOrWhiteSpace(step.Name))
                {
                    Add(groupKey, "A step is missing 'name'.");
                }
                // The handler check runs only when a handler is present, so a step gets either a
                // missing-handler error or an unknown-type error, never both. Contains uses
                // whatever comparer the caller's set was built with.
                if (string.IsNullOrWhiteSpace(step.Handler))
                {
                    Add(groupKey, "A step is missing 'handler'.");
                }
                else if (!knownHandlerTypes.Contains(step.Handler))
                {
                    Add(groupKey, $"Unknown handler type '{step.Handler}'.");
                }
            }
        }

        // Any error at all makes Document null; on success the error map is returned empty.
        return errors.Count > 0 ? (null, ToArrays(errors)) : (document, ToArrays(errors));
    }

    private static JobYaml ReadJob(YamlMappingNode map, Action<string, string> addError)
    {
        var steps = new List<StepYaml>();
        if (TryGetChild(map, FSteps, out var stepsValue))
        {
            if (stepsValue is YamlSequenceNode stepsSeq)
            {
                foreach (var child in stepsSeq.Children)
                {
                    if (child is YamlMappingNode stepMap)
                    {
                        steps.Add(ReadStep(stepMap));
                    }
                    else
                    {
                        // Shape errors inside a job are keyed by that job's 'key', or by "steps"
                        // when the job has none.
                        addError(GetString(map, FKey) ?? FSteps, "Each step must be a YAML mapping.");
                    }
                }
            }
            else
            {
                addError(GetString(map, FKey) ?? FSteps, "'steps' must be a YAML sequence.");
            }
        }

        // Every field that is absent or unreadable stays null, e.g. order: "x" gives Order null.
        // No error is raised here; the checks in Import decide what counts as missing.
        return new JobYaml
        {
            Key = GetString(map, FKey),
            Name = GetString(map, FName),
            Order = GetInt(map, FOrder),
            Priority = GetInt(map, FPriority),
            PreferredLabels = GetStringList(map, FPreferredLabels),
            DependsOn = GetStringList(map, FDependsOn),
            Requirements = ReadRequirements(map),
            ArtifactInputs = ReadArtifactInputs(map),
            TimeoutMinutes = GetInt(map, FTimeoutMinutes),
            RetryOnRunnerLoss = GetBool(map, FRetryOnRunnerLoss),
            Steps = steps
        };
    }

    /// <summary>
    /// Config and assertions are converted from any YAML node shape to JsonNode, so they can be
    /// objects, lists or scalars.
    /// </summary>
    private static StepYaml ReadStep(YamlMappingNode map) =>
        new()
        {
            Order = GetInt(map, FOrder),
            Name = GetString(map, FName),
            Handler = GetString(map, FHandler),
            Config = TryGetChild(map, FConfig, out var config) ? YamlJsonBridge.YamlToJson(config) : null,
            Assertions = TryGetChild(map, FAssertions, out var assertions) ? YamlJsonBridge.YamlToJson(assertions) : null,
            TimeoutMinutes = GetInt(map, FTimeoutMinutes)
        };

    private static IReadOnlyList<RequirementDefinition>? ReadRequirements(YamlMappingNode map)
    {
        // A 'requirements' value that is not a sequence is read as null without an error. Mapping
        // entries missing key or op get empty strings, which are then passed on to graph
        // validation.
        if (!TryGetChild(map, FRequirements, out var value) || value is not YamlSequenceNode seq)
        {
            return null;
        }
        var list = new List<RequirementDefinition>();
        foreach (var child in seq.Children)
        {
            if (child is YamlMappingNode m)
            {
                list.Add(new RequirementDefinition(GetString(m, FKey) ?? string.Empty, GetString(m, FOp) ?? string.Empty, GetString(m, FValue)));
            }
        }
        return list;
    }

    private static IReadOnlyList<ArtifactInputDefinition>? ReadArtifactInputs(YamlMappingNode map)
    {
        // This follows the same rules as ReadRequirements: a wrong shape gives null, entries that
        // are not mappings are skipped, and a missing fromJob becomes an empty string.
        if (!TryGetChild(map, FArtifactInputs, out var value) || value is not YamlSequenceNode seq)
        {
            return null;
        }
        var list = new List<ArtifactInputDefinition>();
        foreach (var child in seq.Children)
        {
            if (child is YamlMappingNode m)
            {
                list.Add(new ArtifactInputDefinition(GetString(m, FFromJob) ?? string.Empty, GetString(m, FName)));
            }
        }
        return list;
    }

    // ---- Helpers ----------------------------------------------------------------------

    private static void AddString(YamlMappingNode map, string key, string value) =>
        map.Add(key, YamlJsonBridge.StringScalar(value ?? string.Empty));

    /// <summary>
    /// Empty lists write no key, which matches import reading a missing key as null.
    /// </summary>
    private static void AddStringSequence(YamlMappingNode map, string key, IReadOnlyList<string> values)
    {
        if (values.Count == 0)
        {
            return;
        }
        var seq = new YamlSequenceNode();
        foreach (var v in values)
        {
            seq.Add(YamlJsonBridge.StringScalar(v));
        }
        map.Add(key, seq);
    }

    /// <summary>
    /// A linear scan that compares only scalar keys, ordinal and case-sensitive, and returns the
    /// first match, so "Jobs" does not match "jobs".
    /// </summary>
    private static bool TryGetChild(YamlMappingNode map, string key, out YamlNode? value)
    {
        foreach (var (k, v) in map.Children)
        {
            if (k is YamlScalarNode scalar && string.Equals(scalar.Value, key, StringComparison.Ordinal))
            {
                value = v;
                return true;
            }
        }
        value = null;
        return false;
    }

    /// <summary>
    /// A key whose value is a sequence or a mapping gives null, the same as an absent key.
    /// </summary>
    private static string? GetString(YamlMappingNode map, string key) =>
        TryGetChild(map, key, out var node) && node is YamlScalarNode scalar ? scalar.Value : null;

    /// <summary>
    /// Only an optional sign and digits are accepted: "-3" gives -3, while "3.0", " 3" and values
    /// beyond the int range give null.
    /// </summary>
    private static int? GetInt(YamlMappingNode map, string key) =>
        TryGetChild(map, key, out var node) && node is YamlScalarNode scalar &&
        int.TryParse(scalar.Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    /// <summary>
    /// Matching ignores case, so "True" and "FALSE" are read. Other YAML boolean spellings such as
    /// "yes" or "on" give null.
    /// </summary>
    private static bool? GetBool(YamlMappingNode map, string key)
    {
        if (!TryGetChild(map, key, out var node) || node is not YamlScalarNode scalar || scalar.Value is null)
        {
            return null;
        }
        // The invariant lowercase form keeps the match the same under any current culture.
        return scalar.Value.ToLowerInvariant() switch
        {
            "true" => true,
            "false" => false,
            _ => null
        };
    }

    /// <summary>
    /// Items in the sequence that are not scalars, or are null scalars, are dropped without an
    /// error.
    /// </summary>
    private static IReadOnlyList<string>? GetStringList(YamlMappingNode map, string key)
    {
        if (!TryGetChild(map, key, out var node) || node is not YamlSequenceNode seq)
        {
            return null;
        }
        var list = new List<string>();
        foreach (var child in seq.Children)
        {
            if (child is YamlScalarNode s && s.Value is not null)
            {
                list.Add(s.Value);
            }
        }
        return list;
    }

    /// <summary>A JSON string already holds JSON; anything else (e.g. a bare scalar) is wrapped as a JSON string.</summary>
    private static JsonNode? ParseJsonOrString(string json)
    {
        // Blank text gives null; ExportStep checks for blank values before it calls this.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }
        try
        {
            // Text that parses keeps its JSON type, e.g. "42" becomes a number, while "hello"
            // fails to parse and is wrapped as the JSON string "hello".
            return JsonNode.Parse(json);
        }
        catch (System.Text.Json.JsonException)
        {
            return JsonValue.Create(json);
        }
    }

    private static string Serialize(YamlNode root)
    {
        var stream = new YamlStream(new YamlDocument(root));
        using var writer = new StringWriter();
        // The false argument turns off anchor assignment, so repeated nodes are written out in
        // full rather than as aliases.
        stream.Save(writer, false);
        // CRLF is normalized so the output uses LF whatever the platform's newline is.
        var text = writer.ToString().Replace("\r\n", "\n");
        var lines = text.Split('\n').ToList();
        // Example: "---\nkey: a\n...\n" splits into ["---","key: a","...",""]. The steps below
        // drop the "---", then the trailing empty entry, then "...", giving "key: a" plus one
        // final "\n".
        if (lines.Count > 0 && lines[0] == "---")
        {
            lines.RemoveAt(0);
        }
        while (lines.Count > 0 && lines[^1].Length == 0)
        {
            lines.RemoveAt(lines.Count - 1);
        }
        if (lines.Count > 0 && lines[^1] == "...")
        {
            lines.RemoveAt(lines.Count - 1);
        }
        return string.Join('\n', lines) + "\n";
    }

    /// <summary>
    /// The lists are copied into arrays, and the ordinal comparer is kept on the returned
    /// dictionary.
    /// </summary>
    private static IReadOnlyDictionary<string, string[]> ToArrays(Dictionary<string, List<string>> errors) =>
        errors.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray(), StringComparer.Ordinal);
}
