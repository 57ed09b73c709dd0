/*
 * Stores files for a provisioning lease in a per-token directory and serves them only while the
 * lease is live. Reserve creates the directory and writes the expiry as Unix milliseconds. Add
 * writes files into that directory. TryOpen checks the token and the expiry through
 * ActiveDirectory before it opens a file. An expired or unreadable marker makes ActiveDirectory
 * call Revoke, which deletes the whole directory, so expiry takes effect the next time a file is
 * requested.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// Keeps provisioning assets under <c>&lt;DataDirectory&gt;/assets/&lt;token&gt;/</c> with an <c>.expires</c> marker, so
/// a lease that survives a restart can still be served until it expires or is revoked.
/// </summary>
public sealed partial class RunnerProvisioningAssetStore(RunnerProvisioningOptions options) : IRunnerProvisioningAssetStore
{
    private const string ExpiryMarker = ".expires";

    private string Root => Path.Combine(options.DataDirectory, "assets");

    public RunnerProvisioningAssetLease Reserve(DateTimeOffset expiresAt)
    {
        var token = RunnerTokens.Generate();
        var directory = Directory.CreateDirectory(Path.Combine(Root, token));
        // Written with the invariant culture, so the invariant long.TryParse in ActiveDirectory
        // reads back the same digits.
        File.WriteAllText(
            Path.Combine(directory.FullName, ExpiryMarker),
            expiresAt.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture));
        return new RunnerProvisioningAssetLease(token, expiresAt);
    }

    public void Add(string token, string fileName, Stream content)
    {
        // The token directory must already exist from Reserve, otherwise File.Create throws
        // DirectoryNotFoundException; an existing file with the same name is overwritten.
        using var file = File.Create(Path.Combine(Root, token, fileName));
        content.CopyTo(file);
    }

    public bool TryOpen(string token, string fileName, [NotNullWhen(true)] out RunnerProvisioningAssetFile? asset)
    {
        asset = null;
        var directory = ActiveDirectory(token);
        if (directory is null || !SafeName().IsMatch(fileName) || fileName.Contains("..", StringComparison.Ordinal))
        {
            return false;
        }

        var path = Path.Combine(directory, fileName);
        if (!File.Exists(path))
        {
            return false;
        }

        // The .tar.gz test runs first and every test ignores case, so runner.TAR.GZ gets
        // application/gzip and any unlisted extension gets text/plain.
        var contentType = fileName.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase) ? "application/gzip"
            : fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? "application/zip"
            : fileName.EndsWith(".sh", StringComparison.OrdinalIgnoreCase) ? "text/x-shellscript"
            : "text/plain";
        // The caller owns this open stream; sharing Delete lets the file be removed while it is
        // still being read.
        asset = new RunnerProvisioningAssetFile(
            new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete),
            contentType,
            fileName);
        return true;
    }

    public void Revoke(string token)
    {
        if (SafeToken().IsMatch(token ?? string.Empty) && Directory.Exists(Path.Combine(Root, token!)))
        {
            Directory.Delete(Path.Combine(Root, token!), recursive: true);
        }
    }

    private string? ActiveDirectory(string token)
    {
        if (!SafeToken().IsMatch(token ?? string.Empty))
        {
            return null;
        }

        var directory = Path.Combine(Root, token!);
        var marker = Path.Combine(directory, ExpiryMarker);
        if (!File.Exists(marker))
        {
            return null;
        }

        if (long.TryParse(File.ReadAllText(marker), CultureInfo.InvariantCulture, out var expiresAt) &&
            DateTimeOffset.FromUnixTimeMilliseconds(expiresAt) > DateTimeOffset.UtcNow)
        {
            return directory;
        }

        // A past expiry, or a marker that does not parse as a number, deletes the lease's files; a
        // missing marker only returns null.
        Revoke(token!);
        return null;
    }

    [GeneratedRegex("^[A-Za-z0-9_-]{16,}$")]
    private static partial Regex SafeToken();

    /// <summary>
    /// The first character must be a letter or digit, which rules out names such as .expires, so
    /// the marker file is never served; '..' is rejected separately in TryOpen.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._-]*$")]
    private static partial Regex SafeName();
}
