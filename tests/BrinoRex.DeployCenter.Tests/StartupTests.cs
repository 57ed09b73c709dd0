/*
 * Integration tests that start the DeployCenter host through DeployCenterApp and check how it
 * starts: the health endpoint, seeding of built-in step templates, background sample seeding,
 * masking of stored secret values, readiness when a secret cannot be decrypted, cookie sign-in
 * through a stub Alipay gateway, and configuration checks outside Development. Most tests share
 * one class-fixture app. Tests that need other configuration build their own DeployCenterApp with
 * overrides and dispose it. CreateClient is often called with its result discarded, only for its
 * side effect, before services are resolved from the app.
 */
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine.Services;
using BrinoRex.DeployCenter.Storage;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

using static BrinoRex.DeployCenter.Tests.TestApi;

namespace BrinoRex.DeployCenter.Tests;

/// <summary>
/// xUnit hands every test in this class the same DeployCenterApp, so rows written by one test stay
/// in the database the others see; tests therefore use fresh Guids and unique keys.
/// </summary>
public class StartupTests(DeployCenterApp app) : IClassFixture<DeployCenterApp>
{
    [Fact]
    public async Task Start_reports_healthy_and_built_in_step_templates_cover_every_handler_once()
    {
        // The health endpoint must answer 200 with a JSON body whose status property is "healthy".
        var response = await app.CreateClient().GetAsync("/health");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal("healthy", body.RootElement.GetProperty("status").GetString());

        using var scope = app.Services.CreateScope();
        // The seed is run directly so the check does not wait on start-up. Each built-in template
        // must still have exactly one version afterwards, so running the seed again must not add
        // versions.
        await scope.ServiceProvider.GetRequiredService<SeedDataService>().EnsureBuiltInStepTemplatesAsync();
        var templates = scope.ServiceProvider.GetRequiredService<IStepTemplateRepository>();
        // Several handlers may report the same Type, so the types are de-duplicated and sorted
        // before comparing.
        var handlerTypes = scope.ServiceProvider.GetServices<IDeploymentHandler>().Select(h => h.Type).Distinct().Order();
        var builtIns = (await templates.GetAllAsync()).Where(t => t.Key.StartsWith(SeedDataService.BuiltInKeyPrefix)).ToList();
        // Both sides are sorted sequences, so equality means exactly one built-in template per
        // handler type, with none missing and none extra. A second template for the same type
        // would make the sequences differ in length.
        Assert.Equal(handlerTypes, builtIns.Select(t => t.HandlerType).Order());
        foreach (var template in builtIns)
            Assert.Single(await templates.GetVersionsAsync(template.Id));
    }

    [Fact]
    public async Task Development_seed_adds_the_sample_project_in_the_background()
    {
        // A separate app with SeedData on, so the sample data does not appear in the shared
        // fixture's database.
        using var seeded = new DeployCenterApp(new() { ["DeployCenter:SeedData"] = "true" });
        seeded.CreateClient();
        var projects = seeded.Services.GetRequiredService<IProjectRepository>();
        var pipelines = seeded.Services.GetRequiredService<IPipelineRepository>();
        var steps = seeded.Services.GetRequiredService<IPipelineStepRepository>();
        // The polling lambda below assigns these as a side effect, so the assertions after it can
        // use the project and pipeline it found.
        Project? sample = null;
        Pipeline? pipeline = null;
        // The seed writes project, environment, pipeline, then its step: wait for the last write.
        await Until(async () => (sample = await projects.GetByKeyAsync("sample")) is not null
            && (pipeline = (await pipelines.GetByProjectAsync(sample.Id)).SingleOrDefault()) is not null
            && (await steps.GetByPipelineAsync(pipeline.Id)).Count > 0, "the sample project");

        // The sample project must have exactly one environment, and the pipeline must target that
        // environment.
        var environment = Assert.Single(await seeded.Services.GetRequiredService<IProjectEnvironmentRepository>().GetByProjectAsync(sample!.Id));
        Assert.Equal(environment.Id, pipeline!.TargetEnvironmentId);
        // The sample pipeline has a single step, and it uses the mock handler.
        Assert.Equal("mock", Assert.Single(await steps.GetByPipelineAsync(pipeline.Id)).HandlerType);
    }

