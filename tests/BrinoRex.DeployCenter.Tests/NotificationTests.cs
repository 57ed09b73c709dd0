/*
 * Integration tests that drive the notification-channel and service-monitor management API against
 * one shared app, then check what was actually delivered. Two in-process receivers capture
 * deliveries. One is an HttpListener that records each request's path, signature header and body,
 * and answers with a status the test can change. The other is a TCP listener that speaks just
 * enough SMTP to keep each message's DATA block. Channel creates a project-scoped channel
 * subscribed to given events, and Test triggers its test send; tests then compare the returned
 * receipt with the recorded traffic. Asynchronous outcomes such as deployments and monitor probes
 * are awaited by polling with Until, and the Inbox kind is checked through a Stub process whose
 * stored messages InboxMessages reads with a client-credentials token.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

using static BrinoRex.DeployCenter.Tests.TestApi;

namespace BrinoRex.DeployCenter.Tests;

/// <summary>The program with the service-monitor worker polling every second.</summary>
public sealed class NotificationApp : IDisposable
{
    /// <summary>
    /// A poll interval of one second lets the monitor test see Up, Down and Recovered transitions
    /// within Until's wait; xUnit shares this fixture, and so this single app instance, across
    /// every test in NotificationTests.
    /// </summary>
    public DeployCenterApp App { get; } = new(new() { ["DeployCenter:ServiceMonitors:PollSeconds"] = "1" });
    public void Dispose() => App.Dispose();
}

/// <summary>Notification channels and deployment notifications, and service monitors, then their rules.</summary>
public class NotificationTests(NotificationApp fixture) : IClassFixture<NotificationApp>
{
    /// <summary>
    /// One client serves every test in the class, so tests keep apart by creating their own
    /// projects and pipelines through Pipeline rather than by using a fresh app.
    /// </summary>
    private readonly HttpClient client = fixture.App.CreateClient();

    /// <summary>A local HTTP listener (webhook target, monitored service) that records requests and answers <see cref="Status"/>.</summary>
    private sealed class Listener : IDisposable
    {
        private readonly HttpListener http = new();
        /// <summary>
        /// Chosen once at construction and used both for the listener prefix and for every URL
        /// handed to channels or monitors, so the two always agree.
        /// </summary>
        public int Port { get; } = FreePort();
        /// <summary>
        /// Volatile because the test thread changes it while the background loop reads it for each
        /// response; setting it to 503 makes every later request, such as a monitor probe, see a
        /// failing service until it is set back.
        /// </summary>
        public volatile int Status = 200;
        /// <summary>
        /// Filled from a thread-pool thread while tests read it, hence the concurrent queue;
        /// enqueue order is arrival order, which Bodies(...).Last() and the event-sequence
        /// assertions rely on.
        /// </summary>
        public ConcurrentQueue<(string Path, string? Signature, string Body)> Received { get; } = new();
        public string Url(string path) => $"http://127.0.0.1:{Port}{path}";

        public Listener()
        {
            http.Prefixes.Add($"http://127.0.0.1:{Port}/");
            http.Start();
            // The accept loop runs in the background and ends when GetContextAsync throws, which
            // happens once Dispose closes the listener.
            _ = Task.Run(async () =>
            {
                while (http.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await http.GetContextAsync(); } catch (Exception) { return; }
                    using var reader = new StreamReader(context.Request.InputStream);
                    // The request is recorded before the response is closed, so by the time the
                    // sender sees its answer the entry is already in Received; that is why
                    // assertions on Received right after Test need no waiting.
                    Received.Enqueue((context.Request.Url!.AbsolutePath, context.Request.Headers["X-DeployCenter-Signature"], await reader.ReadToEndAsync()));
                    context.Response.StatusCode = Status;
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// Lazy: each enumeration re-reads the queue, so calls inside Until see new arrivals; it
        /// parses every body on the path as JSON, which is why it is only called for paths that
        /// receive JSON payloads and never for probe paths.
        /// </summary>
        public IEnumerable<JsonNode> Bodies(string path) => Received.Where(r => r.Path == path).Select(r => JsonNode.Parse(r.Body)!);
        public void Dispose() => http.Close();
    }

    /// <summary>A minimal SMTP sink on 127.0.0.1 that keeps each received DATA block.</summary>
    private sealed class SmtpSink : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port; Port reads the bound port back from LocalEndpoint,
        /// which is only meaningful after Start in the constructor.
        /// </summary>
        private readonly TcpListener listener = new(IPAddress.Loopback, 0);
        public ConcurrentQueue<string> Messages { get; } = new();
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public SmtpSink()
        {
            listener.Start();
            // Handles one connection at a time; the loop ends when AcceptTcpClientAsync throws
            // after Dispose stops the listener.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient tcp;
                    try { tcp = await listener.AcceptTcpClientAsync(); } catch (Exception) { return; }
                    using (tcp)
                    {
                        var stream = tcp.GetStream();
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                        // The 220 greeting must come first, since an SMTP client waits for it
                        // before sending EHLO.
                        await writer.WriteLineAsync("220 sink ESMTP");
                        for (string? line; (line = await reader.ReadLineAsync()) is not null;)
                        {
                            // Only the first token decides the reply: EHLO and HELO get a bare 250
                            // with no extensions advertised, DATA and QUIT are handled below, and
                            // any other command (MAIL FROM, RCPT TO, RSET) is simply accepted with
                            // 250.
                            var verb = line.Split(' ')[0].ToUpperInvariant();
                            if (verb == "DATA")
                            {
                                await writer.WriteLineAsync("354 go ahead");
                                var data = new StringBuilder();
                                // Reads until the lone "." terminator or end of stream; the
                                // terminator is not stored and each line is re-joined with
                                // AppendLine, so the stored text holds the headers and body as
                                // sent.
                                for (string? l; (l = await reader.ReadLineAsync()) is not null && l != ".";) data.AppendLine(l);
                                Messages.Enqueue(data.ToString());
                                // The queue id comes from the count after enqueue, so the first
                                // message is answered "sink-1", the second "sink-2".
                                await writer.WriteLineAsync("250 2.0.0 queued as sink-" + Messages.Count);
                            }
                            else if (verb == "QUIT") { await writer.WriteLineAsync("221 bye"); break; }
                            else await writer.WriteLineAsync(verb is "EHLO" or "HELO" ? "250 sink" : "250 ok");
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Stopping the listener makes the pending accept throw, which ends the background loop.
        /// </summary>
        public void Dispose() => listener.Stop();
    }



    /// <summary>
    /// Builds the create request: the config object is serialised to a JSON string for configJson,
    /// and a random six-hex-digit suffix keeps names distinct across tests sharing the app. With no
    /// events the array is empty, which the server replaces with ["Failed"] as
    /// Rules_ChannelConfigValidation shows.
    /// </summary>
    private Task<JsonNode> Channel(string projectId, string kind, object config, string? secret, params string[] events)
        => client.Post("/api/manage/notification-channels", new
        {
            name = kind + "-" + Guid.NewGuid().ToString("N")[..6],
            kind,
            configJson = System.Text.Json.JsonSerializer.Serialize(config),
            secret,
            events,
            projectId
        });

    /// <summary>
    /// Posts an empty body to the channel's test endpoint; the response carries a success flag and
    /// a receipt object.
    /// </summary>
    private async Task<JsonNode> Test(JsonNode channel) => await client.Post($"/api/manage/notification-channels/{channel["id"]}/test", null);

    [Fact]
    public async Task TestSendAndDeploymentOutcomesReachSubscribedChannelsOnly()
    {
        using var target = new Listener();
        var (projectId, _, pipelineId, _) = await Pipeline(client, ("mock", "{}"));
        var onSuccess = await Channel(projectId, "Webhook", new { url = target.Url("/ok") }, "sign-key", "Succeeded");
        // The lower-case kind "webhook" is accepted like "Webhook", and a null secret creates an
        // unsigned channel.
        var onFailure = await Channel(projectId, "webhook", new { url = target.Url("/failed") }, null, "Failed");
        // The response only reports that a secret exists; the secret text itself never appears in
        // it.
        Assert.True((bool)onSuccess["hasSecret"]!);
        Assert.DoesNotContain("sign-key", onSuccess.ToJsonString());

        // The test send goes out as a "Started" event even though this channel subscribes only to
        // Succeeded, so test sends are delivered regardless of the event filter.
        var test = await Test(onSuccess);
        Assert.True((bool)test["success"]!, test.ToJsonString());
        Assert.True((bool)test["receipt"]!["success"]!);
        Assert.Equal("HTTP 200", (string)test["receipt"]!["detail"]!);
        var (_, signature, body) = Assert.Single(target.Received);
        // The signature header must equal the HMAC of the exact received body keyed with the
        // channel secret, so any change to the body after signing would make this fail.
        Assert.Equal(Hmac("sign-key", body), signature);
        Assert.Equal("Started", (string)JsonNode.Parse(body)!["event"]!);
        // The outcome of the test send is also stored on the channel as lastDelivery.
        Assert.True((bool)(await client.Get($"/api/manage/notification-channels/{onSuccess["id"]}"))["lastDelivery"]!["success"]!);

        // A real run of a passing mock step: only the Succeeded subscription should receive it,
        // and its payload's sourceId must be this execution's id.
        var run = await client.Post("/api/deploy", new { pipelineId });
        await Until(() => Task.FromResult(target.Bodies("/ok").Any(b => (string)b["event"]! == "Succeeded")), "the Succeeded notification");
        Assert.Equal((string)run["id"]!, (string)target.Bodies("/ok").Last()["sourceId"]!);

        // A second project whose mock step fails; its own Failed channel must fire while the first
        // project's Failed channel at /failed stays silent, showing channels are scoped to their
        // project.
        var (failingProjectId, _, failingPipelineId, _) = await Pipeline(client, ("mock", "{\"fail\":true}"));
        var otherProject = await Channel(failingProjectId, "Webhook", new { url = target.Url("/other") }, null, "Failed");
        await client.Post("/api/deploy", new { pipelineId = failingPipelineId });
        await Until(() => Task.FromResult(target.Bodies("/other").Any()), "the Failed notification");
        Assert.Equal("Failed", (string)target.Bodies("/other").Single()["event"]!);
        Assert.Empty(target.Bodies("/failed"));
        // Exactly one Succeeded body at /ok: the failing run in the other project added none and
        // the earlier run was not sent twice.
        Assert.Single(target.Bodies("/ok"), b => (string)b["event"]! == "Succeeded");
        // The stored receipt can land after the webhook has already seen the request, so it is
        // polled; ?[ tolerates a channel with no lastDelivery yet.
        await Until(async () => (bool?)(await client.Get($"/api/manage/notification-channels/{otherProject["id"]}"))["lastDelivery"]?["success"] == true,
            "the recorded receipt");
    }

    [Fact]
    public async Task RejectedAndCancelledRunsNotifyTheirEnding()
    {
        using var target = new Listener();
        var (projectId, _, pipelineId, _) = await Pipeline(client, ("manual.approval", "{}"), ("mock", "{}"));
        // Subscribes to four events so that the assertions below can show which ones each ending
        // produces and that Succeeded is never among them.
        await Channel(projectId, "Webhook", new { url = target.Url("/end") }, null, "WaitingApproval", "Failed", "Cancelled", "Succeeded");
        var rejected = await StartDeploy(client, pipelineId);
        // The execution status is "WaitingForApproval" while the matching notification event is
        // named "WaitingApproval".
        await WaitFor(client, rejected, "WaitingForApproval");
        await client.Post($"/api/deploy/{rejected}/reject", new { comment = "no" });
        var cancelled = await StartDeploy(client, pipelineId);
        await WaitFor(client, cancelled, "WaitingForApproval");
        await client.Post($"/api/deploy/{cancelled}/cancel");

        // Events for one execution in arrival order, matched by the payload's sourceId.
        string[] Events(string id) => target.Bodies("/end").Where(b => (string)b["sourceId"]! == id).Select(b => (string)b["event"]!).ToArray();
        // Waits until each run has at least two events, then the exact arrays below require that a
        // rejection ends with Failed, a cancel with Cancelled, and nothing more arrived.
        await Until(() => Task.FromResult(Events(rejected).Length >= 2 && Events(cancelled).Length >= 2), "the ending notifications");
        Assert.Equal(["WaitingApproval", "Failed"], Events(rejected));
        Assert.Equal(["WaitingApproval", "Cancelled"], Events(cancelled));
    }

    [Fact]
    public async Task EmailAndInboxChannelsDeliverAndReturnReceipts()
    {
        using var smtp = new SmtpSink();
        var (projectId, _, _, _) = await Pipeline(client, ("mock", "{}"));
        var email = await Channel(projectId, "Email",
            new { host = "127.0.0.1", port = smtp.Port, security = "none", from = "deploy@example.test", to = new[] { "ops@example.test", "dev@example.test" } }, null);
        var mail = await Test(email);
        Assert.True((bool)mail["success"]!, mail.ToJsonString());
        Assert.Equal(2, (int)mail["receipt"]!["deliveredCount"]!);
        // Both recipients go out in a single SMTP transaction, so the sink stores one message.
        var message = Assert.Single(smtp.Messages);
        Assert.Contains("Subject: [Deploy Center] Started", message);
        Assert.Contains("ops@example.test", message);

        // The Stub is started with the client id and secret it will accept; the channel's secret
        // below is that client secret.
        using var inbox = new Stub("brinorex-inbox", "--client", "deploy-center:client-secret");
        var config = new { baseUrl = $"http://127.0.0.1:{inbox.Port}", clientId = "deploy-center", recipients = new[] { "ops", "oncall" } };
        var channel = await Channel(projectId, "BrinoRexInbox", config, "client-secret");
        var sent = await Test(channel);
        Assert.True((bool)sent["success"]!, sent.ToJsonString());
        Assert.False(string.IsNullOrEmpty((string?)sent["receipt"]!["receiptId"]));
        // The receipt summarises the audience as a count, here the two configured recipients.
        Assert.Equal("2 recipient(s)", (string)sent["receipt"]!["audience"]!);

        // The Stub is created in this test, so its message store starts empty and the test send is
        // its only message.
        Assert.Equal("Started", (string)Assert.Single(await InboxMessages(inbox))!["event"]!);

        // A wrong client secret does not fail channel creation; it shows up only when sending, as
        // a failed result and a failed receipt rather than an HTTP error.
        var wrongSecret = await Channel(projectId, "BrinoRexInbox", config, "not-the-secret");
        var refused = await Test(wrongSecret);
        Assert.False((bool)refused["success"]!);
        Assert.False((bool)refused["receipt"]!["success"]!);
    }

    /// <summary>The messages the Inbox stand-in stored for the client deploy-center.</summary>
    private static async Task<JsonArray> InboxMessages(Stub inbox)
    {
        using var stub = new HttpClient();
        // Obtains a bearer token with the OAuth client-credentials grant using the same client id
        // and secret the Stub was started with.
        var token = JsonNode.Parse(await (await stub.PostAsync($"http://127.0.0.1:{inbox.Port}/oauth/token", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["grant_type"] = "client_credentials", ["client_id"] = "deploy-center", ["client_secret"] = "client-secret" }))).Content.ReadAsStringAsync())!["access_token"]!;
        stub.DefaultRequestHeaders.Authorization = new("Bearer", (string)token!);
        // Lists every message stored for that client as a JSON array; callers compare its length
        // to count deliveries.
        return JsonNode.Parse(await stub.GetStringAsync($"http://127.0.0.1:{inbox.Port}/api/v1/messages"))!.AsArray();
    }

    [Fact]
    public async Task Rules_ChannelConfigValidation()
    {
        var (projectId, _, _, _) = await Pipeline(client, ("mock", "{}"));
        // Each call must be refused with 400; the cases below are, in order, malformed JSON, a
        // non-HTTP URL scheme, a JSON array instead of an object, Email without recipients, an
        // invalid address, an empty host, Inbox without a secret, Inbox without clientId, an
        // unknown kind, and an unknown event name.
        async Task Refused(string kind, string? configJson, string? secret = null, string[]? events = null) =>
            await client.Post("/api/manage/notification-channels", new { name = "bad", kind, configJson, secret, events, projectId }, HttpStatusCode.BadRequest);

        await Refused("Webhook", "{");
        await Refused("Webhook", """{"url":"ftp://example.test/x"}""");
        await Refused("Webhook", "[1]");
        await Refused("Email", """{"host":"127.0.0.1","from":"a@example.test"}""");
        await Refused("Email", """{"host":"127.0.0.1","from":"a@example.test","to":["not an address"]}""");
        await Refused("Email", """{"host":"","from":"a@example.test","to":["b@example.test"]}""");
        await Refused("BrinoRexInbox", """{"baseUrl":"http://127.0.0.1:1","clientId":"c","recipients":["r"]}""");
        await Refused("BrinoRexInbox", """{"baseUrl":"http://127.0.0.1:1","recipients":["r"]}""", "s");
        await Refused("Sms", "{}");
        await Refused("Webhook", """{"url":"http://127.0.0.1:1/"}""", events: ["Exploded"]);
        // A project id that does not exist is refused too.
        await client.Post("/api/manage/notification-channels", new { name = "bad", kind = "Webhook", configJson = "{}", projectId = Guid.NewGuid() }, HttpStatusCode.BadRequest);

        var ok = await Channel(projectId, "Webhook", new { url = "http://127.0.0.1:1/" }, null);
        // A channel created with no events is subscribed to Failed only.
        Assert.Equal(["Failed"], ok["events"]!.AsArray().Select(e => (string)e!).ToArray());
        // Reuses the name of the channel just created in the same project; the request must be
        // refused with 400.
        await client.Post("/api/manage/notification-channels", new { name = (string)ok["name"]!, kind = "Webhook", configJson = "{}", projectId }, HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task Rules_DeliveryErrorsAreRecordedAsFailedReceipts()
    {
        // Every request to this listener is answered with 500.
        using var target = new Listener { Status = 500 };
        var (projectId, _, _, _) = await Pipeline(client, ("mock", "{}"));
        var channel = await Channel(projectId, "Webhook", new { url = target.Url("/hook") }, null);
        var result = await Test(channel);
        Assert.False((bool)result["success"]!);
        // One request recorded: the failed test send is not retried while the request is handled.
        Assert.Single(target.Received);
        var stored = (await client.Get($"/api/manage/notification-channels/{channel["id"]}"))["lastDelivery"]!;
        Assert.False((bool)stored["success"]!);
        Assert.False(string.IsNullOrEmpty((string?)stored["error"]));
        // The stored error must not contain the target URL.
        Assert.DoesNotContain(target.Url("/hook"), stored.ToJsonString());

        // FreePort returns a port with no listener, so the SMTP connection fails and the test send
        // reports failure.
        var noSmtp = await Channel(projectId, "Email", new { host = "127.0.0.1", port = FreePort(), from = "a@example.test", to = new[] { "b@example.test" } }, null);
        Assert.False((bool)(await Test(noSmtp))["success"]!);
    }

    [Fact]
    public async Task MonitorRecordsProbesAndNotifiesOnChange()
    {
        // One listener plays both the monitored service (/health) and the webhook target
        // (/notify); Bodies("/notify") keeps the two apart.
        using var service = new Listener();
        using var inbox = new Stub("brinorex-inbox", "--client", "deploy-center:client-secret");
        var (projectId, _, pipelineId, _) = await Pipeline(client, ("mock", "{}"));
        // The webhook receives Down and Recovered, while the Inbox channel below receives Down
        // only.
        await Channel(projectId, "Webhook", new { url = service.Url("/notify") }, null, "Down", "Recovered");
        await Channel(projectId, "BrinoRexInbox", new { baseUrl = inbox.Url, clientId = "deploy-center", recipients = new[] { "ops" } }, "client-secret", "Down");
        // A raw string with $$ so single braces are literal JSON and {{...}} interpolates; the
        // monitor request carries no project id, and the probe's pipelineId is what ties it to
        // this project, whose channels are the ones notified.
        var probes = $$"""{"intervalSeconds":1,"probes":[{"name":"health","url":"{{service.Url("/health")}}","expectedStatus":200,"timeoutSeconds":2,"pipelineId":"{{pipelineId}}"}]}""";
        var monitor = await client.Post("/api/manage/monitors", new { name = "web " + Guid.NewGuid().ToString("N")[..6], probesJson = probes });
        var url = $"/api/manage/monitors/{monitor["id"]}";
        Assert.NotEqual(default, DateTimeOffset.Parse((string)monitor["createdAt"]!));

        async Task<bool> Status(string status) => (string?)(await client.Get(url))["lastStatus"] == status;
        await Until(() => Status("Up"), "Up");
        // Every later probe now sees 503, which doesn't match expectedStatus 200, so the monitor
        // goes Down.
        service.Status = 503;
        await Until(() => Status("Down"), "Down");
        await Until(() => Task.FromResult(service.Bodies("/notify").Any()), "the Down notification");
        service.Status = 200;
        await Until(() => Status("Up"), "Up again");
        // Exactly two webhook notifications, Down then Recovered; probes alone on an Up monitor
        // produce none.
        await Until(() => Task.FromResult(service.Bodies("/notify").Count() == 2), "the Recovered notification");
        Assert.Equal(["Down", "Recovered"], service.Bodies("/notify").Select(b => (string)b["event"]!).ToArray());
        // lastResultJson is a JSON string holding one result per probe, here the single health
        // probe's last status code.
        var result = JsonNode.Parse((string)(await client.Get(url))["lastResultJson"]!)!.AsArray().Single()!;
        Assert.Equal(200, (int)result["statusCode"]!);
        // A later outage of the same monitor is a new Inbox message, not a replay of the first.
        service.Status = 503;
        await Until(() => Status("Down"), "Down again");
        // A second Down after recovery must produce a second Inbox message, giving a count of 2 in
        // this test's own Stub.
        await Until(async () => (await InboxMessages(inbox)).Count == 2, "the second Down message in the Inbox");

        Assert.Contains((await client.Get("/api/manage/monitors")).AsArray(), m => (string)m!["id"]! == (string)monitor["id"]!);
        var updated = await client.Put(url, new { name = "renamed", isEnabled = true, probesJson = probes });
        Assert.Equal("renamed", (string)updated["name"]!);
        // Toggle flips the enabled flag, here from true (set by the PUT) to false.
        Assert.False((bool)(await client.Post(url + "/toggle", null))["isEnabled"]!);
        await client.Delete(url);
        await client.Get(url, expect: HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Rules_MonitorWithUnusableProbesIsMarkedInvalid()
    {
        // An unusable probe URL is accepted at creation and is only marked Invalid later by the
        // monitor worker, whereas malformed probesJson is refused at once with 400.
        var monitor = await client.Post("/api/manage/monitors", new { name = "broken", probesJson = """{"probes":[{"url":"not a url"}]}""" });
        await Until(async () => (string?)(await client.Get($"/api/manage/monitors/{monitor["id"]}"))["lastStatus"] == "Invalid", "Invalid");
        await client.Post("/api/manage/monitors", new { name = "x", probesJson = "{" }, HttpStatusCode.BadRequest);
    }
}
