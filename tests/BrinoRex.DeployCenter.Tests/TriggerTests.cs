/*
 * Integration tests that drive the deploy center over HTTP: webhook deliveries to trigger URLs,
 * trigger management endpoints, Bitbucket Server webhook sync and the background schedule worker.
 * All tests in the class share one TriggerApp instance and client through the class fixture. Each
 * test therefore builds its own pipeline with Pipeline and counts runs only for that pipeline id.
 * Deliver sends a raw body with chosen provider headers, Accepted requires 202 and parses the
 * reply, and WebhookTrigger creates the trigger whose hook URL the deliveries target. Signatures
 * come from the Hmac helper over the exact body string sent.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using BrinoRex.DeployCenter.Application;
using Microsoft.Extensions.DependencyInjection;

using static BrinoRex.DeployCenter.Tests.TestApi;

namespace BrinoRex.DeployCenter.Tests;

/// <summary>The program with the schedule worker polling every second.</summary>
public sealed class TriggerApp : IDisposable
{
    /// <summary>
    /// A one-second poll keeps the schedule test's wait short, because that test backdates a
    /// trigger and then waits for the worker to notice it.
    /// </summary>
    public DeployCenterApp App { get; } = new(new() { ["DeployCenter:TriggerSchedule:PollSeconds"] = "1" });
    public void Dispose() => App.Dispose();
}

/// <summary>Webhook triggers, schedules and Bitbucket Server webhook sync, then the rules they rest on.</summary>
public class TriggerTests(TriggerApp fixture) : IClassFixture<TriggerApp>
{
    /// <summary>
    /// The fixture is shared, so this app and its data persist across every test in the class
    /// rather than being rebuilt per test.
    /// </summary>
    private readonly DeployCenterApp app = fixture.App;
    private readonly HttpClient client = fixture.App.CreateClient();


    /// <summary>
    /// Asks for up to 200 recent runs filtered by pipeline and strips the nullable wrapper from
    /// each element, so an empty list means the pipeline has no runs.
    /// </summary>
    private async Task<List<JsonNode>> Runs(string pipelineId)
        => (await client.Get($"/api/deploy/recent?top=200&pipelineId={pipelineId}")).AsArray().Select(run => run!).ToList();

    /// <summary>
    /// The commit sha fills both "after" and head_commit.id, and the pusher name "jane" is what
    /// later shows up as "webhook:jane" in triggeredBy.
    /// </summary>
    private static string GitHubPush(string gitRef, string sha) =>
        $$$"""{"ref":"{{{gitRef}}}","after":"{{{sha}}}","head_commit":{"id":"{{{sha}}}","message":"Fix bug"},"pusher":{"name":"jane"}}""";

    /// <summary>
    /// With no headers passed, the delivery carries neither an event name nor a signature, which
    /// several rule tests rely on.
    /// </summary>
    private async Task<HttpResponseMessage> Deliver(string hookUrl, string body, params (string Name, string Value)[] headers)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, hookUrl) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        foreach (var (name, value) in headers) request.Headers.Add(name, value);
        request.Headers.ExpectContinue = true; // a body refused by its Content-Length is then never sent
        return await client.SendAsync(request);
    }

    /// <summary>
    /// The assertion message carries the status code and body text, so a rejected delivery shows
    /// the server's reason in the test output.
    /// </summary>
    private static async Task<JsonNode> Accepted(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.Accepted, $"{(int)response.StatusCode} {text}");
        return JsonNode.Parse(text)!;
    }

    /// <summary>
    /// The caller's anonymous object is serialized and reparsed so "kind" can be forced to
    /// "webhook" over anything it holds. The returned hook URL is a path; the sync test prefixes it
    /// with a host.
    /// </summary>
    private async Task<(string Id, string HookUrl)> WebhookTrigger(string pipelineId, object extra)
    {
        var body = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(extra))!.AsObject();
        body["kind"] = "webhook";
        var created = await client.Post($"/api/manage/pipelines/{pipelineId}/triggers", body);
        Assert.Equal("Webhook", (string)created["trigger"]!["kind"]!);
        return ((string)created["trigger"]!["id"]!, (string)created["hookUrl"]!);
    }

    [Fact]
    public async Task SignedGitHubPushStartsOneRunCarryingRefAndCommit()
    {
        var (_, _, pipelineId, _) = await Pipeline(client, ("mock", "{}"));
        var (triggerId, hook) = await WebhookTrigger(pipelineId, new { secret = "hook-secret", refPattern = "refs/heads/main" });
        // A random 20-byte sha, 40 hex characters, keeps this delivery distinct from any other
        // delivery made to the shared app.
        var sha = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(20));
        var body = GitHubPush("refs/heads/main", sha);

        var first = await Accepted(await Deliver(hook, body, ("X-GitHub-Event", "push"), ("X-Hub-Signature-256", "sha256=" + Hmac("hook-secret", body))));
        Assert.False((bool)first["skipped"]!);
        // Resending the identical signed body returns the first execution id, and the single run
        // asserted below shows that no second run was started.
        var again = await Accepted(await Deliver(hook, body, ("X-GitHub-Event", "push"), ("X-Hub-Signature-256", "sha256=" + Hmac("hook-secret", body))));
        Assert.Equal((string)first["executionId"]!, (string)again["executionId"]!);

        var run = Assert.Single(await Runs(pipelineId));
        Assert.Equal((string)first["executionId"]!, (string)run["id"]!);
        Assert.Equal("webhook", (string)run["triggerKind"]!);
        Assert.Equal("refs/heads/main", (string)run["triggerRef"]!);
        Assert.Equal(sha, (string)run["triggerCommitSha"]!);
        Assert.Equal("webhook:jane", (string)run["triggeredBy"]!);
        var trigger = await client.Get("/api/manage/triggers");
        // Firing the trigger records lastFiredAt on it, visible through the management listing.
        Assert.NotNull(trigger.AsArray().Single(t => (string)t!["id"]! == triggerId)!["lastFiredAt"]);
    }

    [Fact]
    public async Task Rule_DisabledPipelineStartsNoRun_ManualOrWebhook()
    {
        var (_, envId, pipelineId, _) = await Pipeline(client, ("mock", "{}"));
        var (_, hook) = await WebhookTrigger(pipelineId, new { secret = "hook-secret" });
        async Task<JsonNode> Push(string sha)
        {
            var body = GitHubPush("refs/heads/main", sha);
            return await Accepted(await Deliver(hook, body, ("X-GitHub-Event", "push"), ("X-Hub-Signature-256", "sha256=" + Hmac("hook-secret", body))));
        }
        // Each call sends the full pipeline fields with a fresh Unique key, toggling only
        // isEnabled.
        Task<JsonNode> SetEnabled(bool isEnabled) =>
            client.Put($"/api/manage/pipelines/{pipelineId}", new { name = "Web", key = Unique("pl"), targetEnvironmentId = envId, isEnabled });

        await SetEnabled(false);
        // While disabled, a manual deploy is refused with 400, but a webhook is still accepted
        // with 202 and reported as skipped; neither creates a run.
        Assert.Contains("disabled", (string)(await client.Post("/api/deploy", new { pipelineId }, HttpStatusCode.BadRequest))["message"]!);
        Assert.True((bool)(await Push("aaa1"))["skipped"]!);
        Assert.Empty(await Runs(pipelineId));

        await SetEnabled(true);
        Assert.False((bool)(await Push("aaa2"))["skipped"]!);
        await StartDeploy(client, pipelineId);
        // Two runs: the webhook push "aaa2" and the manual deploy, with nothing left over from
        // "aaa1".
        Assert.Equal(2, (await Runs(pipelineId)).Count);
    }

    [Fact]
    public async Task DueScheduleStartsRunAndMovesNextDueAt()
    {
        var (_, _, pipelineId, _) = await Pipeline(client, ("mock", "{}"));
        var created = await client.Post($"/api/manage/pipelines/{pipelineId}/triggers", new { kind = "schedule", cronExpression = "*/5 * * * *" });
        // Schedule triggers are created without a token.
        Assert.Null((string?)created["token"]);
        var id = Guid.Parse((string)created["trigger"]!["id"]!);

        var repo = app.Services.GetRequiredService<IPipelineTriggerRepository>();
        var trigger = (await repo.GetByIdAsync(id))!;
        // Backdating NextDueAt through the repository makes the trigger due at once instead of
        // waiting for the next five-minute mark.
        trigger.NextDueAt = DateTimeOffset.UtcNow.AddMinutes(-1);
        await repo.UpdateAsync(trigger);

        await Until(async () => (await repo.GetByIdAsync(id))!.LastFiredAt is not null, "the schedule to fire");
        var fired = (await repo.GetByIdAsync(id))!;
        Assert.NotNull(fired.LastFiredAt);
        Assert.Null(fired.LastError);
        Assert.True(fired.NextDueAt > DateTimeOffset.UtcNow);
        Assert.Equal(0, fired.NextDueAt!.Value.Minute % 5);
        var run = Assert.Single(await Runs(pipelineId));
        Assert.Equal("schedule", (string)run["triggerKind"]!);
    }

    [Fact]
    public async Task SynchronizeCreatesThenUpdatesBitbucketServerWebhook()
    {
        // The stub accepts only the user "deploy" with password "app-password" and serves the
        // repository SHOP/web.
        using var bitbucket = new Stub("bitbucket-server", "--user", "deploy:app-password", "--repo", "SHOP/web");
        // The public base URL ends in a slash; the delivery URL asserted later is the host
        // followed directly by the hook path, so the slash is not doubled.
        var settings = $$"""{"gitRepo":"http://127.0.0.1:{{bitbucket.Port}}/scm/shop/web.git","gitWebhookPublicBaseUrl":"https://deploy.example/"}""";
        var (_, envId, pipelineId, _) = await Pipeline(client, settings, ("default", [], [], [("mock", "{}")]));
        var (triggerId, hook) = await WebhookTrigger(pipelineId, new { secret = "bb-secret" });
        var sync = $"/api/manage/triggers/{triggerId}/provider-webhook/synchronize";

        // Sync first fails on the missing gitUsername secret, then on the wrong password, before
        // succeeding once both secrets match the stub.
        var missing = await client.Post(sync, null, HttpStatusCode.BadRequest);
        Assert.Equal("The required environment secret 'gitUsername' is not configured.", (string)missing["message"]!);
        await client.Put($"/api/manage/environments/{envId}/secrets/gitUsername", new { value = "deploy" }, HttpStatusCode.NoContent);
        await client.Put($"/api/manage/environments/{envId}/secrets/gitPassword", new { value = "wrong" }, HttpStatusCode.NoContent);
        Assert.Contains("rejected the webhook credentials", (string)(await client.Post(sync, null, HttpStatusCode.BadRequest))["message"]!);
        await client.Put($"/api/manage/environments/{envId}/secrets/gitPassword", new { value = "app-password" }, HttpStatusCode.NoContent);

        var created = await client.Post(sync, null);
        // The first sync creates the provider webhook, so updated is false; the second finds the
        // existing one and updates it with the same external id.
        Assert.False((bool)created["updated"]!);
        Assert.Equal("https://deploy.example" + hook, (string)created["deliveryUrl"]!);
        var updated = await client.Post(sync, null);
        Assert.True((bool)updated["updated"]!);
        Assert.Equal((string)created["externalWebhookId"]!, (string)updated["externalWebhookId"]!);

        // Reads the stub's webhook list directly with the same basic credentials, to check exactly
        // one hook is registered, carrying the trigger secret and the refs_changed event.
        using var stub = new HttpClient();
        stub.DefaultRequestHeaders.Authorization = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("deploy:app-password")));
        var hooks = JsonNode.Parse(await stub.GetStringAsync($"http://127.0.0.1:{bitbucket.Port}/rest/api/1.0/projects/SHOP/repos/web/webhooks"))!["values"]!.AsArray();
        var registered = Assert.Single(hooks)!;
        Assert.Equal("https://deploy.example" + hook, (string)registered["url"]!);
        Assert.Equal("bb-secret", (string)registered["configuration"]!["secret"]!);
        Assert.Equal("repo:refs_changed", (string)registered["events"]![0]!);
    }

    /// <summary>
    /// One secret, four accepted schemes: GitLab's token sent as is, Gitea's bare hex HMAC,
    /// Bitbucket's "sha256="-prefixed X-Hub-Signature and the service's own signature header.
    /// </summary>
    [Fact]
    public async Task Rules_SignaturePerProvider()
    {
        var (_, _, pipelineId, _) = await Pipeline(client, ("mock", "{}"));
        var (_, hook) = await WebhookTrigger(pipelineId, new { secret = "s3" });
        // Each body gets a new random sha so no delivery is deduplicated against an earlier one.
        string Body() => GitHubPush("refs/heads/main", Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(20)));

        var body = Body();
        Assert.NotNull((await Accepted(await Deliver(hook, body, ("X-Gitlab-Event", "Push Hook"), ("X-Gitlab-Token", "s3"))))["executionId"]);
        body = Body();
        Assert.NotNull((await Accepted(await Deliver(hook, body, ("X-Gitea-Event", "push"), ("X-Gitea-Signature", Hmac("s3", body)))))["executionId"]);
        body = Body();
        Assert.NotNull((await Accepted(await Deliver(hook, body, ("X-Event-Key", "repo:refs_changed"), ("X-Hub-Signature", "sha256=" + Hmac("s3", body)))))["executionId"]);
        body = Body();
        Assert.NotNull((await Accepted(await Deliver(hook, body, ("X-DeployCenter-Signature", Hmac("s3", body)))))["executionId"]);

        body = Body();
        // A wrong key, a wrong token and no signature at all each give 401, and the count of four
        // runs shows none of them started one.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Deliver(hook, body, ("X-Hub-Signature-256", "sha256=" + Hmac("other", body)))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Deliver(hook, body, ("X-Gitlab-Token", "s4"))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Deliver(hook, body)).StatusCode);
        Assert.Equal(4, (await Runs(pipelineId)).Count);
    }

    [Fact]
    public async Task Rules_RefAndEventFiltersIgnoreButAccept()
    {
        var (_, _, pipelineId, _) = await Pipeline(client, ("mock", "{}"));
        // No secret is set, so unsigned deliveries pass; only the ref glob and the "push" event
        // filter decide whether a run starts.
        var (id, hook) = await WebhookTrigger(pipelineId, new { refPattern = "refs/heads/release/*", eventFilter = "push" });

        Assert.True((bool)(await Accepted(await Deliver(hook, GitHubPush("refs/heads/main", "a1"), ("X-GitHub-Event", "push"))))["skipped"]!);
        Assert.True((bool)(await Accepted(await Deliver(hook, GitHubPush("refs/heads/release/2", "a2"), ("X-GitHub-Event", "ping"))))["skipped"]!);
        // GitLab's "Push Hook" event name passes the "push" filter.
        Assert.False((bool)(await Accepted(await Deliver(hook, GitHubPush("refs/heads/release/2", "a3"), ("X-Gitlab-Event", "Push Hook"))))["skipped"]!);
        Assert.Single(await Runs(pipelineId));

        // Clearing the ref pattern lets other branches through; disabling the trigger makes its URL unknown.
        await client.Put($"/api/manage/triggers/{id}", new { refPattern = "" });
        // This delivery has no event header, and with the event filter still set it is not
        // skipped.
        Assert.False((bool)(await Accepted(await Deliver(hook, GitHubPush("refs/heads/main", "a4"))))["skipped"]!);
        await client.Put($"/api/manage/triggers/{id}", new { isEnabled = false });
        // A disabled trigger's URL answers 404, the same as one that does not exist.
        Assert.Equal(HttpStatusCode.NotFound, (await Deliver(hook, GitHubPush("refs/heads/main", "a5"))).StatusCode);
    }

    [Fact]
    public async Task Rules_IdempotencyKeyIsPerDelivery()
    {
        var (_, _, pipelineId, _) = await Pipeline(client, ("mock", "{}"));
        var (_, hook) = await WebhookTrigger(pipelineId, new { });
        // A ping is skipped yet accepted. The three pushes differ in ref or commit, for example
        // main/b1 versus dev/b1, and each gets its own execution.
        Assert.True((bool)(await Accepted(await Deliver(hook, """{"zen":"hi"}""", ("X-GitHub-Event", "ping"))))["skipped"]!);
        var a = await Accepted(await Deliver(hook, GitHubPush("refs/heads/main", "b1")));
        var b = await Accepted(await Deliver(hook, GitHubPush("refs/heads/dev", "b1")));
        var c = await Accepted(await Deliver(hook, GitHubPush("refs/heads/main", "b2")));
        Assert.Equal(3, new[] { a, b, c }.Select(r => (string)r["executionId"]!).Distinct().Count());
        Assert.Equal(3, (await Runs(pipelineId)).Count);

        // Release-tag policy: an unsigned delivery cannot deploy a tag.
        Assert.True((bool)(await Accepted(await Deliver(hook, GitHubPush("refs/tags/v1.0.0", "b3"))))["skipped"]!);
        // The skip is recorded as lastError on the trigger, and the run count stays at three.
        var trigger = (await client.Get($"/api/manage/pipelines/{pipelineId}/triggers")).AsArray().Single()!;
        Assert.Equal("Webhook was rejected by the release-tag policy.", (string)trigger["lastError"]!);
        Assert.Equal(3, (await Runs(pipelineId)).Count);
    }

    [Fact]
    public async Task Rules_BodyLimitTokenRotationAndTriggerCrud()
    {
        var (_, _, pipelineId, _) = await Pipeline(client, ("mock", "{}"));
        var (id, hook) = await WebhookTrigger(pipelineId, new { description = "ci" });
        // One byte over 1 MiB is refused with 413.
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, (await Deliver(hook, new string(' ', 1024 * 1024 + 1))).StatusCode);

        // Rotating the token retires the old hook URL at once, and the same body is then accepted
        // on the new URL.
        var rotated = await client.Post($"/api/manage/triggers/{id}/rotate-token", null);
        Assert.Equal(HttpStatusCode.NotFound, (await Deliver(hook, GitHubPush("refs/heads/main", "c1"))).StatusCode);
        await Accepted(await Deliver((string)rotated["hookUrl"]!, GitHubPush("refs/heads/main", "c1")));

        var listed = await client.Get($"/api/manage/pipelines/{pipelineId}/triggers");
        Assert.Equal("ci", (string)Assert.Single(listed.AsArray())!["description"]!);
        // A webhook trigger rejects a cron expression, and "cron" is not an accepted kind name.
        await client.Put($"/api/manage/triggers/{id}", new { cronExpression = "* * * * *" }, HttpStatusCode.BadRequest);
        await client.Post($"/api/manage/pipelines/{pipelineId}/triggers", new { kind = "cron" }, HttpStatusCode.BadRequest);
        // A second delete of the same trigger gives 404, and its rotated URL stops answering.
        await client.Delete($"/api/manage/triggers/{id}", expect: HttpStatusCode.NoContent);
        await client.Delete($"/api/manage/triggers/{id}", expect: HttpStatusCode.NotFound);
        Assert.Equal(HttpStatusCode.NotFound, (await Deliver((string)rotated["hookUrl"]!, "{}")).StatusCode);
    }

    [Fact]
    public async Task Rules_CronNextDueIsTheNextOccurrenceInUtc()
    {
        var (_, _, pipelineId, _) = await Pipeline(client, ("mock", "{}"));
        // The padded expression is stored trimmed, and nextDueAt is the next 03:30 UTC.
        var created = await client.Post($"/api/manage/pipelines/{pipelineId}/triggers", new { kind = "schedule", cronExpression = " 30 3 * * * " });
        var now = DateTimeOffset.UtcNow;
        var expected = new DateTimeOffset(now.Year, now.Month, now.Day, 3, 30, 0, TimeSpan.Zero);
        // If 03:30 today has already passed, for example at 05:00, the next occurrence is
        // tomorrow.
        if (expected <= now) expected = expected.AddDays(1);
        Assert.Equal(expected, DateTimeOffset.Parse((string)created["trigger"]!["nextDueAt"]!));
        Assert.Equal("30 3 * * *", (string)created["trigger"]!["cronExpression"]!);

        var id = (string)created["trigger"]!["id"]!;
        var moved = await client.Put($"/api/manage/triggers/{id}", new { cronExpression = "0 0 1 1 *" });
        // "0 0 1 1 *" moves the due time to midnight on 1 January of next year.
        Assert.Equal(new DateTimeOffset(now.Year + 1, 1, 1, 0, 0, 0, TimeSpan.Zero), DateTimeOffset.Parse((string)moved["nextDueAt"]!));

        // Minute 61 is out of range and an empty expression is rejected; a schedule trigger also
        // refuses a secret.
        foreach (var bad in new[] { "61 * * * *", "" })
            await client.Post($"/api/manage/pipelines/{pipelineId}/triggers", new { kind = "schedule", cronExpression = bad }, HttpStatusCode.BadRequest);
        await client.Post($"/api/manage/pipelines/{pipelineId}/triggers", new { kind = "schedule", cronExpression = "* * * * *", secret = "x" }, HttpStatusCode.BadRequest);
    }
}
