namespace BrinoRex.DeployCenter.Application;

/// <summary>Registered by the composition root; no caller uses a member yet.</summary>
public interface IFileFilterService
{
}
