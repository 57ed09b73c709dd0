using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Program = BrinoRex.DeployCenter.Web.Program;

namespace BrinoRex.DeployCenter.Tests;

/// <summary>
/// The real DeployCenter program (<c>Program.Main</c>) served by Kestrel on 127.0.0.1 (free port), Development environment,
/// a fresh temp data directory (<c>DeployCenter:DataDirectory</c>, deleted on dispose) and background workers on.
/// Requests are genuine loopback requests, so the Development loopback rule of the cookie policies lets them through;
/// runner routes still need a real runner bearer token.
/// <list type="bullet">
/// <item>One app per test class: <c>public class FooTests(DeployCenterApp app) : IClassFixture&lt;DeployCenterApp&gt;</c>, then <c>app.CreateClient()</c>.</item>
/// <item>Own configuration (read by Program before Build): <c>using var app = new DeployCenterApp(new() { ["Section:Key"] = "value" });</c>,
/// optionally <c>environment: "Production"</c>;
/// <c>["DeployCenter:BackgroundWorkers"] = "false"</c> turns the hosted workers off. A start failure surfaces as the exception of the first <c>CreateClient</c>/<c>Services</c>.</item>
/// <item><c>app.CreateClient(allowAutoRedirect: false)</c> to see redirects; clients keep cookies. <c>app.Services</c>: the program's services.</item>
/// <item>Stand-ins: <c>using var stub = new Stub("bitbucket-server", args)</c> runs stubs/bitbucket-server/server.py; <c>stub.Url</c>.</item>
/// </list>
/// </summary>
public sealed class DeployCenterApp : WebApplicationFactory<Program>
{
    private readonly Dictionary<string, string?> settings;
    private readonly string environment;
    private readonly List<HttpClient> clients = [];

    /// <summary>
    /// Unique per instance, so apps never share a database.
    /// </summary>
    public string DataDirectory { get; } = Path.Combine(Path.GetTempPath(), "deploycenter-tests", Guid.NewGuid().ToString("N"));

    public DeployCenterApp() : this(null) { }

    // Internal: xunit wants a single public constructor on a class fixture.
    internal DeployCenterApp(Dictionary<string, string?>? settings, string environment = "Development")
    {
        // A copy, so the caller's dictionary is not changed. TryAdd lets the caller override the
        // data directory and the work root.
        this.settings = new(settings ?? []);
        this.settings.TryAdd("DeployCenter:DataDirectory", DataDirectory);
        this.settings.TryAdd("DeployCenter:EmbeddedRunner:WorkRoot", Path.Combine(DataDirectory, "work"));
        this.environment = environment;
        // Port 0: the OS picks the port, and ClientOptions.BaseAddress points at it.
        UseKestrel(0);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment(environment);
        foreach (var (key, value) in settings)
        {
            // Host settings are in place before Program reads its configuration.
            builder.UseSetting(key, value);
        }
    }

    /// <summary>
    /// Hides the base method, so every client is a plain loopback client that is disposed with the
    /// app.
    /// </summary>
    public new HttpClient CreateClient() => CreateClient(allowAutoRedirect: true);

