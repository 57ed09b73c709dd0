using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using BrinoRex.DeployCenter.Engine;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// Secret-free marker for a runner provisioning run.
/// </summary>
public sealed record RemoteRunnerProvisioningRecoveryState(
    string Status,
    RunnerProvisioningRunResultDto? Result,
    DateTimeOffset? ExpiresAt);
