/*
 * Drives artifacts end to end through the real program: a three-job pipeline publishes files, one
 * job takes a declared input, and the failed run is retried. It then checks the S3 backend against
 * a local S3-compatible server, the retention worker against seeded directories, and
 * FileSystemArtifactStore directly for its name and size rules. The HTTP tests poll execution
 * details through TestApi until a final status. Tests that need other settings build their own
 * DeployCenterApp and dispose it, so their configuration stays out of the shared fixture.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json.Nodes;
using BrinoRex.DeployCenter.Engine.ArtifactStorage;
using Microsoft.Extensions.Logging.Abstractions;

using static BrinoRex.DeployCenter.Tests.TestApi;

namespace BrinoRex.DeployCenter.Tests;

/// <summary>Artifacts (publish, list, download, inputs between jobs, retries, S3, retention), then the rules.</summary>
public class ArtifactTests(DeployCenterApp app) : IClassFixture<DeployCenterApp>
{
    /// <summary>
    /// Builds the local.shell config JSON, e.g. Shell("echo hi") gives {"script":"echo hi"}.
    /// </summary>
    private static string Shell(string script) => new JsonObject { ["script"] = script }.ToJsonString();

    private static (string, string[], object[], (string, string)[])[] BuildAndShipJobs(string marker) =>
    [
        ("build", [], [], [
            ("local.shell", Shell("mkdir -p out && printf alpha > out/a.txt && printf 'beta bytes' > out/b.bin")),
            ("artifact.publish", """{"paths":["out/*"]}""")]),
        // ship declares only a.txt of build; it fails until the marker exists (to exercise retry-failed-jobs).
        ("ship", ["build"], [new { fromJob = "build", name = "a.txt" }], [
            ("local.shell", Shell($"test ! -e inputs/build/b.bin && echo \"ship got $(cat inputs/build/a.txt)\" && test -e {marker}"))]),
        ("audit", ["build"], [], [("local.shell", Shell("test ! -e inputs && echo audit-no-inputs"))]),
    ];

    [Fact]
    public async Task PublishedArtifacts_AreListed_Downloaded_PassedAsInputs_AndSurviveRetryFailedJobs()
    {
        var client = app.CreateClient();
        // The marker path is unique per test run, and ship's last command fails while the file is
        // absent, so the first deployment must end Failed.
        var marker = Path.Combine(app.DataDirectory, "ship-ok-" + Guid.NewGuid().ToString("N"));
        var (_, _, pipelineId, _) = await Pipeline(client, "{}", BuildAndShipJobs(marker));

        var (first, details) = await Deploy(client, pipelineId);
        Assert.Equal("Failed", (string)details["execution"]!["status"]!);
        // The logs of all steps are joined, so the assertions do not depend on which step wrote
        // each line.
        var logs = string.Join("\n", details["steps"]!.AsArray().Select(s => (string?)s!["log"]));
        Assert.Contains("Published artifact a.txt (5 bytes) for job 'build'", logs);
        Assert.Contains("ship got alpha", logs);
        Assert.Contains("audit-no-inputs", logs);

        var listed = (await client.Get($"/api/deploy/{first}/artifacts")).AsArray();
        // The listing is expected in job then name order; the sizes 5 and 10 are the byte counts
        // the printf commands wrote.
        Assert.Equal(["build/a.txt/5", "build/b.bin/10"], listed.Select(a => $"{a!["jobKey"]}/{a["name"]}/{a["sizeBytes"]}"));
        Assert.Equal("alpha", await client.GetStringAsync($"/api/deploy/{first}/artifacts/build/a.txt"));
        // b.bin is found even though the URL leaves out the job key; the two 404s below cover a
        // missing name with and without a job key.
        Assert.Equal("beta bytes", await client.GetStringAsync($"/api/deploy/{first}/artifacts/b.bin"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/deploy/{first}/artifacts/missing.txt")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/deploy/{first}/artifacts/build/missing.txt")).StatusCode);
        // An encoded ../ path aimed at the database file must give 404 and not serve the file.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/deploy/{first}/artifacts/build/..%2F..%2F..%2Fdeploycenter.db")).StatusCode);

        // Retry the failed job only: build is copied from the first run, its artifacts still listed, served and handed to ship.
        File.WriteAllText(marker, "ok");
        // retry-failed-jobs answers with a new execution id, which is then polled to its end.
        var retry = (string)(await client.Post($"/api/deploy/{first}/retry-failed-jobs"))["id"]!;
        details = await WaitFor(client, retry);
        Assert.Equal("Succeeded", (string)details["execution"]!["status"]!);
        Assert.Contains("ship got alpha", string.Join("\n", details["steps"]!.AsArray().Select(s => (string?)s!["log"])));
        listed = (await client.Get($"/api/deploy/{retry}/artifacts")).AsArray();
        // Only keys and names are compared here; the retry still lists build's artifacts because
        // build was carried over from the first run.
        Assert.Equal(["build/a.txt", "build/b.bin"], listed.Select(a => $"{a!["jobKey"]}/{a["name"]}"));
        Assert.Equal("beta bytes", await client.GetStringAsync($"/api/deploy/{retry}/artifacts/build/b.bin"));
    }

    [Fact]
    public async Task S3Backend_StoresObjectsInBucket_AndRedirectsToWorkingPresignedUrl()
    {
        // FreePort releases its listener before it returns, so the port is only probably still
        // free when the S3 server binds it.
        var port = FreePort();
        using var moto = Process.Start(new ProcessStartInfo("bash", [Path.Combine(DeployCenterApp.RepositoryRoot, ".ci", "moto-server"), "-H", "127.0.0.1", "-p", port.ToString()])
            { RedirectStandardError = true })!;
        try
        {
            using var s3 = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            // Creating the bucket doubles as the readiness probe: an HttpRequestException (server
            // not up yet) counts as not ready, and success means the bucket the app is configured
            // with now exists.
            await Until(async () =>
            {
                try { return (await s3.PutAsync("/deploy-artifacts", null)).IsSuccessStatusCode; }
                catch (HttpRequestException) { return false; }
            }, "moto");
            // This app points the artifact backend at the local server and the bucket just
            // created.
            using var s3App = new DeployCenterApp(new()
            {
                ["Artifacts:Backend"] = "s3",
                ["Artifacts:S3:Endpoint"] = $"http://127.0.0.1:{port}",
                ["Artifacts:S3:Region"] = "us-east-1",
                ["Artifacts:S3:Bucket"] = "deploy-artifacts",
                ["Artifacts:S3:AccessKey"] = "test",
                ["Artifacts:S3:SecretKey"] = "test",
            });
            var client = s3App.CreateClient();
            var (_, _, pipelineId, _) = await Pipeline(client,
                ("local.shell", Shell("printf 's3 payload' > report.txt")),
                ("artifact.publish", """{"path":"report.txt"}"""));
            var (id, details) = await Deploy(client, pipelineId);
            Assert.Equal("Succeeded", (string)details["execution"]!["status"]!);

            // A ListObjectsV2 query; the expected key layout is artifacts/<execution id as 32 hex
            // digits>/<job key>/<name>, and "default" is the job key of a single-job pipeline.
            var listing = await s3.GetStringAsync("/deploy-artifacts?list-type=2&prefix=artifacts/");
            Assert.Contains($"<Key>artifacts/{Guid.Parse(id):N}/default/report.txt</Key>", listing);
            Assert.Equal("default/report.txt/10", (await client.Get($"/api/deploy/{id}/artifacts")).AsArray()
                .Select(a => $"{a!["jobKey"]}/{a["name"]}/{a["sizeBytes"]}").Single());
            // Redirects are off so the 302 itself can be checked; fetching its Location straight
            // from the S3 server proves the presigned signature is accepted.
            using var noRedirect = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false }) { BaseAddress = client.BaseAddress };
            using var redirect = await noRedirect.GetAsync($"/api/deploy/{id}/artifacts/report.txt");
            Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
            var location = redirect.Headers.Location!;
            Assert.Contains("Signature=", location.Query);
            Assert.Equal("s3 payload", await s3.GetStringAsync(location));
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/deploy/{id}/artifacts/other.txt")).StatusCode);
        }
        finally
        {
            // Killed in finally so the server's process tree does not outlive a failing test.
            moto.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public async Task RetentionWorker_RemovesExpiredExecutionArtifacts_KeepsRecentOnes()
    {
        using var retentionApp = new DeployCenterApp(new() { ["Artifacts:RetentionDays"] = "7" });
        var root = Path.Combine(retentionApp.DataDirectory, "artifacts");
        // Seed makes <root>/<id>/build/out.txt, backdates the file by ageDays and returns the
        // execution directory, i.e. the parent of build.
        string Seed(int ageDays)
        {
            var dir = Directory.CreateDirectory(Path.Combine(root, Guid.NewGuid().ToString("N"), "build")).Parent!.FullName;
            var file = Path.Combine(dir, "build", "out.txt");
            File.WriteAllText(file, "x");
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-ageDays));
            return dir;
        }
        // 10 days is past the 7-day retention; 2 days is within it.
        var (expired, recent) = (Seed(10), Seed(2));
        // Creating a client starts the server and with it the hosted workers; the client itself is
        // not used.
        retentionApp.CreateClient();
        await Until(() => Task.FromResult(!Directory.Exists(expired)), "the expired artifacts removed");
        Assert.True(Directory.Exists(recent));
    }

    [Fact]
    public async Task FileSystemStore_KeepsNamesInsideTheStore()
    {
        var root = Path.Combine(Path.GetTempPath(), "artifact-rules-" + Guid.NewGuid().ToString("N"));
        try
        {
            // MaxFileBytes is 8, so the 9-byte stream below is one byte over the limit.
            IArtifactStore store = new FileSystemArtifactStore(new ArtifactStoreOptions { Root = root, MaxFileBytes = 8 }, NullLogger<FileSystemArtifactStore>.Instance);
            var execution = Guid.NewGuid();
            // A name with ../ segments is cut down to its last segment and stored under
            // <execution>/build.
            var saved = await store.SaveStreamAsync(execution, "build", "../../escape.txt", new MemoryStream("hi"u8.ToArray()));
            Assert.Equal("escape.txt", saved.Name);
            Assert.True(File.Exists(Path.Combine(root, execution.ToString("N"), "build", "escape.txt")));
            // A name of ".." or a job key that contains ../ is rejected with ArgumentException
            // instead of being cut down.
            await Assert.ThrowsAsync<ArgumentException>(() => store.SaveStreamAsync(execution, "build", "..", new MemoryStream()));
            await Assert.ThrowsAsync<ArgumentException>(() => store.SaveStreamAsync(execution, "../x", "a.txt", new MemoryStream()));
            await Assert.ThrowsAsync<InvalidOperationException>(() => store.SaveStreamAsync(execution, "build", "big.bin", new MemoryStream(new byte[9])));
            // Only escape.txt is listed, so the rejected saves, the oversized one included, left
            // no file behind.
            Assert.Single(store.ListAll(execution));
            // Lookups that try to leave the job or execution directory give null or an empty list.
            Assert.Null(await store.OpenDownloadAsync(execution, "build", "../build/escape.txt"));
            Assert.Null(await store.OpenDownloadAsync(execution, "..", "escape.txt"));
            Assert.Empty(store.List(execution, ".."));
            // A lookup with no job key still finds escape.txt, and the file-system store answers
            // with a local path.
            Assert.IsType<ArtifactDownload.LocalPath>(await store.OpenDownloadAsync(execution, "escape.txt"));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
