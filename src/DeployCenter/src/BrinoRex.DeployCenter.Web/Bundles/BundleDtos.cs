namespace BrinoRex.DeployCenter.Web;

public sealed record BundleRunnerProvisioningTarget(
    string VmName,
    string RunnerName,
    string OperatingSystem,
    int Slots,
    string Description,
    IReadOnlyDictionary<string, string> Labels,
    string WorkRoot,
    IReadOnlyList<string> AllowedPipelineKeys,
    string? GuestUser = null,
    int BuildMaxCpu = 0,
    int VmCpuCount = 0,
    int VmMemoryMiB = 0);

public sealed record BundleStepTemplateVersion(
    int Version,
    string DefaultStepName,
    string HandlerConfigJson,
    string AssertionsJson,
    int? TimeoutMinutes);

public sealed record BundleStepTemplate(
    string Key,
    string Name,
    string HandlerType,
    string Description,
    IReadOnlyList<BundleStepTemplateVersion> Versions);
