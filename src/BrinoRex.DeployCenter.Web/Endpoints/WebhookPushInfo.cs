/*
 * An immutable record holds five optional push details and keeps one shared instance with every
 * field null.
 */
namespace BrinoRex.DeployCenter.Web;

internal sealed record WebhookPushInfo(
    string? Ref, string? Branch, string? CommitSha, string? CommitMessage, string? Pusher)
{
    /// <summary>
    /// Records compare by value, so any instance with every field null equals this one.
    /// </summary>
    internal static readonly WebhookPushInfo Empty = new(null, null, null, null, null);
}
