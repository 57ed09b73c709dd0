namespace BrinoRex.DeployCenter.Engine.Scheduling;

/// <summary>A job's input: artifacts published by job <see cref="FromJob"/> (by key); <see cref="Name"/> null or "*" means all.</summary>
public sealed record ArtifactInputDefinition(string FromJob, string? Name);
