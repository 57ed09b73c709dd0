/*
 * Exposes two read-only endpoints under /api/filebrowser, gated by the DeveloperOrAdmin policy:
 * one lists a directory and one returns a small file's text. Both resolve the request path to an
 * absolute path and accept it only if it lies within a root from ResolveAllowedRoots. That root
 * list comes from FileBrowser:AllowedRoots, or from the process working directory when none are
 * set. IsPathAllowed normalises both sides the same way, trimming trailing separators, so a root
 * and any path under it compare consistently.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.IO;
using Microsoft.Extensions.Configuration;

namespace BrinoRex.DeployCenter.Web;

public static class FileBrowserEndpoints
{
    public static void MapFileBrowserEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/filebrowser")
            .RequireAuthorization("DeveloperOrAdmin");

        // GET /api/filebrowser/list - List files and directories
        group.MapGet("/list", async (string? path, IConfiguration configuration, CancellationToken ct) =>
        {
            try
            {
                string directoryPath;
                // With no path, the listing starts at the first allowed root; ResolveAllowedRoots
                // always returns at least one entry, so index 0 exists.
                if (string.IsNullOrWhiteSpace(path))
                {
                    var allowedRootsDefault = ResolveAllowedRoots(configuration);
                    directoryPath = allowedRootsDefault[0];
                }
                else
                {
                    try
                    {
                        // Relative paths resolve against the process working directory, not
                        // against a configured root, so they pass only if that directory lies
                        // inside a root.
                        directoryPath = Path.IsPathRooted(path)
                            ? Path.GetFullPath(path)
                            : Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, path));
                    }
                    catch (Exception ex)
                    {
                        // Only malformed paths that make GetFullPath throw reach this 400; the
                        // root check follows.
                        return Results.BadRequest(new { error = $"Invalid path format: {ex.Message}" });
                    }
                }

                // Security: Only allow paths within allowed roots (or the current directory when none configured).
                var allowedRoots = ResolveAllowedRoots(configuration);
                if (!IsPathAllowed(directoryPath, allowedRoots))
                {
                    return Results.BadRequest(new { error = "Path is not allowed. Only paths within the current working directory or system root are allowed." });
                }

                // An allowed path that is a file rather than a directory also gets 404 here.
                if (!Directory.Exists(directoryPath))
                {
                    return Results.NotFound(new { error = $"Directory not found: {directoryPath}" });
                }

                var items = new List<FileBrowserItem>();

                // Get directories
                try
                {
                    // Access denied while enumerating leaves that half of the listing empty
                    // instead of failing the request; directories and files are caught separately,
                    // so one can succeed without the other.
                    var directories = Directory.GetDirectories(directoryPath);
                    foreach (var dir in directories)
                    {
                        // Entries carrying the Hidden attribute are left out.
                        var dirInfo = new DirectoryInfo(dir);
                        // Skip hidden/system directories
                        if ((dirInfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                        {
                            items.Add(new FileBrowserItem
                            {
                                Name = dirInfo.Name,
                                Path = dir,
                                Type = "directory",
                                Size = null,
                                Modified = dirInfo.LastWriteTime
                            });
                        }
                    }
                }
                catch (UnauthorizedAccessException) { }

                // Get files
                try
                {
                    var files = Directory.GetFiles(directoryPath);
                    foreach (var file in files)
                    {
                        var fileInfo = new FileInfo(file);
                        // Skip hidden files
                        if ((fileInfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                        {
                            items.Add(new FileBrowserItem
                            {
                                Name = fileInfo.Name,
                                Path = file,
                                Type = "file",
                                Size = fileInfo.Length,
                                Modified = fileInfo.LastWriteTime
                            });
                        }
                    }
                }
                catch (UnauthorizedAccessException) { }

                // Sort: directories first, then files, alphabetically
                items = items
                    .OrderBy(i => i.Type == "file" ? 1 : 0)
                    .ThenBy(i => i.Name)
                    .ToList();

                // parentPath is null at a filesystem root and can point above an allowed root;
                // listing it is then refused by the root check.
                return Results.Ok(new
                {
                    currentPath = directoryPath,
                    items = items,
                    parentPath = Directory.GetParent(directoryPath)?.FullName
                });
            }
            catch (Exception ex)
            {
                return Results.Problem(ex.Message);
            }
        });

        // GET /api/filebrowser/content - Read file content (for reading specs)
        group.MapGet("/content", async (IConfiguration configuration, string path, CancellationToken ct) =>
        {
            try
            {
                // Security: Only allow paths within allowed roots (or the current directory when none configured).
                var allowedRoots = ResolveAllowedRoots(configuration);
                // The path is checked as sent; IsPathAllowed resolves it to a full path
                // internally, so a relative path is judged against the working directory.
                if (!IsPathAllowed(path, allowedRoots))
                {
                    return Results.BadRequest(new { error = "Path is not allowed" });
                }

                if (!File.Exists(path))
                {
                    return Results.NotFound(new { error = "File not found" });
                }

                var fileInfo = new FileInfo(path);
                // The limit is 1,048,576 bytes; a file of exactly that size is still returned.
                if (fileInfo.Length > 1024 * 1024) // 1MB limit
                {
                    return Results.BadRequest(new { error = "File is too large for preview" });
                }

                // The text is read with the default encoding detection; size reports the byte
                // length measured before the read.
                var content = await File.ReadAllTextAsync(path, ct);
                return Results.Ok(new
                {
                    path = path,
                    content = content,
                    size = fileInfo.Length
                });
            }
            catch (Exception ex)
            {
                return Results.Problem(ex.Message);
            }
        });
    }

    /// <summary>
    /// Roots are normalised once per request, so configuration changes apply without a restart.
    /// </summary>
    internal static IReadOnlyList<string> ResolveAllowedRoots(IConfiguration configuration)
    {
        // Operator-configured roots (set these to the directories that hold your .yaml pipeline
        // specs, e.g. the repo checkout) take precedence over the process CWD. A host that runs from
        // a publish directory can't resolve relative spec paths against the
        // source tree unless an absolute root is configured here.
        var configured = configuration
            .GetSection("FileBrowser:AllowedRoots")
            .Get<string[]>();
        // Blank entries are dropped and trailing separators trimmed, e.g. "/srv/specs/" becomes
        // "/srv/specs". A root of "/" trims to an empty string, which still matches every absolute
        // Unix path through the separator-prefixed comparison.
        var roots = (configured ?? Array.Empty<string>())
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(r => Path.GetFullPath(r).TrimEnd('\\', '/'))
            .ToList();
        // An empty or missing section, or one holding only blank entries, falls back to the
        // working directory.
        if (roots.Count == 0)
        {
            // No configuration: fall back to the current working directory.
            roots.Add(Path.GetFullPath(Environment.CurrentDirectory)
                .TrimEnd('\\', '/'));
        }
        return roots;
    }

    /// <summary>
    /// A path matches a root if it equals it or starts with the root plus a separator, so
    /// "/srv/specs-old" does not match root "/srv/specs". Comparison ignores case on every
    /// platform.
    /// </summary>
    internal static bool IsPathAllowed(string path, IReadOnlyList<string> allowedRoots)
    {
        try
        {
            var candidate = Path.GetFullPath(path)
                .TrimEnd('\\', '/');
            foreach (var root in allowedRoots)
            {
                if (candidate.Equals(root, StringComparison.OrdinalIgnoreCase) ||
                    candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                    candidate.StartsWith(root + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
        catch
        {
            // Any path that GetFullPath cannot resolve is treated as not allowed.
            return false;
        }
    }

}
