/*
 * Checks a pipeline's job graph in passes that share one error list and an ordinal key-to-job map.
 * First the keys are collected. Then each uniquely keyed job's dependencies, requirements and step
 * handler types are checked. A Kahn-style peeling of the graph then finds cycles. Artifact inputs
 * are checked against each job's transitive dependencies only when no cycle is left. A job with a
 * blank key or a repeated key is reported once and takes no further part, because every later pass
 * reads the map, which holds only the first job per key.
 */
namespace BrinoRex.DeployCenter.Engine.Scheduling;

/// <summary>
/// Validates a whole pipeline graph: job keys present and unique, dependencies known, not on self, not repeated and
/// acyclic, artifact inputs read from an upstream job, requirements well formed, every step has a handler type.
/// Errors are reported under the job key (or "jobs" when the key is missing).
/// </summary>
public static class PipelineGraphValidator
{
    public static IEnumerable<GraphValidationError> Validate(IReadOnlyList<GraphJobDefinition> jobs)
    {
        var errors = new List<GraphValidationError>();
        // Keys are ordinal, so 'Build' and 'build' are different jobs. TryAdd keeps the first job
        // with a key, and the later ones only produce the duplicate error.
        var byKey = new Dictionary<string, GraphJobDefinition>(StringComparer.Ordinal);
        foreach (var job in jobs)
        {
            if (string.IsNullOrWhiteSpace(job.Key))
                errors.Add(new("jobs", "Every job needs a key."));
            else if (!byKey.TryAdd(job.Key, job))
                errors.Add(new(job.Key, $"Job key '{job.Key}' is used more than once."));
        }

        foreach (var job in byKey.Values)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var dep in job.DependsOn)
            {
                // The order of the checks decides which error a dependency gets. A self-reference
                // is reported as such. Repeats are counted only among known, non-self
                // dependencies. For example, DependsOn [a, a, x] with x unknown yields one
                // duplicate error and one unknown-job error.
                if (dep == job.Key) errors.Add(new(job.Key, $"Job '{job.Key}' cannot depend on itself."));
                else if (dep is null || !byKey.ContainsKey(dep)) errors.Add(new(job.Key, $"Job '{job.Key}' depends on unknown job '{dep}'."));
                else if (!seen.Add(dep)) errors.Add(new(job.Key, $"Job '{job.Key}' lists dependency '{dep}' more than once."));
            }

            // A null Requirements list counts as no requirements. A requirement with a blank key
            // can produce two errors, one for the key and one for its op.
            foreach (var r in job.Requirements ?? [])
            {
                if (string.IsNullOrWhiteSpace(r.Key))
                    errors.Add(new(job.Key, "Every requirement needs a key."));
                // Whether a value is needed is checked only after the op is known. Op 'in' with a
                // null value gets the needs-a-value error, while 'exists' with a null value gets
                // none.
                if (r.Op is null || !RequirementDefinition.KnownOps.Contains(r.Op))
                    errors.Add(new(job.Key, $"Requirement '{r.Key}' has unknown op '{r.Op}' (known: {string.Join(", ", RequirementDefinition.KnownOps)})."));
                else if (RequirementDefinition.OpNeedsValue(r.Op) && r.Value is null)
                    errors.Add(new(job.Key, $"Requirement '{r.Key}' with op '{r.Op}' needs a value."));
            }

            if (job.StepHandlerTypes.Any(string.IsNullOrWhiteSpace))
                errors.Add(new(job.Key, $"Every step of job '{job.Key}' needs a handler type."));
        }

        // Cycles: repeatedly remove jobs whose known dependencies are all removed (Kahn); what remains is cyclic.
        var remaining = byKey.Values.ToDictionary(j => j.Key, j => j.DependsOn.Where(d => d is not null && d != j.Key && byKey.ContainsKey(d)).ToHashSet(StringComparer.Ordinal), StringComparer.Ordinal);
        bool progress = true;
        // Each round removes every job whose remaining dependencies are already gone. A round that
        // removes nothing stops the loop. What is left then includes the jobs that depend on a
        // cycle as well as the cycle itself: with a→b, b→a and c→a, nothing is ever ready, so a, b
        // and c are all reported.
        while (progress && remaining.Count > 0)
        {
            var ready = remaining.Where(kv => kv.Value.All(d => !remaining.ContainsKey(d))).Select(kv => kv.Key).ToList();
            progress = ready.Count > 0;
            ready.ForEach(k => remaining.Remove(k));
        }
        // The keys are sorted so that the cycle errors come out in a stable order, whatever the
        // dictionary's order.
        foreach (var key in remaining.Keys.Order(StringComparer.Ordinal))
            errors.Add(new(key, $"Job '{key}' is part of a dependency cycle."));

        if (remaining.Count == 0)
        {
            foreach (var job in byKey.Values)
            {
                // Upstream is transitive, so a job may read artifacts from any ancestor. With
                // c→b→a, c may take artifacts from a.
                var upstream = Upstream(job.Key, byKey);
                foreach (var from in job.ArtifactInputJobKeys)
                {
                    // An artifact input that names the job itself is reported as an unknown job,
                    // not as a job it does not depend on.
                    if (from is null || !byKey.ContainsKey(from) || from == job.Key)
                        errors.Add(new(job.Key, $"Job '{job.Key}' takes artifacts from unknown job '{from}'."));
                    else if (!upstream.Contains(from))
                        errors.Add(new(job.Key, $"Job '{job.Key}' takes artifacts from '{from}', which it does not depend on."));
                }
            }
        }

        return errors;
    }

    /// <summary>
    /// This is an iterative depth-first walk over DependsOn. result.Add records an ancestor and
    /// also keeps a key from being pushed twice, so the walk ends even on a cycle. The start key is
    /// included only if the walk reaches it again. The byKey indexer needs every popped key to be
    /// present; this holds because only known dependencies are pushed and the caller passes a key
    /// taken from byKey.
    /// </summary>
    private static HashSet<string> Upstream(string key, Dictionary<string, GraphJobDefinition> byKey)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        var stack = new Stack<string>([key]);
        while (stack.Count > 0)
            foreach (var dep in byKey[stack.Pop()].DependsOn)
                if (dep is not null && byKey.ContainsKey(dep) && result.Add(dep)) stack.Push(dep);
        return result;
    }
}
