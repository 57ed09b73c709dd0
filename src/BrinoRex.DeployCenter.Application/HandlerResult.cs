namespace BrinoRex.DeployCenter.Application;

/// <summary>Outcome of a handler run. A failed result fails the step (and its job) with <see cref="Error"/>.</summary>
public sealed record HandlerResult(bool Success, string? Error = null)
{
    public static HandlerResult Ok() => new(true);
    public static HandlerResult Fail(string error) => new(false, error);
}
