namespace BrinoRex.DeployCenter.Application;

/// <summary>Registered by the composition root; no caller uses a member yet (DESIGN: declared with no members).</summary>
public interface IPasswordValidator
{
}