    [Fact]
    public async Task Start_up_redaction_masks_secret_values_in_stored_step_logs_and_job_errors()
    {
        app.CreateClient();
        var cipher = app.Services.GetRequiredService<ISecretCipher>();
        // The rows are linked only through these fresh ids; no matching project or environment
        // rows are created.
        var (environmentId, pipelineId, executionId) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var (stepId, jobId) = (Guid.NewGuid(), Guid.NewGuid());
        await using (var db = await app.Services.GetRequiredService<IDbContextFactory<DeployCenterDbContext>>().CreateDbContextAsync())
        {
            // The secret is stored only as cipher text, so the redactor must decrypt it to learn
            // which plain value to mask in the log and error text.
            db.EnvironmentSecrets.Add(new EnvironmentSecret { Id = Guid.NewGuid(), ProjectEnvironmentId = environmentId, Name = "PW", CipherText = cipher.Protect("hunter22") });
            db.Pipelines.Add(new Pipeline { Id = pipelineId, ProjectId = Guid.NewGuid(), Key = "redact-" + pipelineId, Name = "r", TargetEnvironmentId = environmentId });
            db.DeploymentExecutions.Add(new DeploymentExecution { Id = executionId, PipelineId = pipelineId, Status = DeploymentStatus.Failed, CreatedAt = DateTimeOffset.UtcNow });
            db.DeploymentStepExecutions.Add(new DeploymentStepExecution { Id = stepId, DeploymentExecutionId = executionId, Status = DeploymentStatus.Failed, Log = "login hunter22 ok" });
            db.DeploymentJobExecutions.Add(new DeploymentJobExecution { Id = jobId, DeploymentExecutionId = executionId, Status = JobExecutionStatus.Failed, Error = "bad hunter22" });
            await db.SaveChangesAsync();
        }

        // The redaction pass is run directly instead of waiting for start-up to do it.
        await app.Services.GetRequiredService<DeployCenterPersistentTextRedactor>().RedactAsync();

        // A new context reads the rows back from the database rather than from entities tracked by
        // the writing context.
        await using var check = await app.Services.GetRequiredService<IDbContextFactory<DeployCenterDbContext>>().CreateDbContextAsync();
        // Only the secret value is replaced with "***"; the text around it is kept exactly.
        Assert.Equal("login *** ok", (await check.DeploymentStepExecutions.FindAsync(stepId))!.Log);
        Assert.Equal("bad ***", (await check.DeploymentJobExecutions.FindAsync(jobId))!.Error);
    }

