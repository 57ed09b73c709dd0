/*
 * A record pairing the name of an invalid field with its message.
 */
namespace BrinoRex.DeployCenter.Engine.Scheduling;

public sealed record GraphValidationError(string Field, string Message);
