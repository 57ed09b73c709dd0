/*
 * Resolves provisioning targets from the stored topology snapshot and normalizes them, then either
 * describes a plan, runs it from this host, or prepares a session for a remote provisioner.
 * Preparing checks for conflicting existing runners, builds one runner package per runtime
 * identifier and reserves a download area. For each target it issues a registration token whose
 * hash is stored while the plain value goes only into that target's bootstrap script. Local runs
 * reuse the same preparation, drive prlctl target by target, and poll until each runner is online
 * with its token consumed. The session receives a callback that withdraws the assets and revokes
 * unconsumed tokens.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine.Scheduling;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// Plans and prepares runner provisioning on Parallels VMs. Targets always come from the stored topology
/// (pinned by <see cref="RunnerProvisioningOptions.PinExecutionRequest"/>); each VM runner gets one scoped,
/// one-time registration token that only its bootstrap script carries.
/// </summary>
public sealed partial class RunnerProvisioningService(
    RunnerProvisioningOptions options,
    IRunnerRepository runners,
    IRunnerRegistrationTokenRepository registrationTokens,
    IRunnerProvisioningAssetStore assets,
    IRunnerProvisioningProcessRunner processes,
    IWebHostEnvironment environment,
    ILogger<RunnerProvisioningService> logger) : IRunnerProvisioningService
{
    /// <summary>
    /// Token names are this prefix plus the runner name, for example
    /// parallels-runner-provisioning-build-01.
    /// </summary>
    private const string RegistrationTokenNamePrefix = "parallels-runner-provisioning-";

    /// <summary>
    /// A target after normalization, with the runtime identifier, package file name, guest user and
    /// work root filled in from the operating system.
    /// </summary>
    public sealed record NormalizedProvisioningTarget(
        string VmName,
        string RunnerName,
        string OperatingSystem,
        string RuntimeIdentifier,
        string PackageFileName,
        int Slots,
        IReadOnlyDictionary<string, string> Labels,
        IReadOnlyList<Guid> AllowedPipelineIds,
        string GuestUser,
        string WorkRoot,
        int BuildMaxCpu,
        int VmCpuCount,
        int VmMemoryMiB);

    /// <summary>
    /// Remote mode applies whenever a non-blank provisioner name is configured.
    /// </summary>
    public bool UsesRemoteProvisioner => !string.IsNullOrWhiteSpace(options.RemoteProvisionerName);

    /// <summary>
    /// Only describes the work; no tokens, packages or assets are created. The URL in each command
    /// therefore carries an {asset-token} placeholder instead of a real download token.
    /// </summary>
    public RunnerProvisioningPlanDto BuildParallelsPlan(RunnerProvisioningRequest request)
    {
        var (engine, host) = ResolveBaseUrls(request);
        // Each host command is shown as one line, with the prlctl path prepended and every part
        // containing a space wrapped in double quotes. The exec part, for instance, appears quoted
        // as a whole.
        var targets = ResolveTargets(request).Select(target => new RunnerProvisioningTargetPlanDto(
            target.VmName,
            target.RunnerName,
            target.OperatingSystem,
            target.RuntimeIdentifier,
            target.PackageFileName,
            BootstrapFileName(target),
            target.OperatingSystem == "windows" ? ["powershell", "Expand-Archive"] : ["sh", "curl", "tar"],
            HostCommands(target, $"{host}/api/runner/provisioning/assets/{{asset-token}}/{BootstrapFileName(target)}")
                .Select(command => string.Join(' ', command.Prepend(options.PrlctlPath).Select(
                    part => part.Contains(' ') ? $"\"{part}\"" : part)))
                .ToList(),
            target.Labels,
            target.AllowedPipelineIds,
            target.BuildMaxCpu,
            target.VmCpuCount,
            target.VmMemoryMiB)).ToList();
        // The mode is reported as remote or local from the same check as UsesRemoteProvisioner;
        // the provisioner name is trimmed.
        return new RunnerProvisioningPlanDto(
            engine,
            host,
            options.AllowHostExecution,
            targets,
            UsesRemoteProvisioner ? "remote" : "local",
            UsesRemoteProvisioner ? options.RemoteProvisionerName!.Trim() : null);
    }

    /// <summary>Local mode: this host drives <c>prlctl</c> itself, then waits for each runner to register.</summary>
    public async Task<RunnerProvisioningRunResultDto> RunParallelsAsync(RunnerProvisioningRequest request, CancellationToken ct = default)
    {
        // Local runs are refused unless host execution is explicitly enabled in the options.
        if (!options.AllowHostExecution)
        {
            throw new InvalidOperationException(
                "Local Parallels execution is disabled. Configure a remote provisioner or set DeployCenter:RunnerProvisioning:AllowHostExecution.");
        }

        // Local mode reuses the remote preparation, so tokens, packages and assets are created in
        // the same way. await using disposes the session when the method ends, whether it returns
        // or throws.
        await using var session = await PrepareRemoteParallelsAsync(request, ct).ConfigureAwait(false);
        // The lease is built with an empty provisioner id and is used here only for its per-target
        // bootstrap URLs.
        var lease = session.ToLease(Guid.Empty);
        var results = new List<RunnerProvisioningTargetResultDto>();
        // Zip pairs session targets with lease targets by position, so both lists must keep the
        // same order. Zip stops at the shorter of the two.
        foreach (var (target, leased) in session.Targets.Zip(lease.Targets))
        {
            string? error = null;
            // Commands run in list order (set, start, exec). The first nonzero exit stops this
            // target, but the later targets are still attempted.
            foreach (var command in HostCommands(target, leased.BootstrapUrl))
            {
                var run = await processes.RunAsync(
                    options.PrlctlPath, command, null, timeoutSeconds: Math.Max(1, options.CommandTimeoutSeconds), ct).ConfigureAwait(false);
                if (run.ExitCode != 0)
                {
                    logger.LogWarning("prlctl {Command} for VM {VmName} exited with {ExitCode}: {Error}", command[0], target.VmName, run.ExitCode, run.Error);
                    // A failed exec means the bootstrap script failed inside the guest. A failed
                    // set or start means the VM could not be configured or started.
                    error = command[0] == "exec"
                        ? "Runner bootstrap failed on the VM. Review the protected provisioner log."
                        : "The provisioner could not start or inspect the VM.";
                    break;
                }
            }

            // Polling happens only when every command succeeded. The token id is found by runner
            // name, and that map ignores case.
            var online = error is null &&
                await WaitForRunnerOnlineAsync(target.RunnerName, session.RegistrationTokenIds[target.RunnerName], ct).ConfigureAwait(false);
            // The status is Online when the runner registered, Started when the commands succeeded
            // but the runner never came online, and Failed when a command failed.
            results.Add(new RunnerProvisioningTargetResultDto(
                target.VmName,
                target.RunnerName,
                target.OperatingSystem,
                online ? "Online" : error is null ? "Started" : "Failed",
                online,
                online ? "The runner registered with this operation's bootstrap token and is online."
                    : error is null ? "Bootstrap completed, but the runner did not report online before the timeout." : null,
                error));
        }

        return new RunnerProvisioningRunResultDto(session.EngineBaseUrl, session.HostBaseUrl, session.AssetExpiresAt, session.Tokens, results);
    }

    /// <summary>
    /// Validates targets against existing runners, builds packages, and issues one token plus one
    /// bootstrap script per target into a single reserved asset area. It returns a session that
    /// carries the audit entries, the token ids and the cleanup callback.
    /// </summary>
    public async Task<RemoteRunnerProvisioningSession> PrepareRemoteParallelsAsync(RunnerProvisioningRequest request, CancellationToken ct = default)
    {
        var (engine, host) = ResolveBaseUrls(request);
        var targets = ResolveTargets(request);
        var now = DateTimeOffset.UtcNow;
        var replace = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var target in targets)
        {
            var existing = await runners.GetByNameAsync(target.RunnerName, ct).ConfigureAwait(false);
            // Because && binds tighter than ||, an existing runner blocks provisioning if it is
            // not an execution runner, or if it is online and no reinstall was requested. An
            // offline execution runner is replaced even without reinstall. Reinstall never
            // overrides a non-execution role.
            if (existing is not null && (existing.IsOnline(now) && !request.Reinstall ||
                                         RunnerRole.Normalize(existing.Role) != RunnerRole.Execution))
            {
                throw new InvalidOperationException(
                    $"Runner '{target.RunnerName}' already exists and is online or not an execution runner. Set reinstall to provision it again.");
            }

            // Recorded per runner so the token tells registration whether an existing runner is
            // being replaced.
            replace[target.RunnerName] = existing is not null;
        }

        var builder = new RunnerPackageBuilder(processes, environment);
        var packages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Packages are built once per runtime identifier; two Linux targets, for example, share
        // one linux-arm64 package.
        foreach (var runtimeIdentifier in targets.Select(target => target.RuntimeIdentifier).Distinct())
        {
            packages[runtimeIdentifier] = await builder.EnsurePackageAsync(
                Path.Combine(options.DataDirectory, "packages"), runtimeIdentifier, ct).ConfigureAwait(false);
        }

        // Assets and tokens share one lifetime: the configured lease timeout clamped to 30–7200
        // seconds. A setting of 10 becomes 30, and 9000 becomes 7200.
        var expiresAt = now.AddSeconds(Math.Clamp(options.RemoteLeaseTimeoutSeconds, 30, 7200));
        var reservation = assets.Reserve(expiresAt);
        // Collects every token saved so far, so the catch block and the session cleanup revoke
        // exactly those tokens.
        var issued = new List<Guid>();
        try
        {
            var audit = new List<RunnerProvisioningTokenAuditDto>();
            var tokenIds = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            foreach (var target in targets)
            {
                // Only the hash is persisted. The plain token leaves this method only inside the
                // bootstrap script, plus its last four characters in the audit entry.
                var plain = RunnerTokens.Generate();
                var token = new RunnerRegistrationToken
                {
                    Id = Guid.NewGuid(),
                    Name = RegistrationTokenNamePrefix + target.RunnerName,
                    TokenHash = RunnerTokens.Hash(plain),
                    CreatedAt = now,
                    ExpiresAt = expiresAt,
                    Role = RunnerRole.Execution,
                    AllowedPipelinesJson = JobGraphJson.SerializeAllowedPipelines(target.AllowedPipelineIds),
                    ExpectedRunnerName = target.RunnerName,
                    ReplaceExistingRunner = replace[target.RunnerName],
                    CapabilityProfileJson = JobGraphJson.SerializeCapabilities(CapabilityProfile(target)),
                };
                await registrationTokens.AddAsync(token, ct).ConfigureAwait(false);
                issued.Add(token.Id);
                tokenIds[target.RunnerName] = token.Id;
                audit.Add(new RunnerProvisioningTokenAuditDto(token.Name, plain[^4..], expiresAt));
                // The package URL embeds the reservation token and package file name. The
                // capabilities passed are the same JSON string stored on the token, so the runner
                // presents exactly what registration expects.
                var script = Bootstrap(target, engine, plain, AssetUrl(host, reservation.Token, target.PackageFileName), token.CapabilityProfileJson);
                using var content = new MemoryStream(Encoding.UTF8.GetBytes(script));
                // Each bootstrap script is stored under the runner-specific name from
                // BootstrapFileName, which is the name the host commands fetch.
                assets.Add(reservation.Token, BootstrapFileName(target), content);
            }

            foreach (var package in packages.Values)
            {
                // Each package file is streamed from disk into the asset store, and the file is
                // closed after its add.
                using var content = File.OpenRead(package);
                assets.Add(reservation.Token, Path.GetFileName(package), content);
            }

            string? caPem = null, caSha = null;
            // When a CA certificate path is set, the raw file bytes are passed on Base64-encoded,
            // together with the lowercase hex SHA-256 of those same bytes.
            if (!string.IsNullOrWhiteSpace(options.TrustedCaCertificatePath))
            {
                var bytes = await File.ReadAllBytesAsync(options.TrustedCaCertificatePath, ct).ConfigureAwait(false);
                (caPem, caSha) = (Convert.ToBase64String(bytes), Convert.ToHexStringLower(SHA256.HashData(bytes)));
            }

            // Cleanup is deferred to the session through a callback bound to this reservation and
            // this token list.
            return new RemoteRunnerProvisioningSession(
                engine, host, targets, audit, tokenIds, expiresAt, () => RevokeAsync(reservation.Token, issued), caPem, caSha)
            {
                AssetToken = reservation.Token,
            };
        }
        catch
        {
            // A failure anywhere after the reservation withdraws the assets and the tokens issued
            // so far before rethrowing, so a failed preparation does not leave usable tokens
            // behind.
            await RevokeAsync(reservation.Token, issued).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// For example, runner build-01 on windows gets build-01-bootstrap.ps1; on any other OS it gets
    /// build-01-bootstrap.sh.
    /// </summary>
    internal static string BootstrapFileName(NormalizedProvisioningTarget target) =>
        target.RunnerName + (target.OperatingSystem == "windows" ? "-bootstrap.ps1" : "-bootstrap.sh");

    /// <summary>
    /// A null requested revision skips the check. Any other value must equal the current revision,
    /// so a request built against a changed topology fails instead of provisioning different
    /// targets.
    /// </summary>
    internal static void EnsureTopologyRevision(long? requestedRevision, long currentRevision)
    {
        if (requestedRevision is { } requested && requested != currentRevision)
        {
            throw new RunnerProvisioningTopologyConflictException(requested, currentRevision);
        }
    }

    /// <summary>
    /// Explicit runner names take precedence over target entries. Null from both means every
    /// configured target.
    /// </summary>
    internal static IReadOnlyList<string>? GetRequestedRunnerNames(RunnerProvisioningRequest request) =>
        request.RunnerNames ?? request.Targets?.Select(target => target.RunnerName).ToList();

    /// <summary>
    /// Selects which configured targets a request refers to. An empty topology always throws, and a
    /// null name list selects every configured target.
    /// </summary>
    internal static IReadOnlyList<RunnerProvisioningTargetRequest> ResolveRequestedTargets(
        IReadOnlyList<string>? names,
        IReadOnlyList<RunnerProvisioningTargetRequest> configured)
    {
        if (configured.Count == 0)
        {
            throw new InvalidOperationException("No runner targets are configured. Save a runner provisioning topology first.");
        }

        if (names is null)
        {
            return configured;
        }

        // Blank names are dropped and duplicates collapse regardless of case. Each remaining name
        // must match a configured target, and results keep the requested order. If every name was
        // blank, the list is empty and rejected below.
        var selected = names
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(name => configured.FirstOrDefault(target => string.Equals(target.RunnerName, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"Runner target '{name}' is not in the configured topology."))
            .ToList();
        return selected.Count > 0
            ? selected
            : throw new InvalidOperationException("Select at least one configured runner target.");
    }

    /// <summary>Canonical stored form of a target; idempotent, throws on invalid input.</summary>
    internal static RunnerProvisioningTargetRequest NormalizeTargetForStorage(RunnerProvisioningTargetRequest target)
    {
        // Both names must pass Identifier. The runner name 'embedded' is reserved in any casing.
        var vmName = Identifier(target.VmName, "VM name");
        var runnerName = Identifier(target.RunnerName, "Runner name");
        if (string.Equals(runnerName, "embedded", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The runner name 'embedded' is reserved.");
        }

        // The operating system is trimmed and lowercased, so " Linux " becomes linux; any other
        // value throws.
        var operatingSystem = target.OperatingSystem?.Trim().ToLowerInvariant();
        if (operatingSystem is not ("linux" or "macos" or "windows"))
        {
            throw new InvalidOperationException(
                $"Runner target '{runnerName}' has operating system '{target.OperatingSystem}'; use linux, macos or windows.");
        }

        // Zero CPU and memory are allowed. HostCommands emits set commands only for positive
        // values, so zero leaves the VM as it is.
        if (target.Slots < 1 || target.BuildMaxCpu < 0 || target.VmCpuCount < 0 || target.VmMemoryMiB < 0)
        {
            throw new InvalidOperationException(
                $"Runner target '{runnerName}' needs at least one slot and non-negative CPU and memory values.");
        }

        // Empty GUIDs are removed, duplicates dropped and the rest sorted. This keeps the stored
        // list canonical, so normalizing twice gives the same list.
        var pipelines = (target.AllowedPipelineIds ?? []).Where(id => id != Guid.Empty).Distinct().Order().ToList();
        if (pipelines.Count == 0)
        {
            throw new InvalidOperationException($"Runner target '{runnerName}' needs at least one allowed pipeline.");
        }

        // Labels keep ordinal key order. Blank keys are dropped, keys and values are trimmed, and
        // null values become empty. Keys that collide after trimming keep the last value.
        var labels = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in target.Labels ?? new Dictionary<string, string>())
        {
            if (!string.IsNullOrWhiteSpace(key))
            {
                labels[key.Trim()] = value?.Trim() ?? string.Empty;
            }
        }

        // Description, work root and guest user become null when blank, so the OS defaults in
        // ResolveTargets apply.
        return new RunnerProvisioningTargetRequest(
            vmName,
            runnerName,
            operatingSystem,
            target.Slots,
            Blank(target.Description),
            labels,
            Blank(target.WorkRoot),
            pipelines,
            Blank(target.GuestUser),
            target.BuildMaxCpu,
            target.VmCpuCount,
            target.VmMemoryMiB);
    }

    /// <summary>
    /// The topology snapshot is read once here; the request can only select among its targets by
    /// name.
    /// </summary>
    private IReadOnlyList<NormalizedProvisioningTarget> ResolveTargets(RunnerProvisioningRequest request)
    {
        var snapshot = options.GetTopologySnapshot();
        EnsureTopologyRevision(request.TopologyRevision, snapshot.Revision);
        return ResolveRequestedTargets(GetRequestedRunnerNames(request), snapshot.Targets)
            .Select(NormalizeTargetForStorage)
            .Select(target =>
            {
                var windows = target.OperatingSystem == "windows";
                // Every operating system maps to an ARM64 runtime identifier: win-arm64, osx-arm64
                // or linux-arm64.
                var runtimeIdentifier = windows ? "win-arm64" : target.OperatingSystem == "macos" ? "osx-arm64" : "linux-arm64";
                // The null-forgiving operators hold because normalization always sets labels and
                // pipelines. Guest user and work root fall back per OS; a macOS target without a
                // work root, for example, uses /Library/DeployCenter.
                return new NormalizedProvisioningTarget(
                    target.VmName,
                    target.RunnerName,
                    target.OperatingSystem,
                    runtimeIdentifier,
                    RunnerPackageBuilder.PackageFileName(runtimeIdentifier),
                    target.Slots,
                    target.Labels!,
                    target.AllowedPipelineIds!,
                    target.GuestUser ?? (windows ? "Administrator" : "root"),
                    target.WorkRoot ?? (windows ? @"C:\DeployCenter" : target.OperatingSystem == "macos" ? "/Library/DeployCenter" : "/opt/deploycenter"),
                    target.BuildMaxCpu,
                    target.VmCpuCount,
                    target.VmMemoryMiB);
            })
            .ToList();
    }

    private (string Engine, string Host) ResolveBaseUrls(RunnerProvisioningRequest request)
    {
        // The engine URL falls back to the configured control-plane URL, and the host URL falls
        // back to the resolved engine URL.
        var engine = BaseUrl(string.IsNullOrWhiteSpace(request.EngineBaseUrl) ? options.ControlPlaneBaseUrl : request.EngineBaseUrl, "engineBaseUrl");
        return (engine, BaseUrl(string.IsNullOrWhiteSpace(request.HostBaseUrl) ? engine : request.HostBaseUrl, "hostBaseUrl"));
    }

    private string BaseUrl(string? value, string name)
    {
        // Only absolute http or https URLs pass, and plain http additionally requires the insecure
        // transport option.
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            throw new InvalidOperationException($"{name} must be an absolute http or https URL.");
        }

        if (uri.Scheme == "http" && !options.AllowInsecureRunnerTransport)
        {
            throw new InvalidOperationException(
                $"{name} must use https; set DeployCenter:RunnerProvisioning:AllowInsecureRunnerTransport to allow http.");
        }

        // The query and fragment are dropped and trailing slashes removed; a URL ending in
        // /base/?x=1, for example, ends in /base.
        return uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
    }

    /// <summary>
    /// The token and the file name are each escaped as a single path segment.
    /// </summary>
    private static string AssetUrl(string host, string assetToken, string fileName) =>
        $"{host}/api/runner/provisioning/assets/{Uri.EscapeDataString(assetToken)}/{Uri.EscapeDataString(fileName)}";

    /// <summary>The prlctl argument lists that start a VM and run its bootstrap as the guest user.</summary>
    private static List<string[]> HostCommands(NormalizedProvisioningTarget target, string bootstrapUrl)
    {
        // Set commands appear only for positive values, followed by start, then exec.
        // RunParallelsAsync tells exec failures apart by checking command[0].
        var commands = new List<string[]>();
        if (target.VmCpuCount > 0) commands.Add(["set", target.VmName, "--cpus", target.VmCpuCount.ToString()]);
        if (target.VmMemoryMiB > 0) commands.Add(["set", target.VmName, "--memsize", target.VmMemoryMiB.ToString()]);
        commands.Add(["start", target.VmName]);
        // The guest fetches the bootstrap from the single-quoted URL and pipes it straight into
        // PowerShell or sh, running as the target's guest user.
        commands.Add(target.OperatingSystem == "windows"
            ? ["exec", target.VmName, "--user", target.GuestUser, "powershell", "-NoProfile", "-ExecutionPolicy", "Bypass", "-Command",
                $"iwr -UseBasicParsing '{bootstrapUrl}' | iex"]
            : ["exec", target.VmName, "--user", target.GuestUser, "/bin/sh", "-c", $"curl -fsSL '{bootstrapUrl}' | sh"]);
        return commands;
    }

    /// <summary>Server-issued capabilities the VM runner must report verbatim when it registers.</summary>
    private static Dictionary<string, string> CapabilityProfile(NormalizedProvisioningTarget target)
    {
        // Keys use ordinal comparison. Labels get a label: prefix unless they already carry one
        // (checked ignoring case), so a label named os becomes label:os and cannot overwrite the
        // os entry.
        var profile = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["os"] = target.OperatingSystem,
            ["provisioning.vm"] = target.VmName,
        };
        foreach (var (key, value) in target.Labels)
        {
            profile[key.StartsWith("label:", StringComparison.OrdinalIgnoreCase) ? key : "label:" + key] = value;
        }

        return profile;
    }

    private static string Bootstrap(NormalizedProvisioningTarget target, string engine, string registrationToken, string packageUrl, string capabilities)
    {
        var windows = target.OperatingSystem == "windows";
        (string Name, string Value)[] settings =
        [
            ("DEPLOYCENTER_ENGINE_URL", engine),
            ("DEPLOYCENTER_RUNNER_NAME", target.RunnerName),
            ("DEPLOYCENTER_REGISTRATION_TOKEN", registrationToken),
            ("DEPLOYCENTER_RUNNER_SLOTS", target.Slots.ToString()),
            ("DEPLOYCENTER_RUNNER_CAPABILITIES", capabilities),
            ("DEPLOYCENTER_BUILD_MAX_CPU", target.BuildMaxCpu.ToString()),
            ("DEPLOYCENTER_PACKAGE_URL", packageUrl),
            ("DEPLOYCENTER_WORK_ROOT", target.WorkRoot),
        ];
        // Windows scripts get no shebang line; sh scripts start with #!/bin/sh.
        var script = new StringBuilder(windows ? "" : "#!/bin/sh\n")
            .Append($"# DeployCenter runner bootstrap for runner {target.RunnerName} on VM {target.VmName}.\n")
            .Append("# The registration token below is one-time and scoped to this runner.\n")
            .Append(windows ? "$ErrorActionPreference = 'Stop'\n" : "set -eu\n");
        // Values are single-quoted. PowerShell doubles each embedded quote, while sh closes the
        // quote, adds an escaped one and reopens it, so a value like it's stays literal.
        foreach (var (name, value) in settings)
        {
            script.Append(windows
                ? $"${name} = '{value.Replace("'", "''")}'\n"
                : $"{name}='{value.Replace("'", "'\\''")}'\n");
        }

        // Every setting except the package URL becomes an install flag named after the variable
        // without its prefix, lowercased and hyphenated; DEPLOYCENTER_RUNNER_SLOTS, for example,
        // becomes --runner-slots.
        var install = "install " + string.Join(' ', settings.Where(setting => setting.Name != "DEPLOYCENTER_PACKAGE_URL").Select(setting =>
            $"--{setting.Name["DEPLOYCENTER_".Length..].ToLowerInvariant().Replace('_', '-')} " +
            (windows ? "$" + setting.Name : $"\"${setting.Name}\""))) + "\n";
        // The script checks the engine health endpoint first, then downloads and unpacks the
        // package into the runner folder under the work root, and finally starts the runner with
        // the install flags. On sh, set -eu and curl -f abort on any failure, and exec replaces
        // the shell.
        return script.Append(windows
            ? "Invoke-WebRequest -UseBasicParsing \"$DEPLOYCENTER_ENGINE_URL/health\" | Out-Null\n" +
              "$runnerDir = Join-Path $DEPLOYCENTER_WORK_ROOT 'runner'\n" +
              "New-Item -ItemType Directory -Force -Path $runnerDir | Out-Null\n" +
              "$package = Join-Path $env:TEMP 'deploycenter-runner.zip'\n" +
              "Invoke-WebRequest -UseBasicParsing $DEPLOYCENTER_PACKAGE_URL -OutFile $package\n" +
              "Expand-Archive -Force $package $runnerDir\n" +
              "& (Join-Path $runnerDir 'BrinoRex.DeployCenter.Runner.exe') " + install
            : "curl -fsS \"$DEPLOYCENTER_ENGINE_URL/health\" >/dev/null\n" +
              "mkdir -p \"$DEPLOYCENTER_WORK_ROOT/runner\"\n" +
              "curl -fsSL \"$DEPLOYCENTER_PACKAGE_URL\" | tar -xz -C \"$DEPLOYCENTER_WORK_ROOT/runner\"\n" +
              "exec \"$DEPLOYCENTER_WORK_ROOT/runner/BrinoRex.DeployCenter.Runner\" " + install)
            .ToString();
    }

    private async Task<bool> WaitForRunnerOnlineAsync(string runnerName, Guid tokenId, CancellationToken ct)
    {
        // The wait is the configured timeout clamped to 15–300 seconds, polled every two seconds.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(options.RunnerOnlineTimeoutSeconds, 15, 300));
        while (true)
        {
            var runner = await runners.GetByNameAsync(runnerName, ct).ConfigureAwait(false);
            var token = await registrationTokens.GetByIdAsync(tokenId, ct).ConfigureAwait(false);
            // Being online is not enough: the token must have been consumed by this very runner,
            // so an older runner with the same name does not count.
            if (runner is not null && runner.IsOnline(DateTimeOffset.UtcNow) && token?.ConsumedByRunnerId == runner.Id)
            {
                return true;
            }

            // The deadline is checked only after a poll, so at least one check always runs.
            if (DateTimeOffset.UtcNow >= deadline)
            {
                return false;
            }

            await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
        }
    }

    /// <summary>Session cleanup: withdraws the assets and every issued token no runner has consumed yet.</summary>
    private async ValueTask RevokeAsync(string assetToken, IReadOnlyList<Guid> tokenIds)
    {
        // CancellationToken.None lets cleanup finish even after the caller's token has been
        // cancelled.
        assets.Revoke(assetToken);
        foreach (var id in tokenIds)
        {
            // Only tokens that are neither revoked nor consumed get revoked; a token already used
            // by its runner is left as it is.
            if (await registrationTokens.GetByIdAsync(id, CancellationToken.None).ConfigureAwait(false) is { RevokedAt: null, ConsumedAt: null })
            {
                await registrationTokens.RevokeAsync(id, DateTimeOffset.UtcNow, CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    private static string Identifier(string? value, string name)
    {
        var trimmed = value?.Trim() ?? string.Empty;
        // The value needs 1–64 characters, starting with a letter or digit, and must not contain
        // '..'. For example, a.b passes, while a..b and -a fail.
        return trimmed.Length is > 0 and <= 64 && PortableIdentifier().IsMatch(trimmed) && !trimmed.Contains("..", StringComparison.Ordinal)
            ? trimmed
            : throw new InvalidOperationException(
                $"{name} '{value}' must be 1-64 ASCII letters, numbers, dots, underscores, or hyphens and cannot contain '..'.");
    }

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._-]*$", RegexOptions.CultureInvariant)]
    private static partial Regex PortableIdentifier();
}
