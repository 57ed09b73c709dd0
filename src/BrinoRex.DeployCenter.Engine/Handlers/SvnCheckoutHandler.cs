using BrinoRex.DeployCenter.Application;

namespace BrinoRex.DeployCenter.Engine.Handlers;

/// <summary>
/// <c>svn.checkout</c>: checks out <c>url</c> at <c>revision</c> (default HEAD) into <c>target</c> (work directory
/// relative, default "source"), or switches it to <c>url</c> when it is already a working copy. <c>username</c>/<c>password</c> are
/// passed to svn without caching (the password on its standard input). Uses the installed <c>svn</c>.
/// </summary>
public sealed class SvnCheckoutHandler : IDeploymentHandler
{
    public string Type => "svn.checkout";

    public async Task<HandlerResult> ExecuteAsync(HandlerExecutionContext context, CancellationToken ct = default)
    {
        var config = context.Config;
        var url = HandlerSettings.Required(config, "url", Type);
        // The HEAD default applies to both checkout and switch.
        var revision = HandlerSettings.Text(config, "revision") ?? "HEAD";
        var target = HandlerSettings.LocalPath(context, HandlerSettings.Text(config, "target") ?? "source");
        List<string> common = ["--non-interactive", "--no-auth-cache", "--revision", revision];
        if (HandlerSettings.Text(config, "username") is { } user) common.AddRange(["--username", user]);
        var password = HandlerSettings.Text(config, "password");
        // The password goes to svn's standard input, not its arguments, so it never appears in the
        // logged command line.
        if (password is not null) common.Add("--password-from-stdin");

        // A .svn folder marks an existing working copy, which is switched to the url rather than
        // checked out again.
        var isWorkingCopy = Directory.Exists(Path.Combine(target, ".svn"));
        List<string> arguments = isWorkingCopy ? ["switch", .. common, url, target] : ["checkout", .. common, url, target];
        var code = await HandlerSettings.RunProcessAsync(context, "svn", arguments, context.WorkDirectory, ct, input: password);
        return code == 0
            ? HandlerResult.Ok()
            : HandlerResult.Fail($"svn.checkout: {(isWorkingCopy ? "switch" : "checkout")} of {url} at revision {revision} failed (svn exit code {code}); see the log.");
    }
}
