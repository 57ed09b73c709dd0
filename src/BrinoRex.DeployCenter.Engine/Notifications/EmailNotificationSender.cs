/*
 * Delivers deployment events as plain-text email through MailKit's SMTP client. ParseConfig
 * validates the channel config and is run again at send time, so SendAsync can use host, from and
 * to with the null-forgiving operator. The secret is the SMTP password and is sent only when a
 * username is configured. SMTP, socket and authentication errors are rethrown as
 * InvalidOperationException naming only the exception type.
 */
using BrinoRex.DeployCenter.Domain;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace BrinoRex.DeployCenter.Engine.Notifications;

/// <summary>
/// Sends a plain-text mail over SMTP (MailKit). ConfigJson:
/// <c>{"host": "smtp.example.com", "port": 587, "security": "auto|none|starttls|ssl", "from": "...", "to": ["..."], "username": "..."}</c>;
/// the secret is the SMTP password (used with <c>username</c>).
/// </summary>
public sealed class EmailNotificationSender : INotificationSender
{
    public sealed record Config(string? Host, int? Port, string? Security, string? From, string[]? To, string? Username);

    public NotificationChannelKind Kind => NotificationChannelKind.Email;

    public static Config ParseConfig(string? configJson)
    {
        var config = NotificationConfig.Parse<Config>(configJson, "Email");
        if (string.IsNullOrWhiteSpace(config.Host))
            throw new InvalidOperationException("Email configuration requires 'host'.");
        // A null port does not match this pattern, so it passes and means 25 at connect time.
        if (config.Port is < 1 or > 65535)
            throw new InvalidOperationException("Email 'port' must be between 1 and 65535.");
        // Matched case-insensitively against the private SecurityMode names, so "StartTLS" and
        // "ssl" both pass.
        if (config.Security is not null && !Enum.TryParse<SecurityMode>(config.Security, true, out _))
            throw new InvalidOperationException("Email 'security' must be 'auto', 'none', 'starttls' or 'ssl'.");
        if (!MailboxAddress.TryParse(config.From ?? string.Empty, out _))
            throw new InvalidOperationException("Email configuration requires a valid 'from' address.");
        // Rejects a missing or empty list and any entry that does not parse; a null entry is tried
        // as an empty string and fails.
        if (config.To is not { Length: > 0 } || config.To.Any(to => !MailboxAddress.TryParse(to ?? string.Empty, out _)))
            throw new InvalidOperationException("Email configuration requires 'to' as a list of valid addresses.");
        return config;
    }

    public async Task<NotificationDeliveryResult> SendAsync(NotificationChannel channel, DeploymentEvent evt, string? secret, CancellationToken ct = default)
    {
        var config = ParseConfig(channel.ConfigJson);
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(config.From!));
        message.To.AddRange(config.To!.Select(MailboxAddress.Parse));
        // Example subject: "[Deploy Center] Failed: Ops mail" for a Failed event on a channel
        // named Ops mail.
        message.Subject = $"[Deploy Center] {evt.Kind}: {channel.Name}";
        message.Body = new TextPart("plain")
        {
            Text = $"{evt.Message}\n\nEvent: {evt.Kind}\nBy: {evt.TriggeredBy}\nAt: {evt.OccurredAt:u}\nSource: {evt.SourceId}\nPipeline: {evt.PipelineId}\n"
        };

        // A missing security value means Auto.
        var mode = Enum.Parse<SecurityMode>(config.Security ?? nameof(SecurityMode.Auto), true);
        // MailKit's timeout is in milliseconds, so this is 15 seconds per operation.
        using var client = new SmtpClient { Timeout = 15000 };
        try
        {
            // Ssl means TLS from the first byte and StartTls upgrades after the greeting; Auto
            // leaves the choice to MailKit.
            await client.ConnectAsync(config.Host!, config.Port ?? 25, mode switch
            {
                SecurityMode.None => SecureSocketOptions.None,
                SecurityMode.StartTls => SecureSocketOptions.StartTls,
                SecurityMode.Ssl => SecureSocketOptions.SslOnConnect,
                _ => SecureSocketOptions.Auto
            }, ct);
            if (!string.IsNullOrEmpty(config.Username))
                await client.AuthenticateAsync(config.Username, secret ?? string.Empty, ct);
            var response = await client.SendAsync(message, ct);
            await client.DisconnectAsync(true, ct);
            // The MIME Message-Id serves as the receipt id, and the server's reply to the send is
            // kept as the detail.
            return new NotificationDeliveryResult(message.MessageId, config.To!.Length, $"{config.To.Length} recipient(s)", false, response);
        }
        catch (Exception ex) when (ex is MailKit.ProtocolException or MailKit.CommandException or AuthenticationException or IOException or System.Net.Sockets.SocketException)
        {
            throw new InvalidOperationException($"The SMTP server did not accept the message ({ex.GetType().Name}).", ex);
        }
    }

    private enum SecurityMode { Auto, None, StartTls, Ssl }
}
