/*
 * Clones a repository with the git CLI into a folder under the job work directory, then optionally
 * detaches at one commit and logs the checked-out head. Branch and commit come from the step
 * config or, failing that, the execution's trigger. Every git call goes through
 * HandlerSettings.RunProcessAsync with the same environment, so prompts stay off and any
 * credentials reach each call.
 */
using BrinoRex.DeployCenter.Application;

namespace BrinoRex.DeployCenter.Engine.Handlers;

/// <summary>
/// <c>git.checkout</c>: clones <c>repository</c> into <c>target</c> (work directory relative, default "source") at
/// <c>branch</c> (a branch or tag; default: the execution's trigger ref, else the remote's default) and, when given,
/// <c>commit</c> (default: the trigger's commit). <c>depth</c> makes a shallow clone; <c>username</c>/<c>password</c> are
/// used for http(s) remotes. Uses the installed <c>git</c>.
/// </summary>
public sealed class GitCheckoutHandler : IDeploymentHandler
{
    public string Type => "git.checkout";

    public async Task<HandlerResult> ExecuteAsync(HandlerExecutionContext context, CancellationToken ct = default)
    {
        var config = context.Config;
        var repository = HandlerSettings.Required(config, "repository", Type);
        // A trigger ref such as "refs/heads/main" becomes "main"; with no branch and no trigger
        // ref, --branch is omitted and git clones the remote's default branch.
        var branch = HandlerSettings.Text(config, "branch") ?? ShortRef(context.Execution.TriggerRef);
        var commit = HandlerSettings.Text(config, "commit") ?? context.Execution.TriggerCommitSha;
        var target = HandlerSettings.LocalPath(context, HandlerSettings.Text(config, "target") ?? "source");
        const string git = "git";
        // With prompts off, git fails on a missing credential instead of waiting for console input
        // that will never come.
        var environment = new Dictionary<string, string> { ["GIT_TERMINAL_PROMPT"] = "0" };
        if (HandlerSettings.Text(config, "username") is { } user && Uri.TryCreate(repository, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https")
        {
            // A credential helper hands them over from the environment: neither git's arguments nor the clone's config hold them.
            environment["DEPLOYCENTER_GIT_USERNAME"] = user;
            environment["DEPLOYCENTER_GIT_PASSWORD"] = HandlerSettings.Text(config, "password") ?? "";
            // The first entry, with an empty value, clears any credential helpers already
            // configured, so only the inline helper answers; that helper replies only to "get"
            // requests. A missing password is sent as an empty one.
            environment["GIT_CONFIG_COUNT"] = "2";
            (environment["GIT_CONFIG_KEY_0"], environment["GIT_CONFIG_VALUE_0"]) = ("credential.helper", "");
            (environment["GIT_CONFIG_KEY_1"], environment["GIT_CONFIG_VALUE_1"]) = ("credential.helper",
                "!f() { test \"$1\" = get && echo \"username=$DEPLOYCENTER_GIT_USERNAME\" && echo \"password=$DEPLOYCENTER_GIT_PASSWORD\"; }; f");
        }
        // An existing but empty target is accepted, since git can clone into it.
        if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())
            return HandlerResult.Fail($"git.checkout: target '{target}' exists and is not empty.");

        List<string> clone = ["clone", "--no-progress"];
        if (branch is not null) clone.AddRange(["--branch", branch]);
        // A shallow clone is skipped when a commit is set, because the commit might lie outside
        // the fetched history and the checkout would fail.
        if (HandlerSettings.Int(config, "depth", 0) is > 0 and var depth && commit is null) clone.AddRange(["--depth", depth.ToString()]);
        clone.AddRange([repository, target]);
        if (await HandlerSettings.RunProcessAsync(context, git, clone, context.WorkDirectory, ct, environment) is not 0 and var code)
            return HandlerResult.Fail($"git.checkout: cloning {context.Mask(repository)}{(branch is null ? "" : $" at '{branch}'")} failed (git exit code {code}); see the log.");
        if (commit is not null
            && await HandlerSettings.RunProcessAsync(context, git, ["checkout", "--detach", commit], target, ct, environment) is not 0)
            return HandlerResult.Fail($"git.checkout: commit '{commit}' cannot be checked out.");
        // Its exit code is ignored; this only writes the head's hash and subject to the step log.
        await HandlerSettings.RunProcessAsync(context, git, ["log", "-1", "--format=Checked out %H %s"], target, ct, environment);
        return HandlerResult.Ok();
    }

    /// <summary>
    /// Only the heads and tags prefixes are stripped; any other ref, e.g. "refs/pull/7/merge", is
    /// passed to --branch unchanged.
    /// </summary>
    private static string? ShortRef(string? triggerRef) =>
        triggerRef is null ? null
        : triggerRef.StartsWith("refs/heads/", StringComparison.Ordinal) ? triggerRef["refs/heads/".Length..]
        : triggerRef.StartsWith("refs/tags/", StringComparison.Ordinal) ? triggerRef["refs/tags/".Length..]
        : triggerRef;
}