    [Fact]
    public async Task Readiness_is_unavailable_when_a_stored_secret_cannot_be_decrypted()
    {
        // The database file is written before the host starts, at the path under DataDirectory
        // that the host opens.
        using var broken = new DeployCenterApp(new() { ["DeployCenter:BackgroundWorkers"] = "false" });
        Directory.CreateDirectory(broken.DataDirectory);
        // Pooling=False closes the SQLite connection when the context is disposed, so no pooled
        // connection keeps the file open after this setup.
        var options = new DbContextOptionsBuilder<DeployCenterDbContext>()
            .UseSqlite($"Data Source={Path.Combine(broken.DataDirectory, "deploycenter.db")};Pooling=False").Options;
        await using (var db = new DeployCenterDbContext(options))
        {
            await db.Database.EnsureCreatedAsync();
            // This cipher text was never produced by the cipher, so decrypting it at start-up
            // fails.
            db.EnvironmentSecrets.Add(new EnvironmentSecret { Id = Guid.NewGuid(), ProjectEnvironmentId = Guid.NewGuid(), Name = "TOKEN", CipherText = "not-protected" });
            await db.SaveChangesAsync();
        }

        // The first request starts the host; the health check must then answer 503 with the
        // storage-or-encryption-unavailable reason.
        var response = await broken.CreateClient().GetAsync("/health");

        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
        Assert.Contains("storage-or-encryption-unavailable", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Alipay_challenge_and_callback_against_the_stand_in_sign_in_with_a_cookie()
    {
        // DeployCenter gets the private key as PEM in its configuration. The gateway stub gets the
        // public key through a temporary file passed as --app-public-key.
        using var rsa = RSA.Create(2048);
        var publicKey = Path.GetTempFileName();
        await File.WriteAllTextAsync(publicKey, rsa.ExportSubjectPublicKeyInfoPem());
        using var gateway = new Stub("alipay-gateway", "--app-id", "2021000000000001",
            "--app-public-key", publicKey, "--user-id", "2088000000000042", "--nick-name", "Ada");
        var gatewayUrl = gateway.Url;
        // The finally block deletes the temporary key file even when an assertion fails.
        try
        {
            using var signIn = new DeployCenterApp(new()
            {
                ["Authentication:Alipay:AppId"] = "2021000000000001",
                ["Authentication:Alipay:PrivateKeyPem"] = rsa.ExportRSAPrivateKeyPem(),
                ["Authentication:Alipay:GatewayEndpoint"] = gatewayUrl + "/gateway.do",
                ["Authentication:Alipay:AuthorizationEndpoint"] = gatewayUrl + "/oauth2/publicAppAuthorize.htm"
            });
            // Redirects are not followed, so each hop can be checked and then requested by hand.
            // The separate browser client makes the request to the external gateway URL, outside
            // the app's test client.
            var client = signIn.CreateClient(allowAutoRedirect: false);
            using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

            // The challenge must redirect to the configured authorization endpoint with the
            // configured app_id in its query.
            var challenge = await client.GetAsync("/api/auth/login/alipay?returnUrl=/health");
            Assert.Equal(HttpStatusCode.Redirect, challenge.StatusCode);
            Assert.StartsWith(gatewayUrl + "/oauth2/publicAppAuthorize.htm?app_id=2021000000000001", challenge.Headers.Location!.ToString());
            // The gateway stub answers the consent request by redirecting to the app's
            // /signin-alipay callback.
            var consent = await browser.GetAsync(challenge.Headers.Location);
            Assert.Equal(HttpStatusCode.Redirect, consent.StatusCode);
            Assert.Equal("/signin-alipay", consent.Headers.Location!.AbsolutePath);
            // The callback goes through the app's client, so the app's handler completes the
            // sign-in and redirects to the returnUrl given to the challenge.
            var callback = await client.GetAsync(consent.Headers.Location);

            Assert.Equal(HttpStatusCode.Redirect, callback.StatusCode);
            Assert.Equal("/health", callback.Headers.Location!.ToString());
            // Only the authentication cookie is kept from the Set-Cookie headers.
            var cookie = callback.Headers.GetValues("Set-Cookie").Single(c => c.StartsWith(".AspNetCore.Cookies="));
            // The ticket is decrypted with the cookie scheme's own TicketDataFormat. The slice
            // takes the text between the cookie name and the first ';', so
            // ".AspNetCore.Cookies=abc; path=/" yields "abc".
            var ticket = signIn.Services.GetRequiredService<IOptionsMonitor<CookieAuthenticationOptions>>()
                .Get(CookieAuthenticationDefaults.AuthenticationScheme).TicketDataFormat
                .Unprotect(cookie[".AspNetCore.Cookies=".Length..cookie.IndexOf(';')]);
            // The identity name comes from the gateway's --nick-name value, and the NameIdentifier
            // claim from its --user-id.
            Assert.Equal("Ada", ticket!.Principal.Identity!.Name);
            Assert.Equal("2088000000000042", ticket.Principal.FindFirstValue(ClaimTypes.NameIdentifier));
        }
        finally
        {
            File.Delete(publicKey);
        }
    }

    [Fact]
    public void Start_refuses_seed_data_and_a_missing_data_directory_outside_Development()
    {
        // Under the Production environment, building the host with SeedData on throws, and the
        // message names the setting as development-only.
        using var seeding = new DeployCenterApp(new() { ["DeployCenter:SeedData"] = "true" }, environment: "Production");
        Assert.Contains("development-only", Assert.Throws<InvalidOperationException>(() => seeding.CreateClient()).Message);

        // An empty DataDirectory is treated as missing; outside Development this also stops the
        // host from starting.
        using var noDataDirectory = new DeployCenterApp(new() { ["DeployCenter:DataDirectory"] = "" }, environment: "Production");
        Assert.Contains("DeployCenter:DataDirectory must be configured outside Development",
            Assert.Throws<InvalidOperationException>(() => noDataDirectory.CreateClient()).Message);
    }
}
