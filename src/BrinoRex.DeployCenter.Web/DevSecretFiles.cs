/*
 * Loads and saves OAuth client credentials as one indented JSON file in the directory above the
 * content root, moving a copy found under the content root there on first read. Read falls back to
 * the legacy path only when the central file is absent, and turns any read or parse failure into
 * an empty AuthSecrets; Write replaces the whole central file. The AuthSecrets tree follows the
 * Authentication:Provider:Key configuration layout, with one section per provider.
 */
using System.Text.Json;

namespace BrinoRex.DeployCenter.Web;

/// <summary>Central dev secret file under the repository's <c>.dev/auth-secrets.json</c> (outside tool-generated <c>src/.dev/</c>).</summary>
public static class DevSecretFiles
{
    public const string RelativePath = ".dev/auth-secrets.json";

    /// <summary>Former location under the content root (<c>src/.dev/</c>) — merged then migrated to <see cref="RelativePath"/>.</summary>
    public const string LegacyRelativePathUnderContentRoot = ".dev/auth-secrets.json";

    public static string GetAbsolutePath(IWebHostEnvironment env)
    {
        // The parent of the content root is the base, so content root /repo/src gives
        // /repo/.dev/auth-secrets.json; swapping the separator keeps the relative path valid on
        // Windows.
        var deployCenterDirectory = Path.GetFullPath(Path.Combine(env.ContentRootPath, ".."));
        return Path.Combine(deployCenterDirectory, RelativePath.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// Same relative string as RelativePath but rooted at the content root itself, e.g.
    /// /repo/src/.dev/auth-secrets.json.
    /// </summary>
    private static string GetLegacyAbsolutePath(IWebHostEnvironment env)
        => Path.Combine(env.ContentRootPath, LegacyRelativePathUnderContentRoot.Replace('/', Path.DirectorySeparatorChar));

    public static AuthSecrets Read(IWebHostEnvironment env)
    {
        var path = GetAbsolutePath(env);
        // Once the central file exists, the legacy file is no longer read.
        if (!File.Exists(path))
        {
            var legacy = GetLegacyAbsolutePath(env);
            if (File.Exists(legacy))
            {
                var merged = ReadFromPathOrDefault(legacy);
                // Failures in writing or deleting are swallowed, so the caller still gets the
                // legacy contents; if Write throws, the delete is skipped and the legacy file
                // stays for the next read.
                try
                {
                    Write(env, merged);
                    try
                    {
                        File.Delete(legacy);
                    }
                    catch
                    {
                        // Best-effort; merged content is already written to the central path.
                    }
                }
                catch
                {
                    // Disk/full errors: caller still sees merged; central path stages next save.
                }

                return merged;
            }

            return new AuthSecrets();
        }

        return ReadFromPathOrDefault(path);
    }

    public static void Write(IWebHostEnvironment env, AuthSecrets secrets)
    {
        var path = GetAbsolutePath(env);
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // The whole tree is serialised, so sections the caller left unset are written as nulls and
        // replace what was on disk.
        var json = JsonSerializer.Serialize(secrets, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(path, json);
    }

    private static AuthSecrets ReadFromPathOrDefault(string path)
    {
        try
        {
            var json = File.ReadAllText(path);
            // A missing, unreadable or malformed file, or a literal JSON null, yields an empty
            // AuthSecrets; default options match property names case-sensitively.
            return JsonSerializer.Deserialize<AuthSecrets>(json) ?? new AuthSecrets();
        }
        catch
        {
            return new AuthSecrets();
        }
    }
}

public class AuthSecrets
{
    /// <summary>
    /// Sections start as empty instances, so a freshly created object can be navigated without null
    /// checks.
    /// </summary>
    public AuthenticationSection Authentication { get; set; } = new();
}

public class AuthenticationSection
{
    public GoogleSection Google { get; set; } = new();

    public MicrosoftSection Microsoft { get; set; } = new();

    public AppleSection Apple { get; set; } = new();

    public WeChatSection WeChat { get; set; } = new();

    public AlipaySection Alipay { get; set; } = new();
}

public class GoogleSection
{
    public string? ClientId { get; set; }

    public string? ClientSecret { get; set; }
}

public class MicrosoftSection
{
    public string? ClientId { get; set; }

    public string? ClientSecret { get; set; }
}

public class AppleSection
{
    public string? ClientId { get; set; }

    public string? ClientSecret { get; set; }
}

public class WeChatSection
{
    public string? ClientId { get; set; }

    public string? ClientSecret { get; set; }
}

public class AlipaySection
{
    public string? AppId { get; set; }

    public string? PrivateKeyPem { get; set; }
}
