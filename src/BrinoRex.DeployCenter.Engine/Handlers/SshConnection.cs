/*
 * Builds SSH.NET connection settings from a step's JSON config and opens a client with them. Bad
 * settings and refused connections both surface as InvalidOperationException prefixed with the
 * handler type. Create lists the key method before the password method when both are given.
 * ConnectAsync rewraps the connection-level SSH.NET and socket exceptions with user, host and port
 * in the message.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Renci.SshNet;
using Renci.SshNet.Common;
using ConnectionInfo = Renci.SshNet.ConnectionInfo;

namespace BrinoRex.DeployCenter.Engine.Handlers;

/// <summary>
/// SSH target of <c>ssh.exec</c> and <c>ssh.scp</c>: config <c>host</c>, <c>port</c> (22), <c>username</c> and either
/// <c>password</c> or <c>privateKey</c> (PEM/OpenSSH text, e.g. a secret reference).
/// </summary>
public static class SshConnection
{
    public static ConnectionInfo Create(JsonElement config, string handlerType)
    {
        var host = HandlerSettings.Required(config, "host", handlerType);
        var user = HandlerSettings.Required(config, "username", handlerType);
        var methods = new List<AuthenticationMethod>();
        if (HandlerSettings.Text(config, "privateKey") is { } key)
            methods.Add(new PrivateKeyAuthenticationMethod(user,
                new PrivateKeyFile(new MemoryStream(Encoding.UTF8.GetBytes(key.Replace("\\n", "\n"))))));
        if (HandlerSettings.Text(config, "password") is { } password)
            methods.Add(new PasswordAuthenticationMethod(user, password));
        // At least one method is required, and the check throws before any network access.
        if (methods.Count == 0)
            throw new InvalidOperationException($"{handlerType}: config 'password' or 'privateKey' is required.");
        return new ConnectionInfo(host, HandlerSettings.Int(config, "port", 22), user, [.. methods]);
    }

    /// <summary>Connects, turning a refused login or connection into a clear error.</summary>
    public static async Task ConnectAsync(BaseClient client, ConnectionInfo info, string handlerType, CancellationToken ct)
    {
        try
        {
            await client.ConnectAsync(ct);
        }
        catch (Exception ex) when (ex is SshAuthenticationException or SocketException or SshConnectionException or SshOperationTimeoutException)
        {
            // Exceptions outside the filtered types, cancellation included, pass through
            // unchanged; the original is kept as the inner exception.
            throw new InvalidOperationException(
                $"{handlerType}: cannot connect to {info.Username}@{info.Host}:{info.Port}: {ex.Message}", ex);
        }
    }
}
