/*
 * Tests for VM runner provisioning, each starting its own DeployCenterApp, so topology revisions
 * and operations begin empty. A topology is saved with an expectedRevision for optimistic
 * concurrency; the plan and run endpoints then work from it, and a run becomes a background
 * operation that WaitForOperation polls through operations/latest. The end-to-end test first
 * builds runner packages with EnsureRunnerBundles, then launches an external provisioner script
 * that enrols as "mac-host" with a provisioner token and brings the listed VMs' runners online.
 * The restart test points two successive app instances at one data directory to show that an
 * interrupted operation survives and must be settled by hand.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json.Nodes;

using static BrinoRex.DeployCenter.Tests.TestApi;

namespace BrinoRex.DeployCenter.Tests;

/// <summary>Runner provisioning on Parallels VMs through the remote provisioner stand-in.</summary>
public sealed class ProvisioningTests
{
    private const string Base = "/api/manage/runner-provisioning";
    /// <summary>
    /// The exact text a failed run exposes as its error, whatever the underlying cause.
    /// </summary>
    private const string GenericFailure = "Runner provisioning failed. Review the secured Admin host log and retry after correcting the target.";
    /// <summary>
    /// Created once for the class, so the topology's allowedPipelineIds and the later checks on the
    /// registered runners use the same ids.
    /// </summary>
    private static readonly Guid PipelineA = Guid.NewGuid(), PipelineB = Guid.NewGuid();

    /// <summary>
    /// Without a data directory the app keeps its own default; the restart test passes one so both
    /// instances share state.
    /// </summary>
    private static Dictionary<string, string?> Settings(string? dataDirectory = null)
    {
        var settings = new Dictionary<string, string?>
        {
            ["DeployCenter:RunnerProvisioning:AllowInsecureRunnerTransport"] = "true",
            ["DeployCenter:RunnerProvisioning:RunnerOnlineTimeoutSeconds"] = "15",
        };
        if (dataDirectory is not null) settings["DeployCenter:DataDirectory"] = dataDirectory;
        return settings;
    }

    /// <summary>
    /// Two targets: vm-a Linux with a "tier" label and CPU and memory sizing, vm-b Windows (written
    /// "windows") with two slots, each allowed one pipeline. The allowlist names the VMs the remote
    /// provisioner may touch; the pinning test shows it must cover every target's vmName.
    /// expectedRevision 0 is what the first save needs.
    /// </summary>
    private static object Topology(string provisioner, long? expectedRevision, params string[] allowlist) => new
    {
        remoteProvisionerName = provisioner,
        allowedRemoteVmNames = allowlist,
        expectedRevision,
        targets = new object[]
        {
            new { vmName = "vm-a", runnerName = "runner-a", operatingSystem = "Linux", labels = new Dictionary<string, string> { ["tier"] = "build" },
                  allowedPipelineIds = new[] { PipelineA }, vmCpuCount = 2, vmMemoryMiB = 4096 },
            new { vmName = "vm-b", runnerName = "runner-b", operatingSystem = "windows", slots = 2, allowedPipelineIds = new[] { PipelineB } },
        },
    };

    [Fact]
    public async Task ConfiguredTopologyIsProvisionedEndToEndByTheStandIn()
    {
        // The packages must exist before planning, because the plan reports each target's package
        // file name.
        EnsureRunnerBundles();
        using var app = new DeployCenterApp(Settings());
        var client = app.CreateClient();
        var baseUrl = client.BaseAddress!.ToString().TrimEnd('/');
        await client.Put($"{Base}/configuration", Topology("mac-host", 0, "vm-a", "vm-b"));

        // The provisioner script registers with this one-time token as the runner "mac-host".
        var token = await CreateProvisionerToken(client);
        // The script polls every 0.3 seconds and keeps its state file inside the app's data
        // directory so it is removed with it.
        using var standIn = StartStandIn(baseUrl, token, app.DataDirectory, "vm-a", "vm-b");
        try
        {
            // Planning and running need the provisioner online; without it the run fails, as the
            // pinning test shows.
            await Until(async () => (bool?)(await Runner(client, "mac-host"))?["online"] == true, "the provisioner online");

            var plan = await client.Post($"{Base}/parallels/plan", new { engineBaseUrl = baseUrl, hostBaseUrl = baseUrl });
            Assert.Equal("remote", (string)plan["executionMode"]!);
            var planned = plan["targets"]!.AsArray();
            // Package names follow each target's operating system in target order: Linux gives
            // linux-arm64.tar.gz and Windows win-arm64.zip.
            Assert.Equal(["linux-arm64.tar.gz", "win-arm64.zip"], planned.Select(t => (string)t!["packageFileName"]!));
            // In remote mode every target's command list includes a command containing " exec ".
            Assert.All(planned, t => Assert.Contains(t!["commands"]!.AsArray(), c => ((string)c!).Contains(" exec ")));

            await client.Post($"{Base}/parallels/run", new { engineBaseUrl = baseUrl, hostBaseUrl = baseUrl }, HttpStatusCode.Accepted);
            var operation = await WaitForOperation(client, status => status is "Succeeded" or "Failed");
            // The operation JSON is the failure message, so a failed run shows its details.
            Assert.True((string)operation["status"]! == "Succeeded", operation.ToJsonString());
            Assert.All(operation["result"]!["targets"]!.AsArray(), t => Assert.Equal("Online", (string)t!["status"]!));

            foreach (var (name, pipeline) in new[] { ("runner-a", PipelineA), ("runner-b", PipelineB) })
            {
                var runner = await Runner(client, name);
                Assert.True((bool)runner!["online"]!);
                // Each runner is registered with exactly its own target's allowed pipeline.
                Assert.Equal([pipeline.ToString()], runner["allowedPipelineIds"]!.AsArray().Select(id => (string)id!));
            }

            // The target label tier=build surfaces as the runner capability "label:tier".
            Assert.Equal("build", (string)(await Runner(client, "runner-a"))!["capabilities"]!["label:tier"]!);
        }
        finally
        {
            // Disposing a Process does not stop it, so the script and any children are killed
            // explicitly even when an assertion fails.
            standIn.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public async Task TopologyPinningAndOfflineProvisionerRulesAreEnforced()
    {
        using var app = new DeployCenterApp(Settings());
        var client = app.CreateClient();
        // An allowlist that leaves out vm-b is refused, and so is an empty allowlist.
        await client.Put($"{Base}/configuration", Topology("mac-host", 0, "vm-a"), HttpStatusCode.BadRequest);
        await client.Put($"{Base}/configuration", Topology("mac-host", 0), HttpStatusCode.BadRequest);
        // Refused with 400: this body has no expectedRevision and gives its one target no allowed
        // pipelines.
        await client.Put($"{Base}/configuration", new
        {
            remoteProvisionerName = "mac-host", allowedRemoteVmNames = new[] { "vm-a" },
            targets = new[] { new { vmName = "vm-a", runnerName = "runner-a", operatingSystem = "linux", allowedPipelineIds = Array.Empty<Guid>() } },
        }, HttpStatusCode.BadRequest);

        await client.Put($"{Base}/configuration", Topology("mac-host", 0, "vm-a", "vm-b"));
        // The first save moved the revision from 0 to 1, so repeating expectedRevision 0 is now
        // stale and gets 409.
        await client.Put($"{Base}/configuration", Topology("mac-host", 0, "vm-a", "vm-b"), HttpStatusCode.Conflict);
        var configuration = await client.Get($"{Base}/configuration");
        Assert.Equal(1, (long)configuration["revision"]!);
        // The stored operating system is normalised to lower case, "Linux" becoming "linux".
        Assert.Equal("linux", (string)configuration["targets"]![0]!["operatingSystem"]!);

        var url = client.BaseAddress!.ToString().TrimEnd('/');
        // The same stale topologyRevision 0 is refused with 400 by plan but with 409 by run.
        await client.Post($"{Base}/parallels/plan", new { engineBaseUrl = url, hostBaseUrl = url, topologyRevision = 0 }, HttpStatusCode.BadRequest);
        await client.Post($"{Base}/parallels/run", new { engineBaseUrl = url, hostBaseUrl = url, topologyRevision = 0 }, HttpStatusCode.Conflict);
        await client.Post($"{Base}/parallels/plan", new { engineBaseUrl = url, hostBaseUrl = url, runnerNames = new[] { "nope" } }, HttpStatusCode.BadRequest);
        await client.Post($"{Base}/parallels/plan", new { engineBaseUrl = "ftp://x", hostBaseUrl = url }, HttpStatusCode.BadRequest);
        // runnerNames narrows the plan to the named targets; the Windows target's bootstrap file
        // is a .ps1 named after its runner.
        var plan = await client.Post($"{Base}/parallels/plan", new { engineBaseUrl = url, hostBaseUrl = url, runnerNames = new[] { "runner-b" } });
        Assert.Equal("runner-b-bootstrap.ps1", (string)Assert.Single(plan["targets"]!.AsArray())!["bootstrapFileName"]!);

        // "mac-host" never enrolled: the run fails before any registration token is issued.
        await client.Post($"{Base}/parallels/run", new { engineBaseUrl = url, hostBaseUrl = url }, HttpStatusCode.Accepted);
        var operation = await WaitForOperation(client, status => status is "Succeeded" or "Failed");
        Assert.Equal("Failed", (string)operation["status"]!);
        Assert.Equal(GenericFailure, (string)operation["error"]!);
        // No provisioning token was created, because the failure came before token issue.
        Assert.DoesNotContain((await client.Get("/api/manage/runner-tokens")).AsArray(), t => ((string)t!["name"]!).StartsWith("parallels-runner-provisioning-"));
    }

    [Fact]
    public async Task OperationInterruptedByRestartNeedsRecoveryAndResolveSettlesIt()
    {
        EnsureRunnerBundles();
        // A fresh directory per run, shared by both app instances below and deleted in the finally
        // block.
        var dataDirectory = Path.Combine(Path.GetTempPath(), "deploycenter-tests", Guid.NewGuid().ToString("N"));
        try
        {
            // Disposing this instance at the end of the using block stands in for a host restart
            // while the operation is Running.
            using (var first = new DeployCenterApp(Settings(dataDirectory)))
            {
                var client = first.CreateClient();
                var url = client.BaseAddress!.ToString().TrimEnd('/');
                await client.Put($"{Base}/configuration", Topology("mac-host", 0, "vm-a", "vm-b"));
                // An enrolled provisioner that never claims: the operation waits on its durable lease.
                await client.Post("/api/runner/register", new
                {
                    registrationToken = await CreateProvisionerToken(client), name = "mac-host",
                    capabilities = new Dictionary<string, string> { ["provisioning.protocol"] = "4" },
                }, HttpStatusCode.Created);
                await client.Post($"{Base}/parallels/run", new { engineBaseUrl = url, hostBaseUrl = url }, HttpStatusCode.Accepted);
                await WaitForOperation(client, status => status == "Running");
                await Task.Delay(500);
            }

            using var second = new DeployCenterApp(Settings(dataDirectory));
            var restarted = second.CreateClient();
            // The second instance over the same directory reports the interrupted operation as
            // RecoveryRequired.
            var interrupted = await WaitForOperation(restarted, status => status == "RecoveryRequired");
            var id = (string)interrupted["id"]!;
            // Starting a run while recovery is pending returns the existing operation, with the
            // same id, instead of creating a new one, even with unreachable URLs.
            var runAgain = await restarted.Post($"{Base}/parallels/run", new { engineBaseUrl = "http://127.0.0.1:1", hostBaseUrl = "http://127.0.0.1:1" }, HttpStatusCode.Accepted);
            Assert.Equal(id, (string)runAgain["id"]!);

            var resolve = $"{Base}/parallels/operations/{id}/resolve";
            // Resolving requires confirmVmState true: false gives 400, true settles the operation
            // as Failed, and a second resolve gives 409.
            await restarted.Post(resolve, new { confirmVmState = false }, HttpStatusCode.BadRequest);
            Assert.Equal("Failed", (string)(await restarted.Post(resolve, new { confirmVmState = true }))["status"]!);
            await restarted.Post(resolve, new { confirmVmState = true }, HttpStatusCode.Conflict);
            var tokens = (await restarted.Get("/api/manage/runner-tokens")).AsArray()
                .Where(t => ((string)t!["name"]!).StartsWith("parallels-runner-provisioning-")).ToList();
            // Two provisioning tokens were issued, one per target, and resolving revoked both.
            Assert.Equal(2, tokens.Count);
            Assert.All(tokens, t => Assert.NotNull(t!["revokedAt"]));
        }
        finally
        {
            // IOException during cleanup is ignored so a lingering file can't fail a test that
            // otherwise passed.
            try { Directory.Delete(dataDirectory, recursive: true); } catch (IOException) { }
        }
    }

    private static async Task<string> CreateProvisionerToken(HttpClient client) =>
        (string)(await client.Post("/api/manage/runner-tokens", new { name = "mac-host enrolment", role = "provisioner" }))["plainToken"]!;

    private static async Task<JsonNode?> Runner(HttpClient client, string name) =>
        (await client.Get("/api/manage/runners")).AsArray().FirstOrDefault(r => (string)r!["name"]! == name);

    private static async Task<JsonNode> WaitForOperation(HttpClient client, Func<string?, bool> done)
    {
        JsonNode operation = null!;
        await Until(async () =>
        {
            // Until any operation exists the endpoint answers something other than 200, which
            // simply counts as not done yet.
            var response = await client.GetAsync($"{Base}/parallels/operations/latest");
            if (response.StatusCode != HttpStatusCode.OK) return false;
            operation = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
            return done((string?)operation["status"]);
        }, "the provisioning operation");
        // Returns the last parsed operation, the one whose status satisfied done.
        return operation;
    }

    private static Process StartStandIn(string server, string token, string dataDirectory, params string[] vms)
    {
        var root = DeployCenterApp.RepositoryRoot;
        var info = new ProcessStartInfo("python3") { UseShellExecute = false };
        // ArgumentList passes each value as its own argument without shell quoting; each VM
        // becomes a "--vm name" pair after the fixed options.
        foreach (var argument in new[] { Path.Combine(root, "stubs", "parallels-provisioner", "provisioner.py"), "--server", server, "--name", "mac-host",
                     "--registration-token", token, "--state", Path.Combine(dataDirectory, "provisioner-state.json"), "--poll", "0.3" }
                 .Concat(vms.SelectMany(vm => new[] { "--vm", vm })))
        {
            info.ArgumentList.Add(argument);
        }

        return Process.Start(info)!;
    }

    /// <summary>The runner program is not in this repository: its packages come from the stand-in, as for a user (src/runner-bundles).</summary>
    private static void EnsureRunnerBundles()
    {
        // Requires python3 on the PATH; a non-zero exit fails the calling test before any app work
        // starts.
        var info = new ProcessStartInfo("python3") { UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(DeployCenterApp.RepositoryRoot, "stubs", "runner-bundles", "make-bundles.py"));
        using var process = Process.Start(info)!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }
}