    /// <summary>A plain HTTP client to the Kestrel server, with its own cookie container.</summary>
    public HttpClient CreateClient(bool allowAutoRedirect)
    {
        // The host starts on the first call, so a start failure throws here.
        StartServer();
        var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = allowAutoRedirect }) { BaseAddress = ClientOptions.BaseAddress };
        clients.Add(client);
        return client;
    }

    public static string RepositoryRoot { get; } = FindRepositoryRoot();

    /// <summary>
    /// Two folders up from this source file's compile-time path. This needs the sources present on
    /// disk when the tests run.
    /// </summary>
    private static string FindRepositoryRoot([CallerFilePath] string thisFile = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(thisFile)!, "..", ".."));

    protected override void Dispose(bool disposing)
    {
        // Clients go first, then the server, then the folder; a folder that cannot be deleted is
        // left in place.
        clients.ForEach(client => client.Dispose());
        base.Dispose(disposing);
        try { Directory.Delete(DataDirectory, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>A stand-in, stubs/&lt;name&gt;/server.py, run with python3 on a free port (the last word of its first output line); dispose kills it.</summary>
internal sealed class Stub : IDisposable
{
    private readonly Process process;
    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}";

    public Stub(string name, params string[] arguments)
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
        // The script path, then "--port 0", then the caller's arguments.
        foreach (var argument in new[] { Path.Combine(DeployCenterApp.RepositoryRoot, "stubs", name, "server.py"), "--port", "0" }.Concat(arguments))
            start.ArgumentList.Add(argument);
        process = Process.Start(start)!;
        // Blocks until the stub prints its first line. If it exits first, ReadLine gives null and
        // this throws.
        Port = int.Parse(process.StandardOutput.ReadLine()!.Split(' ')[^1]);
    }

    public void Dispose() { process.Kill(); process.Dispose(); }
}

/// <summary>Helpers the test classes share (<c>using static BrinoRex.DeployCenter.Tests.TestApi;</c>).</summary>
internal static class TestApi
{
    /// <summary>Sends <paramref name="body"/> (JSON, or raw bytes), asserts the status and returns the answer (JSON, else its text).</summary>
    internal static async Task<JsonNode> Send(HttpClient client, HttpMethod method, string url, object? body = null, HttpStatusCode expect = HttpStatusCode.OK)
    {
        using var request = new HttpRequestMessage(method, url)
        {
            Content = body switch { null => null, byte[] raw => new ByteArrayContent(raw), _ => JsonContent.Create(body) }
        };
        using var response = await client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == expect, $"{method} {url}: {(int)response.StatusCode} {text}");
        // An empty body becomes {}. Text starting with { or [ is parsed as JSON; anything else is
        // returned as a string value.
        return text.Length == 0 ? new JsonObject() : text[0] is '{' or '[' ? JsonNode.Parse(text)! : JsonValue.Create(text);
    }

    internal static Task<JsonNode> Get(this HttpClient client, string url, HttpStatusCode expect = HttpStatusCode.OK) => Send(client, HttpMethod.Get, url, null, expect);
    internal static Task<JsonNode> Post(this HttpClient client, string url, object? body = null, HttpStatusCode expect = HttpStatusCode.OK) => Send(client, HttpMethod.Post, url, body, expect);
    internal static Task<JsonNode> Put(this HttpClient client, string url, object? body, HttpStatusCode expect = HttpStatusCode.OK) => Send(client, HttpMethod.Put, url, body, expect);
    internal static Task<JsonNode> Delete(this HttpClient client, string url, HttpStatusCode expect = HttpStatusCode.OK) => Send(client, HttpMethod.Delete, url, null, expect);

    /// <summary>
    /// Eight hex digits from a new GUID.
    /// </summary>
    internal static string Unique(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Lowercase hex HMAC-SHA256 over the UTF-8 body, as the X-DeployCenter-Signature header
    /// expects.
    /// </summary>
    internal static string Hmac(string secret, string body) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(body)));

    internal static int FreePort()
    {
        // The listener closes on return, so the port is free but not reserved.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Polls <paramref name="condition"/> until it holds; fails after <paramref name="seconds"/>.</summary>
    internal static async Task Until(Func<Task<bool>> condition, string what, int seconds = 60)
    {
        // The condition is checked before the deadline, so one that holds at once never waits.
        // Otherwise it polls every 200 ms.
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); !await condition(); await Task.Delay(200))
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what);
    }

    /// <summary>A fresh project, its "prod" environment (the settings; secrets API_TOKEN and DEPLOY_PASSWORD) and an enabled pipeline
    /// with the given jobs and their steps in order; the job graph is put unless the only job is "default".</summary>
    internal static async Task<(string ProjectId, string EnvId, string PipelineId, string[] StepIds)> Pipeline(HttpClient client, string settingsJson,
        params (string Key, string[] DependsOn, object[] Inputs, (string Handler, string Config)[] Steps)[] jobs)
    {
        var key = Unique("p");
        var projectId = (string)(await Send(client, HttpMethod.Post, "/api/manage/projects", new { key, name = "Project " + key }))["id"]!;
        var envId = (string)(await Send(client, HttpMethod.Post, $"/api/manage/projects/{projectId}/environments",
            new { environmentName = "Prod", environmentKey = "prod", settingsJson }))["id"]!;
        // Every pipeline's environment gets these two secrets, so steps can reference them.
        await Send(client, HttpMethod.Put, $"/api/manage/environments/{envId}/secrets/API_TOKEN", new { value = "tok-9f8e7d6c" }, HttpStatusCode.NoContent);
        await Send(client, HttpMethod.Put, $"/api/manage/environments/{envId}/secrets/DEPLOY_PASSWORD", new { value = "dctest-pass" }, HttpStatusCode.NoContent);
        var pipelineId = (string)(await Send(client, HttpMethod.Post, $"/api/manage/projects/{projectId}/pipelines",
            new { key = "pl" + key, name = "Web", targetEnvironmentId = envId, isEnabled = true }))["id"]!;
        var assignments = new Dictionary<string, string>();
        var order = 0;
        foreach (var job in jobs)
            foreach (var (handler, config) in job.Steps)
            {
                // Numbering runs across all jobs (1..n), which keeps step names unique.
                order++;
                var step = await Send(client, HttpMethod.Post, $"/api/manage/pipelines/{pipelineId}/steps",
                    new { order, name = $"{job.Key}-{order}-{handler}", handlerType = handler, handlerConfigJson = config });
                assignments[(string)step["id"]!] = job.Key;
            }
        // A lone "default" job skips the graph, leaving its steps to the server's default job. An
        // empty jobs array throws here.
        if (jobs.Length > 1 || jobs[0].Key != "default")
            await Send(client, HttpMethod.Put, $"/api/manage/pipelines/{pipelineId}/graph", new
            {
                jobs = jobs.Select((j, i) => new { key = j.Key, name = j.Key, order = i + 1, dependsOn = j.DependsOn, requirements = Array.Empty<object>(), artifactInputs = j.Inputs }),
                stepAssignments = assignments,
            });
        return (projectId, envId, pipelineId, assignments.Keys.ToArray());
    }

    /// <summary>A pipeline of one "default" job with the given steps (environment setting greeting=hello).</summary>
    internal static Task<(string ProjectId, string EnvId, string PipelineId, string[] StepIds)> Pipeline(HttpClient client, params (string Handler, string Config)[] steps) =>
        Pipeline(client, "{\"greeting\":\"hello\"}", ("default", [], [], steps));

    internal static async Task<string> StartDeploy(HttpClient client, string pipelineId) =>
        (string)(await Send(client, HttpMethod.Post, "/api/deploy", new { pipelineId, triggeredBy = "tester" }))["id"]!;

    /// <summary>Polls the execution's details until its status is one of <paramref name="statuses"/> (default: finished).</summary>
    internal static async Task<JsonNode> WaitFor(HttpClient client, string executionId, params string[] statuses)
    {
        // By default, wait for any finished status.
        if (statuses.Length == 0) statuses = ["Succeeded", "Failed", "Cancelled"];
        // Set inside the condition before Until returns.
        JsonNode details = null!;
        await Until(async () =>
        {
            details = await Send(client, HttpMethod.Get, $"/api/deploy/{executionId}");
            return statuses.Contains(Status(details));
        }, $"execution {executionId} to be {string.Join("/", statuses)}");
        return details;
    }

    /// <summary>Starts a deployment of the pipeline and waits for it to finish.</summary>
    internal static async Task<(string Id, JsonNode Details)> Deploy(HttpClient client, string pipelineId)
    {
        var id = await StartDeploy(client, pipelineId);
        return (id, await WaitFor(client, id));
    }

    internal static string Status(JsonNode details) => (string)details["execution"]!["status"]!;
}
