namespace BrinoRex.DeployCenter.Domain.Models;

/// <summary>Exit code and captured output of one host command run for runner provisioning.</summary>
public sealed record RunnerProvisioningProcessResult(int ExitCode, string Output, string Error);
