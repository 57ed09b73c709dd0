namespace BrinoRex.DeployCenter.Engine.Scheduling;

/// <summary>Whether a runner's capabilities satisfy every requirement of a job.</summary>
public static class RunnerCapabilityMatcher
{
    public static bool Matches(string? requirementsJson, IReadOnlyDictionary<string, string> capabilities) =>
        JobGraphJson.ParseRequirements(requirementsJson).All(requirement => requirement.IsSatisfiedBy(capabilities));
}
