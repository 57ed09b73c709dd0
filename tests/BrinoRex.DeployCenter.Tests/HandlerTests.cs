/*
 * Exercises the deployment handlers by running each as a one-job pipeline through the API. It
 * checks the run's status, the joined step logs and the job error, plus the files or HTTP calls
 * the handler produced. The ftp and ssh tests first require the .ci/handler-services script to
 * have run once per process through the lazy Services flag. The svn and git tests build
 * repositories with shell commands in a per-instance temporary directory. The release strategy
 * tests point blue-green, canary and rollback steps at SlotService, a local HTTP listener that
 * records calls, and read back the pipeline's release state. The last test calls
 * JobScheduler.IsEligible directly with hand-built runners.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json.Nodes;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine.Scheduling;
using static BrinoRex.DeployCenter.Tests.TestApi;

namespace BrinoRex.DeployCenter.Tests;

/// <summary>
/// The file, shell and remote-target handlers and the release strategies, each through a pipeline run on the
/// embedded runner against a local service (sshd/vsftpd from .ci/handler-services, svn, git, stubs/docker, an HTTP listener).
/// </summary>
public class HandlerTests(DeployCenterApp app) : IClassFixture<DeployCenterApp>
{
    private readonly HttpClient client = app.CreateClient();
    /// <summary>
    /// A new temporary directory per test instance, and xUnit creates one instance per test, so
    /// files from different tests do not collide.
    /// </summary>
    private readonly string temp = Directory.CreateTempSubdirectory("handler-tests-").FullName;

    /// <summary>
    /// Runs the setup script the first time any test reads Value and caches whether it exited with
    /// 0; Lazy's default thread-safe mode runs it only once even when tests read it in parallel.
    /// </summary>
    private static readonly Lazy<bool> Services = new(() =>
    {
        using var setup = Process.Start("bash", [Path.Combine(DeployCenterApp.RepositoryRoot, ".ci", "handler-services")]);
        setup.WaitForExit();
        return setup.ExitCode == 0;
    });

    /// <summary>
    /// Configs are written as anonymous objects or dictionaries and serialized to the JSON string
    /// that a step stores.
    /// </summary>
    private static string Json(object config) => System.Text.Json.JsonSerializer.Serialize(config);

    /// <summary>Runs a one-job pipeline of the given steps; returns (status, all step logs, job error).</summary>
    private async Task<(string Status, string Log, string? Error)> Run(params (string Handler, object Config)[] steps)
    {
        // All given steps go into the pipeline's single job in the order given.
        var (_, _, pipelineId, _) = await Pipeline(client, steps.Select(s => (s.Handler, Json(s.Config))).ToArray());
        // Starts a run and returns its id with the finished details.
        var (_, details) = await Deploy(client, pipelineId);
        // The logs of all steps are joined with newlines so a test can search them together; a
        // null log joins as an empty string.
        return ((string)details["execution"]!["status"]!,
            string.Join("\n", details["steps"]!.AsArray().Select(s => (string?)s!["log"])),
            (string?)details["jobs"]![0]!["error"]);
    }

    private static Dictionary<string, object> Ssh(params (string Key, object Value)[] settings)
    {
        var config = new Dictionary<string, object> { ["host"] = "127.0.0.1", ["port"] = 2222, ["username"] = "dctest" };
        foreach (var (key, value) in settings) config[key] = value;
        return config;
    }

    [Fact]
    public async Task FsCopy_CopiesFolder_FailsOnMissingSource()
    {
        // The only file sits in a subfolder, so the copy must recurse and keep the relative path.
        Directory.CreateDirectory(Path.Combine(temp, "src", "sub"));
        File.WriteAllText(Path.Combine(temp, "src", "sub", "b.txt"), "bee");
        var (status, log, _) = await Run(("fs.copy", new { source = Path.Combine(temp, "src"), target = Path.Combine(temp, "dst") }));
        Assert.Equal("Succeeded", status);
        Assert.Contains("Copied 1 file(s)", log);
        Assert.Equal("bee", File.ReadAllText(Path.Combine(temp, "dst", "sub", "b.txt")));

        (status, _, var error) = await Run(("fs.copy", new { source = Path.Combine(temp, "nope"), target = Path.Combine(temp, "dst") }));
        // A missing source fails the step with an error saying it does not exist.
        Assert.Equal(("Failed", true), (status, error!.Contains("does not exist")));
    }

    [Fact]
    public async Task FtpUpload_UploadsToVsftpd_FailsOnMissingDirectory()
    {
        // Requires the setup script to have succeeded before the handler is run.
        Assert.True(Services.Value);
        // A unique file name per run, so files left in the upload folder by earlier runs cannot
        // satisfy the check.
        var name = $"ftp-{Guid.NewGuid():N}.txt";
        File.WriteAllText(Path.Combine(temp, name), "ftp payload");
        // The password is a secret placeholder that the app resolves; only the remote directory
        // differs between the two runs.
        object Config(string dir) => new { host = "127.0.0.1", port = 2121, username = "dctest", password = "{{ secret:DEPLOY_PASSWORD }}", source = Path.Combine(temp, name), remoteDirectory = dir };
        var (status, log, _) = await Run(("ftp.upload", Config("/home/dctest/upload")));
        Assert.Equal("Succeeded", status);
        Assert.Contains($"Uploaded {name} to /home/dctest/upload/{name}", log);
        // The server runs on this machine, so the uploaded file is read back directly from the
        // local disk.
        Assert.Equal("ftp payload", File.ReadAllText($"/home/dctest/upload/{name}"));

        (status, _, var error) = await Run(("ftp.upload", Config("/home/dctest/no-such-dir")));
        Assert.Equal("Failed", status);
        // A missing remote directory fails the step instead of being created.
        Assert.Contains("remote directory '/home/dctest/no-such-dir' does not exist", error);
    }

    [Fact]
    public async Task SshExec_RunsCommandWithPassword_FailsOnWrongPassword()
    {
        Assert.True(Services.Value);
        // $(whoami) is expanded by the remote shell, so the log shows the login user.
        var (status, log, _) = await Run(("ssh.exec", Ssh(("password", "{{ secret:DEPLOY_PASSWORD }}"), ("command", "echo hello from $(whoami)"))));
        Assert.Equal("Succeeded", status);
        Assert.Contains("hello from dctest", log);

        (status, _, var error) = await Run(("ssh.exec", Ssh(("password", "wrong"), ("command", "true"))));
        // A wrong password fails with the connection target and the server's Permission denied
        // reply in the job error.
        Assert.Equal("Failed", status);
        Assert.Contains("cannot connect to dctest@127.0.0.1:2222", error);
        Assert.Contains("Permission denied", error);
    }

    [Fact]
    public async Task SshScp_CopiesFileWithKey_FailsOnMissingRemoteFolder()
    {
        Assert.True(Services.Value);
        File.WriteAllText(Path.Combine(temp, "scp.txt"), "over scp");
        // Key-based login: the private key content is read from disk and passed inline as
        // privateKey, with no password.
        var key = File.ReadAllText("/var/lib/dctest/id_ed25519");
        // A unique remote path so an earlier run's file cannot make the check pass.
        var target = $"/home/dctest/scp-{Guid.NewGuid():N}.txt";
        var (status, log, _) = await Run(("ssh.scp", Ssh(("privateKey", key), ("source", Path.Combine(temp, "scp.txt")), ("target", target))));
        Assert.Equal("Succeeded", status);
        Assert.Contains($"to 127.0.0.1:{target}", log);
        Assert.Equal("over scp", File.ReadAllText(target));

        (status, _, _) = await Run(("ssh.scp", Ssh(("privateKey", key), ("source", Path.Combine(temp, "scp.txt")), ("target", "/no/such/dir/x.txt"))));
        // Copying into a directory that does not exist on the remote host fails the step.
        Assert.Equal("Failed", status);
    }

    private static void Sh(string script, string dir)
    {
        // bash -e stops at the first failing command and the exit code is asserted, so broken
        // setup fails the test before any handler runs.
        using var p = Process.Start(new ProcessStartInfo("bash", ["-ec", script]) { WorkingDirectory = dir })!;
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    [Fact]
    public async Task SvnCheckout_ChecksOutLocalRepository_FailsOnUnknownUrl()
    {
        Sh("""
           svnadmin create repo && mkdir -p imp && echo from-svn > imp/readme.txt && svn import -q -m init imp file://$PWD/repo/trunk
           svn copy -q -m branch file://$PWD/repo/trunk file://$PWD/repo/b && svn co -q file://$PWD/repo/b bco
           echo from-branch > bco/readme.txt && svn ci -q -m b bco
           """, temp);
        var co = Path.Combine(temp, "co");
        var (status, log, _) = await Run(
            ("svn.checkout", new { url = $"file://{temp}/repo/trunk", target = co, username = "deploy", password = "svn-pw-7731" }),
            ("local.shell", new { script = $"cat {co}/readme.txt" }));
        Assert.Equal("Succeeded", status);
        // The checkout reports the repository's head revision, 3, although trunk last changed in
        // revision 1.
        Assert.Contains("Checked out revision 3.", log);
        Assert.Contains("from-svn", log);
        // The password given in the config must not show up in any step log.
        Assert.DoesNotContain("svn-pw-7731", log);

        // A working copy already in the target is switched to the configured url.
        (status, _, _) = await Run(("svn.checkout", new { url = $"file://{temp}/repo/b", target = co }));
        // After the switch, readme.txt holds the content committed on the branch in revision 3.
        Assert.Equal(("Succeeded", "from-branch\n"), (status, File.ReadAllText(Path.Combine(co, "readme.txt"))));

        (status, _, var error) = await Run(("svn.checkout", new { url = $"file://{temp}/missing-repo" }));
        Assert.Equal("Failed", status);
        Assert.Contains("checkout of file://", error);
    }

    [Fact]
    public async Task GitCheckout_ClonesBranch_FailsOnUnknownBranch()
    {
        // A bare origin gets a release branch holding app.txt; update-server-info writes the info
        // files git needs to fetch over plain HTTP, used further down.
        Sh("""
           git init -q --bare origin.git && git init -q work && cd work
           git -c user.name=t -c user.email=t@t commit -q --allow-empty -m init
           git checkout -q -b release && echo on-release > app.txt && git add app.txt
           git -c user.name=t -c user.email=t@t commit -q -m release && git push -q ../origin.git release
           git -C ../origin.git update-server-info
           """, temp);
        // The relative target src is read by the next shell step as src/app.txt, so both steps
        // resolve it from the same working directory.
        var (status, log, _) = await Run(
            ("git.checkout", new { repository = $"{temp}/origin.git", branch = "release", target = "src" }),
            ("local.shell", new { script = "cat src/app.txt" }));
        Assert.Equal("Succeeded", status);
        Assert.Contains("Checked out ", log);
        Assert.Contains("on-release", log);

        (status, log, var error) = await Run(("git.checkout", new { repository = $"{temp}/origin.git", branch = "nope" }));
        Assert.Equal("Failed", status);
        Assert.Contains("at 'nope' failed", error);
        // An unknown branch fails: the job error names it, and git's own not found message goes to
        // the step log.
        Assert.Contains("nope not found", log);

        // Over http the credentials reach git by its credential helper: neither its arguments nor the clone's config hold them.
        using var http = new HttpListener();
        var url = $"http://127.0.0.1:{FreePort()}/";
        http.Prefixes.Add(url);
        http.Start();
        // A minimal file server over temp: a request without the expected Basic header gets 401
        // with a challenge, which makes git ask for credentials; otherwise the file is served or
        // 404 is returned.
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var context = await http.GetContextAsync();
                var file = Path.Combine(temp, context.Request.Url!.AbsolutePath.TrimStart('/'));
                // The expected header is Basic plus the base64 of user:password, built from the
                // same literals the step config passes.
                if (context.Request.Headers["Authorization"] != "Basic " + Convert.ToBase64String("git:git-pw-5521"u8.ToArray()))
                    (context.Response.StatusCode, context.Response.Headers["WWW-Authenticate"]) = (401, "Basic realm=\"git\"");
                else if (File.Exists(file)) await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
        var clone = Path.Combine(temp, "over-http");
        (status, log, _) = await Run(("git.checkout", new { repository = url + "origin.git", branch = "release", target = clone, username = "git", password = "git-pw-5521" }));
        Assert.Equal(("Succeeded", "on-release\n"), (status, File.ReadAllText(Path.Combine(clone, "app.txt"))));
        // The password literal must be absent from both the step log and the clone's .git/config.
        Assert.DoesNotContain("git-pw-5521", log + File.ReadAllText(Path.Combine(clone, ".git", "config")));
    }

    [Fact]
    public async Task DockerRun_RunsThroughStandIn_FailsOnNonZeroExit()
    {
        // The docker path is a script under stubs/docker; DOCKER_STUB_STATE is set for the whole
        // process, so the step's child process inherits it and records its runs under temp.
        var docker = Path.Combine(DeployCenterApp.RepositoryRoot, "stubs", "docker", "docker");
        Environment.SetEnvironmentVariable("DOCKER_STUB_STATE", Path.Combine(temp, "docker-state"));
        // env sets GREETING inside the container and command is passed as an argument array, so
        // the container's sh expands it.
        var (status, log, _) = await Run(("docker.run", new { dockerPath = docker, image = "alpine:3", env = new { GREETING = "hi" }, command = new[] { "sh", "-c", "echo $GREETING from container" } }));
        Assert.Equal("Succeeded", status);
        Assert.Contains("hi from container", log);
        // The recorded runs file names the image that was run.
        Assert.Contains("alpine:3", File.ReadAllText(Path.Combine(temp, "docker-state", "runs")));

        // A string command is split into its words (ls exits 2; the unsplit line would be exit 127).
        (status, _, var error) = await Run(("docker.run", new { dockerPath = docker, image = "alpine:3", command = "ls /no-such-dir" }));
        // The job error quotes the image and the container's exit code.
        Assert.Equal(("Failed", "docker.run: container alpine:3 exited with code 2."), (status, error));
    }

    // ---- release strategies ----

    /// <summary>Local HTTP endpoint standing for the deployed service: records calls; /check fails from FailFromPercent on.</summary>
    private sealed class SlotService : IDisposable
    {
        private readonly HttpListener listener = new();
        /// <summary>
        /// A free port is chosen at construction; Url has no trailing slash, so callers append the
        /// path.
        /// </summary>
        public string Url { get; } = $"http://127.0.0.1:{FreePort()}";
        public List<string> Calls { get; } = [];
        /// <summary>
        /// With int.MaxValue, /check never fails until a test lowers the threshold.
        /// </summary>
        public int FailFromPercent { get; set; } = int.MaxValue;

        /// <summary>
        /// Starts listening at once and serves a loop on a background task: each request is
        /// recorded as method plus path and query, /check answers 503 when its percent is at or
        /// above FailFromPercent, and every other request answers 200.
        /// </summary>
        public SlotService()
        {
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    // The loop runs on another thread than the test, so additions to Calls are
                    // made under its lock.
                    lock (Calls) Calls.Add($"{context.Request.HttpMethod} {context.Request.Url!.PathAndQuery}");
                    // A missing or non-numeric percent counts as 0.
                    var percent = int.TryParse(context.Request.QueryString["percent"], out var p) ? p : 0;
                    context.Response.StatusCode = context.Request.Url.AbsolutePath == "/check" && percent >= FailFromPercent ? 503 : 200;
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// Closing the listener stops it, which ends the request loop.
        /// </summary>
        public void Dispose() => listener.Close();
    }

    private async Task<JsonNode?> ReleaseState(string pipelineId)
    {
        using var response = await client.GetAsync($"/api/manage/pipelines/{pipelineId}/release-state");
        // 204 No Content means the pipeline has no release state yet and maps to null; otherwise
        // the body is parsed.
        return response.StatusCode == HttpStatusCode.NoContent ? null : JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task BlueGreen_DeploysToInactiveSlot_AndSwapsSlotsOnEachRun()
    {
        using var service = new SlotService();
        // Each url's {slot} is replaced with the slot being released.
        var config = Json(new { deployUrl = service.Url + "/deploy?slot={slot}", healthUrl = service.Url + "/health?slot={slot}", switchUrl = service.Url + "/switch?slot={slot}" });
        var (_, _, pipelineId, _) = await Pipeline(client, ("strategy.blue-green", config));
        // There is no release state before the first run.
        Assert.Null(await ReleaseState(pipelineId));

        var (first, _) = await Deploy(client, pipelineId);
        var state = await ReleaseState(pipelineId);
        // The first run releases to blue and makes it active, with an empty previous slot.
        Assert.Equal(("blue", "", first), ((string)state!["activeSlot"]!, (string)state["previousSlot"]!, (string)state["lastSuccessfulExecutionId"]!));
        var (second, details) = await Deploy(client, pipelineId);
        Assert.Equal("Succeeded", (string)details["execution"]!["status"]!);
        state = await ReleaseState(pipelineId);
        // The second run targets the inactive slot, green, and blue becomes the previous slot.
        Assert.Equal(("green", "blue", second), ((string)state!["activeSlot"]!, (string)state["previousSlot"]!, (string)state["lastSuccessfulExecutionId"]!));
        // Each run calls deploy, health and switch in that order, all for the same slot.
        Assert.Equal(["POST /deploy?slot=blue", "GET /health?slot=blue", "POST /switch?slot=blue", "POST /deploy?slot=green", "GET /health?slot=green", "POST /switch?slot=green"], service.Calls);
    }

    [Fact]
    public async Task Canary_MovesThroughStagesAndPromotes_StopsWhenTheCheckFails()
    {
        using var service = new SlotService();
        // Traffic moves in three stages, each followed by a check at that stage's percent.
        var config = Json(new { stages = new[] { 25, 50, 100 }, checkRetries = 1, trafficUrl = service.Url + "/traffic?slot={slot}&percent={percent}", checkUrl = service.Url + "/check?slot={slot}&percent={percent}" });
        var (_, _, pipelineId, _) = await Pipeline(client, ("strategy.canary", config));
        var (first, details) = await Deploy(client, pipelineId);
        Assert.Equal("Succeeded", (string)details["execution"]!["status"]!);
        // Each stage's check is called once, with its percent, in stage order.
        Assert.Equal(["25", "50", "100"], service.Calls.Where(c => c.StartsWith("GET /check")).Select(c => c.Split("percent=")[1]));
        // A fully promoted canary becomes the active slot, which is blue on the first release.
        Assert.Equal("blue", (string)(await ReleaseState(pipelineId))!["activeSlot"]!);

        // From here on, checks at 50% or more answer 503, so the 25% stage still passes.
        service.FailFromPercent = 50;
        service.Calls.Clear();
        (_, details) = await Deploy(client, pipelineId);
        Assert.Equal("Failed", (string)details["execution"]!["status"]!);
        Assert.Contains("stage 50% on 'green' failed", (string)details["jobs"]![0]!["error"]!);
        // After the failing stage, the last call sets green's traffic back to 0.
        Assert.Equal("POST /traffic?slot=green&percent=0", service.Calls[^1]);
        var state = await ReleaseState(pipelineId);
        // The failed canary leaves the state as it was: blue stays active and the first run stays
        // the last successful one.
        Assert.Equal(("blue", first), ((string)state!["activeSlot"]!, (string)state["lastSuccessfulExecutionId"]!));
    }

    [Fact]
    public async Task Rollback_ReturnsToPreviousSlot_FailsWithoutRelease()
    {
        using var service = new SlotService();
        var switchOnly = Json(new { switchUrl = service.Url + "/switch?slot={slot}" });
        // Two blue-green switches then a rollback in one run: to blue, to green, then back to
        // blue.
        var (_, _, pipelineId, _) = await Pipeline(client, ("strategy.blue-green", switchOnly), ("strategy.blue-green", switchOnly), ("strategy.rollback", switchOnly));
        var (id, details) = await Deploy(client, pipelineId);
        Assert.Equal("Succeeded", (string)details["execution"]!["status"]!);
        var state = await ReleaseState(pipelineId);
        // After the rollback, blue is active, green is previous, and this run counts as the last
        // successful one.
        Assert.Equal(("blue", "green", id), ((string)state!["activeSlot"]!, (string)state["previousSlot"]!, (string)state["lastSuccessfulExecutionId"]!));
        Assert.Equal("POST /switch?slot=blue", service.Calls[^1]);

        var (status, _, error) = await Run(("strategy.rollback", new { }));
        // A new pipeline holding only a rollback step has no release state, so the rollback fails.
        Assert.Equal(("Failed", true), (status, error!.Contains("no previous slot")));
    }

    [Fact]
    public void StrategySteps_AreNeverEligibleForRemoteRunners()
    {
        // IsEligible is static, so eligibility is checked without the app or any stored run.
        var job = new DeploymentJobExecution { Id = Guid.NewGuid(), JobKey = "default" };
        PipelineStep[] steps = [new() { HandlerType = "strategy.canary", HandlerConfigJson = "{}" }];
        // The two runners both have empty pipeline allow-lists and differ only in their label.
        var remote = new RunnerIdentity(Guid.NewGuid(), "remote-1", new Dictionary<string, string> { ["label:remote"] = "true" }, [], true, null);
        var embedded = new RunnerIdentity(Guid.NewGuid(), "embedded", new Dictionary<string, string> { ["label:embedded"] = "true" }, [], true, null);
        Assert.False(JobScheduler.IsEligible(remote, job, steps));
        Assert.True(JobScheduler.IsEligible(embedded, job, steps));
        // A job of plain mock steps is still eligible for the remote runner, so the strategy step
        // alone decides the result above.
        Assert.True(JobScheduler.IsEligible(remote, job, [new() { HandlerType = "mock" }]));
    }
}
