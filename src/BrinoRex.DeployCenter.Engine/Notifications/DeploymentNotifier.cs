/*
 * Fans a deployment event out to notification channels. NotifyAsync loads the pipeline and lists
 * the enabled channels of its project. It keeps those whose comma-separated Events text names the
 * event kind and hands each one in turn to DeliverAsync. DeliverAsync picks the sender for the
 * channel kind, decrypts the channel secret and sends. It then records a JSON receipt built by
 * SerializeReceipt for a success or a non-cancellation failure. Errors are logged rather than
 * thrown unless the token was cancelled.
 */
using System.Text.Json;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Web;
using Microsoft.Extensions.Logging;

namespace BrinoRex.DeployCenter.Engine.Notifications;

/// <summary>
/// Routes an event to the enabled channels of the pipeline's project that subscribe to its kind, through the
/// sender of each channel's kind, and records a delivery receipt on the channel. Failures are logged, never thrown.
/// </summary>
public sealed class DeploymentNotifier(
    IPipelineRepository pipelines,
    INotificationChannelRepository channels,
    IEnumerable<INotificationSender> senders,
    ISecretCipher cipher,
    ILogger<DeploymentNotifier> logger) : IDeploymentNotifier
{
    public async Task NotifyAsync(DeploymentEvent evt, CancellationToken ct = default)
    {
        try
        {
            var pipeline = await pipelines.GetByIdAsync(evt.PipelineId, ct);
            // An unknown pipeline id quietly notifies nobody.
            if (pipeline is null) return;
            var eventName = evt.Kind.ToString();
            foreach (var channel in await channels.GetEnabledByProjectAsync(pipeline.ProjectId, ct))
            {
                // Entries are trimmed and compared case-insensitively, so Events " succeeded,
                // Failed " matches kind Failed; null or empty Events subscribes to nothing.
                var subscribed = (channel.Events ?? string.Empty)
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Contains(eventName, StringComparer.OrdinalIgnoreCase);
                // Channels are served one after another. An exception from recording a receipt
                // escapes DeliverAsync into the outer catch and ends the loop, so later channels
                // are not tried.
                if (subscribed) await DeliverAsync(channel, evt, ct);
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            logger.LogError(ex, "Notifying {Kind} of {SourceId} failed.", evt.Kind, evt.SourceId);
        }
    }

    private async Task DeliverAsync(NotificationChannel channel, DeploymentEvent evt, CancellationToken ct)
    {
        // Taken before the send, so the receipt shows when the attempt began rather than when it
        // ended.
        var attemptedAt = DateTimeOffset.UtcNow;
        string receipt;
        bool successful;
        try
        {
            var sender = senders.FirstOrDefault(s => s.Kind == channel.Kind)
                         ?? throw new InvalidOperationException($"No notification sender is registered for kind '{channel.Kind}'.");
            var secret = string.IsNullOrEmpty(channel.SecretCipher) ? null : cipher.Unprotect(channel.SecretCipher);
            var result = await sender.SendAsync(channel, evt, secret, ct);
            (successful, receipt) = (true, SerializeReceipt(attemptedAt, successful: true, result: result));
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            logger.LogWarning(ex, "Notification channel {ChannelId} could not deliver {Kind}.", channel.Id, evt.Kind);
            // Only InvalidOperationException messages reach the stored receipt; any other
            // exception gets a generic text, and its details go to the log above.
            var error = ex is InvalidOperationException ? ex.Message : "Notification could not be delivered. Check the channel settings and server logs.";
            (successful, receipt) = (false, SerializeReceipt(attemptedAt, successful: false, result: null, error: error));
        }

        await channels.RecordDeliveryAsync(channel.Id, attemptedAt, successful, receipt, ct);
    }

    /// <summary>The stored receipt JSON, in the shape of <see cref="NotificationDeliveryReceiptDto"/> (web casing).</summary>
    public static string SerializeReceipt(DateTimeOffset attemptedAt, bool successful, NotificationDeliveryResult? result, string? error = null)
        => JsonSerializer.Serialize(new NotificationDeliveryReceiptDto(
            attemptedAt,
            successful,
            result?.ReceiptId,
            result?.DeliveredCount,
            result?.Audience,
            result?.IdempotentReplay ?? false,
            result?.Detail,
            error), NotificationConfig.Web);
}
