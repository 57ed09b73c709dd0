/*
 * Immutable records for runner provisioning: a request carrying engine and host base URLs with
 * optional per-VM targets, and a per-target plan that adds the runtime identifier, package and
 * bootstrap file names, toolchain and commands.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// Only VM, runner and OS names are required; Slots defaults to 1, the CPU and memory fields to 0.
/// </summary>
public sealed record RunnerProvisioningTargetRequest(
    string VmName,
    string RunnerName,
    string OperatingSystem,
    int Slots = 1,
    string? Description = null,
    IReadOnlyDictionary<string, string>? Labels = null,
    string? WorkRoot = null,
    IReadOnlyList<Guid>? AllowedPipelineIds = null,
    string? GuestUser = null,
    int BuildMaxCpu = 0,
    int VmCpuCount = 0,
    int VmMemoryMiB = 0);

/// <summary>
/// Targets, RunnerNames and TopologyRevision default to null, so readers must handle their absence.
/// </summary>
public sealed record RunnerProvisioningRequest(
    string EngineBaseUrl,
    string HostBaseUrl,
    IReadOnlyList<RunnerProvisioningTargetRequest>? Targets = null,
    bool Reinstall = false,
    IReadOnlyList<string>? RunnerNames = null,
    long? TopologyRevision = null);

/// <summary>
/// All collections here are non-nullable, unlike the request's optional lists.
/// </summary>
public sealed record RunnerProvisioningTargetPlanDto(
    string VmName,
    string RunnerName,
    string OperatingSystem,
    string RuntimeIdentifier,
    string PackageFileName,
    string BootstrapFileName,
    IReadOnlyList<string> Toolchain,
    IReadOnlyList<string> Commands,
    IReadOnlyDictionary<string, string> Labels,
    IReadOnlyList<Guid> AllowedPipelineIds,
    int BuildMaxCpu = 0,
    int VmCpuCount = 0,
    int VmMemoryMiB = 0);
