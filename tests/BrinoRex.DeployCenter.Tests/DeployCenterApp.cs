using System.Diagnostics;
using System.Runtime.CompilerServices;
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
/// <item>Stand-ins: <c>using var stub = DeployCenterApp.StartStub("stubs/x/server.py", "--port", "0")</c> runs it with python3 from the
/// repository root (<see cref="RepositoryRoot"/>); read its first stdout line (the port) with <c>stub.StandardOutput.ReadLineAsync()</c>, kill it when done.</item>
/// </list>
/// </summary>
public sealed class DeployCenterApp : WebApplicationFactory<Program>
{
    private readonly Dictionary<string, string?> settings;
    private readonly string environment;
    private readonly List<HttpClient> clients = [];

    public string DataDirectory { get; } = Path.Combine(Path.GetTempPath(), "deploycenter-tests", Guid.NewGuid().ToString("N"));

    public DeployCenterApp() : this(null) { }

    // Internal: xunit wants a single public constructor on a class fixture.
    internal DeployCenterApp(Dictionary<string, string?>? settings, string environment = "Development")
    {
        this.settings = new(settings ?? []);
        this.settings.TryAdd("DeployCenter:DataDirectory", DataDirectory);
        this.settings.TryAdd("DeployCenter:EmbeddedRunner:WorkRoot", Path.Combine(DataDirectory, "work"));
        this.environment = environment;
        UseKestrel(0);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment(environment);
        foreach (var (key, value) in settings)
        {
            builder.UseSetting(key, value);
        }
    }

    public new HttpClient CreateClient() => CreateClient(allowAutoRedirect: true);

    /// <summary>A plain HTTP client to the Kestrel server, with its own cookie container.</summary>
    public HttpClient CreateClient(bool allowAutoRedirect)
    {
        StartServer();
        var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = allowAutoRedirect }) { BaseAddress = ClientOptions.BaseAddress };
        clients.Add(client);
        return client;
    }

    public static string RepositoryRoot { get; } = FindRepositoryRoot();

    public static Process StartStub(string script, params string[] arguments)
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(RepositoryRoot, script));
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        return Process.Start(start)!;
    }

    private static string FindRepositoryRoot([CallerFilePath] string thisFile = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(thisFile)!, "..", ".."));

    protected override void Dispose(bool disposing)
    {
        clients.ForEach(client => client.Dispose());
        base.Dispose(disposing);
        try { Directory.Delete(DataDirectory, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
