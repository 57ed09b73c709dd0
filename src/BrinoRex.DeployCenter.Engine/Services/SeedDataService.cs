/*
 * Seeds the store. For each distinct registered handler type it makes sure a built-in step
 * template exists and that the template's latest version matches the defaults in BuiltIns.
 * SeedAsync adds a sample project with one environment, one pipeline and one mock step. Both
 * methods look up existing rows before adding. Running them again on a seeded store therefore adds
 * nothing, unless the built-in defaults have changed since the last version was stored.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Engine.Services;

/// <summary>Built-in step templates (every start) and the Development sample data (only when seeding is on).</summary>
public sealed class SeedDataService(
    IEnumerable<IDeploymentHandler> handlers,
    IStepTemplateRepository templates,
    IProjectRepository projects,
    IProjectEnvironmentRepository environments,
    IPipelineRepository pipelines,
    IPipelineStepRepository steps)
{
    /// <summary>
    /// A built-in template's key is this prefix followed by the handler type, so the 'ssh.exec'
    /// handler's template has the key 'builtin.ssh.exec'.
    /// </summary>
    public const string BuiltInKeyPrefix = "builtin.";
    /// <summary>
    /// SeedAsync uses this project key as its marker: when a project with this key exists, nothing
    /// is seeded.
    /// </summary>
    private const string SampleProjectKey = "sample";

    /// <summary>Name and default handler config of the built-in template per handler type; the handlers registered decide which exist.</summary>
    private static readonly Dictionary<string, (string Name, string ConfigJson)> BuiltIns = new(StringComparer.Ordinal)
    {
        ["mock"] = ("Mock step", """{"message":"mock step","fail":false}"""),
        ["delay"] = ("Wait", """{"seconds":5}"""),
        ["fs.copy"] = ("Copy files", """{"source":"build","target":"/srv/app","overwrite":true,"clean":false}"""),
        ["artifact.publish"] = ("Publish artifacts", """{"paths":["out"]}"""),
        ["local.shell"] = ("Run a shell script", """{"script":"echo hello","shell":"bash"}"""),
        ["ftp.upload"] = ("Upload over FTP", """{"host":"","port":21,"username":"","password":"{{ secret:FTP_PASSWORD }}","source":"out","remoteDirectory":"/"}"""),
        ["ssh.exec"] = ("Run over SSH", """{"host":"","port":22,"username":"","privateKey":"{{ secret:SSH_KEY }}","command":"uptime"}"""),
        ["ssh.scp"] = ("Copy over SCP", """{"host":"","port":22,"username":"","privateKey":"{{ secret:SSH_KEY }}","source":"out","target":"/srv/app"}"""),
        ["svn.checkout"] = ("Check out from Subversion", """{"url":"","revision":"HEAD","target":"source"}"""),
        ["git.checkout"] = ("Check out from Git", """{"repository":"","branch":"main","target":"source","depth":1}"""),
        ["docker.run"] = ("Run a container", """{"image":"alpine:3","command":["echo","hello"],"pull":false}"""),
        ["strategy.blue-green"] = ("Blue-green deploy", """{"slots":["blue","green"],"deployUrl":"http://127.0.0.1/deploy/{slot}","healthUrl":"http://127.0.0.1/{slot}/health","switchUrl":"http://127.0.0.1/switch/{slot}"}"""),
        ["strategy.canary"] = ("Canary deploy", """{"deployUrl":"http://127.0.0.1/deploy/{slot}","trafficUrl":"http://127.0.0.1/traffic/{slot}/{percent}","checkUrl":"http://127.0.0.1/{slot}/health","stages":[10,50,100],"stageDelaySeconds":30}"""),
        ["strategy.rollback"] = ("Roll back", """{"switchUrl":"http://127.0.0.1/switch/{slot}"}"""),
        ["brinorex.app.publish"] = ("Publish app build", """{"store":"GooglePlay","applicationIdentifier":"","package":"out/app.aab","version":"1.0.0","buildNumber":"1"}"""),
        ["brinorex.app.verify"] = ("Verify app release", """{"store":"GooglePlay","applicationIdentifier":"","expectedState":"ReadyForDistribution"}"""),
    };

    public async Task EnsureBuiltInStepTemplatesAsync(CancellationToken ct = default)
    {
        // Types are deduplicated and sorted ordinally. Several handlers that share a type give one
        // template, and the templates are processed in a stable order.
        foreach (var type in handlers.Select(h => h.Type).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            // A registered type with no BuiltIns entry still gets a template, named after the type
            // and using an empty JSON object as its config. A BuiltIns entry with no registered
            // handler gets no template.
            var (name, configJson) = BuiltIns.TryGetValue(type, out var known) ? known : (type, "{}");
            var key = BuiltInKeyPrefix + type;
            var template = await templates.GetByKeyAsync(key, ct);
            // The template row is created only once. Later runs find it by key and can only add
            // versions to it.
            if (template is null)
            {
                template = new StepTemplate
                {
                    Id = Guid.NewGuid(), Key = key, Name = name, HandlerType = type,
                    Description = $"Built-in template for the {type} handler.", CreatedAt = DateTimeOffset.UtcNow
                };
                await templates.AddAsync(template, ct);
            }

            var latest = await templates.GetLatestVersionAsync(template.Id, ct);
            // A new version is added for a new template, and whenever the latest version differs
            // from the defaults in handler type, name or config. The config is compared as an
            // exact string, so even a whitespace change in BuiltIns adds a version.
            if (latest is null || latest.HandlerType != type || latest.DefaultStepName != name || latest.HandlerConfigJson != configJson)
            {
                await templates.AddVersionAsync(template.Id, new StepTemplateVersion
                {
                    HandlerType = type, DefaultStepName = name, HandlerConfigJson = configJson, CreatedBy = "system"
                }, ct);
            }
        }
    }

    /// <summary>Development sample: a project with one environment and a pipeline holding one mock step. Skipped when present.</summary>
    public async Task SeedAsync(CancellationToken ct = default)
    {
        // Only the project is checked. When it is missing, every row below is added again with new
        // ids.
        if (await projects.GetByKeyAsync(SampleProjectKey, ct) is not null)
            return;

        var project = new Project { Id = Guid.NewGuid(), Key = SampleProjectKey, Name = "Sample project", Description = "Development sample data." };
        await projects.AddAsync(project, ct);
        var environment = new ProjectEnvironment { Id = Guid.NewGuid(), ProjectId = project.Id, EnvironmentKey = "dev", EnvironmentName = "Development" };
        await environments.AddAsync(environment, ct);
        var pipeline = new Pipeline { Id = Guid.NewGuid(), ProjectId = project.Id, Key = "sample-deploy", Name = "Sample deploy", TargetEnvironmentId = environment.Id };
        await pipelines.AddAsync(pipeline, ct);
        // The sample step reuses the mock entry's name and config. The indexer throws if BuiltIns
        // has no 'mock' entry.
        var (name, configJson) = BuiltIns["mock"];
        await steps.AddAsync(new PipelineStep
        {
            Id = Guid.NewGuid(), PipelineId = pipeline.Id, Order = 1, Name = name, HandlerType = "mock", HandlerConfigJson = configJson
        }, ct);
    }
}
