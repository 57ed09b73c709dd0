using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace BrinoRex.DeployCenter.Tests;

/// <summary>Job 17: runner provisioning on Parallels VMs through the remote provisioner stand-in.</summary>
public sealed class ProvisioningTests
{
    private const string Base = "/api/manage/runner-provisioning";
    private const string GenericFailure = "Runner provisioning failed. Review the secured Admin host log and retry after correcting the target.";
    private static readonly Guid PipelineA = Guid.NewGuid(), PipelineB = Guid.NewGuid();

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
        EnsureRunnerBundles();
        using var app = new DeployCenterApp(Settings());
        var client = app.CreateClient();
        var baseUrl = client.BaseAddress!.ToString().TrimEnd('/');
        var put = await client.PutAsJsonAsync($"{Base}/configuration", Topology("mac-host", 0, "vm-a", "vm-b"));
        Assert.Equal(HttpStatusCode.OK, put.StatusCode);

        var token = await CreateProvisionerTokenAsync(client);
        using var standIn = StartStandIn(baseUrl, token, app.DataDirectory, "vm-a", "vm-b");
        try
        {
            await WaitForAsync(async () => (await RunnerAsync(client, "mac-host"))?.GetProperty("online").GetBoolean() == true);

            var plan = await ReadAsync(await client.PostAsJsonAsync($"{Base}/parallels/plan", new { engineBaseUrl = baseUrl, hostBaseUrl = baseUrl }));
            Assert.Equal("remote", plan.GetProperty("executionMode").GetString());
            var planned = plan.GetProperty("targets").EnumerateArray().ToList();
            Assert.Equal(["linux-arm64.tar.gz", "win-arm64.zip"], planned.Select(t => t.GetProperty("packageFileName").GetString()));
            Assert.All(planned, t => Assert.Contains(t.GetProperty("commands").EnumerateArray(), c => c.GetString()!.Contains(" exec ")));

            var run = await client.PostAsJsonAsync($"{Base}/parallels/run", new { engineBaseUrl = baseUrl, hostBaseUrl = baseUrl });
            Assert.Equal(HttpStatusCode.Accepted, run.StatusCode);
            var operation = await WaitForOperationAsync(client, status => status is "Succeeded" or "Failed");
            Assert.True(operation.GetProperty("status").GetString() == "Succeeded", operation.ToString());
            Assert.All(operation.GetProperty("result").GetProperty("targets").EnumerateArray(), t => Assert.Equal("Online", t.GetProperty("status").GetString()));

            foreach (var (name, pipeline) in new[] { ("runner-a", PipelineA), ("runner-b", PipelineB) })
            {
                var runner = await RunnerAsync(client, name);
                Assert.True(runner?.GetProperty("online").GetBoolean());
                Assert.Equal([pipeline], runner!.Value.GetProperty("allowedPipelineIds").Deserialize<Guid[]>()!);
            }

            Assert.Equal("build", (await RunnerAsync(client, "runner-a"))!.Value.GetProperty("capabilities").GetProperty("label:tier").GetString());
        }
        finally
        {
            standIn.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public async Task TopologyPinningAndOfflineProvisionerRulesAreEnforced()
    {
        using var app = new DeployCenterApp(Settings());
        var client = app.CreateClient();
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync($"{Base}/configuration", Topology("mac-host", 0, "vm-a"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync($"{Base}/configuration", Topology("mac-host", 0))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync($"{Base}/configuration", new
        {
            remoteProvisionerName = "mac-host", allowedRemoteVmNames = new[] { "vm-a" },
            targets = new[] { new { vmName = "vm-a", runnerName = "runner-a", operatingSystem = "linux", allowedPipelineIds = Array.Empty<Guid>() } },
        })).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"{Base}/configuration", Topology("mac-host", 0, "vm-a", "vm-b"))).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await client.PutAsJsonAsync($"{Base}/configuration", Topology("mac-host", 0, "vm-a", "vm-b"))).StatusCode);
        var configuration = await ReadAsync(await client.GetAsync($"{Base}/configuration"));
        Assert.Equal(1, configuration.GetProperty("revision").GetInt64());
        Assert.Equal("linux", configuration.GetProperty("targets")[0].GetProperty("operatingSystem").GetString());

        var url = client.BaseAddress!.ToString().TrimEnd('/');
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"{Base}/parallels/plan", new { engineBaseUrl = url, hostBaseUrl = url, topologyRevision = 0 })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync($"{Base}/parallels/run", new { engineBaseUrl = url, hostBaseUrl = url, topologyRevision = 0 })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"{Base}/parallels/plan", new { engineBaseUrl = url, hostBaseUrl = url, runnerNames = new[] { "nope" } })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"{Base}/parallels/plan", new { engineBaseUrl = "ftp://x", hostBaseUrl = url })).StatusCode);
        var plan = await ReadAsync(await client.PostAsJsonAsync($"{Base}/parallels/plan", new { engineBaseUrl = url, hostBaseUrl = url, runnerNames = new[] { "runner-b" } }));
        Assert.Equal("runner-b-bootstrap.ps1", Assert.Single(plan.GetProperty("targets").EnumerateArray()).GetProperty("bootstrapFileName").GetString());

        // "mac-host" never enrolled: the run fails before any registration token is issued.
        Assert.Equal(HttpStatusCode.Accepted, (await client.PostAsJsonAsync($"{Base}/parallels/run", new { engineBaseUrl = url, hostBaseUrl = url })).StatusCode);
        var operation = await WaitForOperationAsync(client, status => status is "Succeeded" or "Failed");
        Assert.Equal("Failed", operation.GetProperty("status").GetString());
        Assert.Equal(GenericFailure, operation.GetProperty("error").GetString());
        var tokens = await ReadAsync(await client.GetAsync("/api/manage/runner-tokens"));
        Assert.DoesNotContain(tokens.EnumerateArray(), t => t.GetProperty("name").GetString()!.StartsWith("parallels-runner-provisioning-"));
    }

    [Fact]
    public async Task OperationInterruptedByRestartNeedsRecoveryAndResolveSettlesIt()
    {
        EnsureRunnerBundles();
        var dataDirectory = Path.Combine(Path.GetTempPath(), "deploycenter-tests", Guid.NewGuid().ToString("N"));
        try
        {
            using (var first = new DeployCenterApp(Settings(dataDirectory)))
            {
                var client = first.CreateClient();
                var url = client.BaseAddress!.ToString().TrimEnd('/');
                await client.PutAsJsonAsync($"{Base}/configuration", Topology("mac-host", 0, "vm-a", "vm-b"));
                // An enrolled provisioner that never claims: the operation waits on its durable lease.
                var register = await client.PostAsJsonAsync("/api/runner/register", new
                {
                    registrationToken = await CreateProvisionerTokenAsync(client), name = "mac-host",
                    capabilities = new Dictionary<string, string> { ["provisioning.protocol"] = "4" },
                });
                Assert.Equal(HttpStatusCode.Created, register.StatusCode);
                await client.PostAsJsonAsync($"{Base}/parallels/run", new { engineBaseUrl = url, hostBaseUrl = url });
                await WaitForOperationAsync(client, status => status == "Running");
                await Task.Delay(500);
            }

            using var second = new DeployCenterApp(Settings(dataDirectory));
            var restarted = second.CreateClient();
            var interrupted = await WaitForOperationAsync(restarted, status => status == "RecoveryRequired");
            var id = interrupted.GetProperty("id").GetGuid();
            var runAgain = await ReadAsync(await restarted.PostAsJsonAsync($"{Base}/parallels/run", new { engineBaseUrl = "http://127.0.0.1:1", hostBaseUrl = "http://127.0.0.1:1" }));
            Assert.Equal(id, runAgain.GetProperty("id").GetGuid());

            var resolve = $"{Base}/parallels/operations/{id}/resolve";
            Assert.Equal(HttpStatusCode.BadRequest, (await restarted.PostAsJsonAsync(resolve, new { confirmVmState = false })).StatusCode);
            var resolved = await ReadAsync(await restarted.PostAsJsonAsync(resolve, new { confirmVmState = true }));
            Assert.Equal("Failed", resolved.GetProperty("status").GetString());
            Assert.Equal(HttpStatusCode.Conflict, (await restarted.PostAsJsonAsync(resolve, new { confirmVmState = true })).StatusCode);
            var tokens = (await ReadAsync(await restarted.GetAsync("/api/manage/runner-tokens"))).EnumerateArray()
                .Where(t => t.GetProperty("name").GetString()!.StartsWith("parallels-runner-provisioning-")).ToList();
            Assert.Equal(2, tokens.Count);
            Assert.All(tokens, t => Assert.NotEqual(JsonValueKind.Null, t.GetProperty("revokedAt").ValueKind));
        }
        finally
        {
            try { Directory.Delete(dataDirectory, recursive: true); } catch (IOException) { }
        }
    }

    private static async Task<string> CreateProvisionerTokenAsync(HttpClient client)
    {
        var created = await ReadAsync(await client.PostAsJsonAsync("/api/manage/runner-tokens", new { name = "mac-host enrolment", role = "provisioner" }));
        return created.GetProperty("plainToken").GetString()!;
    }

    private static async Task<JsonElement?> RunnerAsync(HttpClient client, string name) =>
        (await ReadAsync(await client.GetAsync("/api/manage/runners"))).EnumerateArray()
            .Select(r => (JsonElement?)r).FirstOrDefault(r => r!.Value.GetProperty("name").GetString() == name);

    private static async Task<JsonElement> WaitForOperationAsync(HttpClient client, Func<string?, bool> done)
    {
        JsonElement operation = default;
        await WaitForAsync(async () =>
        {
            var response = await client.GetAsync($"{Base}/parallels/operations/latest");
            if (response.StatusCode != HttpStatusCode.OK) return false;
            operation = await ReadAsync(response);
            return done(operation.GetProperty("status").GetString());
        });
        return operation;
    }

    private static async Task WaitForAsync(Func<Task<bool>> condition)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(60); !await condition(); await Task.Delay(250))
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the provisioning state.");
        }
    }

    private static async Task<JsonElement> ReadAsync(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {body}");
        return JsonDocument.Parse(body).RootElement.Clone();
    }

    private static Process StartStandIn(string server, string token, string dataDirectory, params string[] vms)
    {
        var root = RepositoryRoot();
        var info = new ProcessStartInfo("python3") { UseShellExecute = false };
        foreach (var argument in new[] { Path.Combine(root, "stubs", "parallels-provisioner", "provisioner.py"), "--server", server, "--name", "mac-host",
                     "--registration-token", token, "--state", Path.Combine(dataDirectory, "provisioner-state.json"), "--poll", "0.3" }
                 .Concat(vms.SelectMany(vm => new[] { "--vm", vm })))
        {
            info.ArgumentList.Add(argument);
        }

        return Process.Start(info)!;
    }

    private static string RepositoryRoot([CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));

    /// <summary>The runner program is not in this repository: the package step takes plain bundle files.</summary>
    private static void EnsureRunnerBundles()
    {
        var directory = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "runner-bundles")).FullName;
        var tarPath = Path.Combine(directory, "linux-arm64.tar.gz");
        if (!File.Exists(tarPath))
        {
            var temporary = tarPath + Guid.NewGuid().ToString("N");
            using (var gzip = new GZipStream(File.Create(temporary), CompressionLevel.Fastest))
            using (var tar = new TarWriter(gzip))
            {
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "README") { DataStream = new MemoryStream("runner bundle"u8.ToArray()) });
            }

            File.Move(temporary, tarPath, overwrite: true);
        }

        var zipPath = Path.Combine(directory, "win-arm64.zip");
        if (!File.Exists(zipPath))
        {
            var temporary = zipPath + Guid.NewGuid().ToString("N");
            using (var zip = ZipFile.Open(temporary, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("README").Open()))
            {
                writer.Write("runner bundle");
            }

            File.Move(temporary, zipPath, overwrite: true);
        }
    }
}
