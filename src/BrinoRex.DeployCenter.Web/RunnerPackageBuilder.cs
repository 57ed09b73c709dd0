/*
 * Builds or fetches a self-contained runner package for one runtime identifier and returns the
 * archive's path inside the package root. Outside Development, or when no repository checkout is
 * found, a prebuilt bundle from a runner-bundles folder is copied in through a temporary file.
 * Otherwise, and also when no bundle exists but a checkout does, the Runner project is published
 * and its output archived. External commands go through the injected process runner, and the host
 * environment supplies the content root and environment name.
 */
using System.IO.Compression;
using BrinoRex.DeployCenter.Domain.Models;

namespace BrinoRex.DeployCenter.Web;

internal sealed class RunnerPackageBuilder
{
    private readonly IRunnerProvisioningProcessRunner processes;
    private readonly IWebHostEnvironment environment;

    public RunnerPackageBuilder(IRunnerProvisioningProcessRunner processes, IWebHostEnvironment environment)
    {
        this.processes = processes;
        this.environment = environment;
    }

    internal async Task<string> EnsurePackageAsync(
        string packageRoot,
        string runtimeIdentifier,
        CancellationToken ct)
    {
        // For "linux-arm64" this yields linux-arm64.tar.gz in packageRoot, and publishing goes to
        // packageRoot/linux-arm64/publish.
        var packageName = PackageFileName(runtimeIdentifier);
        Directory.CreateDirectory(packageRoot);
        var destination = Path.Combine(packageRoot, packageName);

        var repositoryRoot = FindRepositoryRoot();
        // In Development with a checkout the bundled package is skipped, so a fresh build is made
        // on every call.
        var checkoutDevelopmentBuild =
            IsDevelopmentEnvironment() &&
            repositoryRoot is not null;

        if (!checkoutDevelopmentBuild)
        {
            var bundledPackage = FindBundledPackage(packageName);
            if (bundledPackage is not null)
            {
                await CopyAtomicallyAsync(bundledPackage, destination, ct).ConfigureAwait(false);
                return destination;
            }
        }

        // Reached without a repository only when no non-empty bundle was found.
        if (repositoryRoot is null)
        {
            throw new FileNotFoundException(
                $"Runner bundle '{packageName}' is missing from this Admin release. Republish Admin so runner-bundles contains linux-arm64, osx-arm64, and win-arm64 packages.");
        }

        var output = Path.Combine(packageRoot, runtimeIdentifier, "publish");
        // Clearing earlier publish output keeps files from a previous build out of the archive.
        if (Directory.Exists(output)) Directory.Delete(output, recursive: true);
        Directory.CreateDirectory(output);

        var project = Path.Combine(
            repositoryRoot,
            "src",
            "BrinoRex.DeployCenter.Runner",
            "BrinoRex.DeployCenter.Runner.csproj");

        var publish = await processes.RunAsync(
            "dotnet",
            [
                "publish", project,
                "-c", "Release",
                "-r", runtimeIdentifier,
                "--self-contained", "true",
                "-o", output,
            ],
            repositoryRoot,
            timeoutSeconds: 600,
            ct).ConfigureAwait(false);

        // A failed publish reports at most 800 characters, taken from stderr or, if that is blank,
        // from stdout.
        if (publish.ExitCode != 0)
            throw new InvalidOperationException(
                TrimForResult(publish.Error, publish.Output));

        if (runtimeIdentifier.StartsWith("win-", StringComparison.OrdinalIgnoreCase))
        {
            // ZipFile.CreateFromDirectory throws if the destination already exists, so any earlier
            // package is removed first.
            File.Delete(destination);
            ZipFile.CreateFromDirectory(
                output,
                destination,
                CompressionLevel.Fastest,
                includeBaseDirectory: false);
            return destination;
        }

        File.Delete(destination);
        // Falls back to the bare command name when /usr/bin/tar is absent.
        var tar = File.Exists("/usr/bin/tar") ? "/usr/bin/tar" : "tar";
        // Using -C with "." stores entries relative to the publish folder rather than under its
        // full path.
        var archive = await processes.RunAsync(
            tar,
            ["-czf", destination, "-C", output, "."],
            workingDirectory: null,
            timeoutSeconds: 180,
            ct).ConfigureAwait(false);
        if (archive.ExitCode != 0)
            throw new InvalidOperationException(
                TrimForResult(archive.Error, archive.Output));

        return destination;
    }

    internal string? FindBundledPackage(string packageName)
    {
        string[] roots =
        [
            Path.Combine(environment.ContentRootPath, "runner-bundles"),
            Path.Combine(AppContext.BaseDirectory, "runner-bundles"),
        ];

        // Content root is checked before the app base directory, and Distinct drops the second
        // entry when both resolve to the same folder.
        foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var candidate = Path.Combine(root, packageName);
            // Zero-length files are ignored so an empty placeholder does not count as a bundle.
            if (File.Exists(candidate) && new FileInfo(candidate).Length > 0)
                return candidate;
        }

        return null;
    }

    private bool IsDevelopmentEnvironment() =>
        string.Equals(environment.EnvironmentName, "Development", StringComparison.OrdinalIgnoreCase);

    private string? FindRepositoryRoot()
    {
        // Walks upward to the filesystem root and returns the first directory holding the Runner
        // project file, or null if none does.
        for (var dir = new DirectoryInfo(environment.ContentRootPath);
             dir is not null;
             dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(
                    dir.FullName,
                    "src",
                    "BrinoRex.DeployCenter.Runner",
                    "BrinoRex.DeployCenter.Runner.csproj")))
            {
                return dir.FullName;
            }
        }

        return null;
    }

    private static async Task CopyAtomicallyAsync(
        string source,
        string destination,
        CancellationToken ct)
    {
        // The unique suffix keeps concurrent copies from colliding, and placing the file beside
        // the destination keeps the move on one volume.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var input = new FileStream(
                source,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read))
            await using (var output = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                await input.CopyToAsync(output, ct).ConfigureAwait(false);
                await output.FlushAsync(ct).ConfigureAwait(false);
            }

            // Replacing the destination in one move means readers see either the old file or the
            // complete new one.
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone and this is a no-op. On failure
            // it removes the partial copy, and errors are swallowed so they do not mask the
            // original exception.
            try { File.Delete(temporary); }
            catch { }
        }
    }

    /// <summary>
    /// The case-insensitive "win-" test matches the zip branch in EnsurePackageAsync, for example
    /// "win-arm64" gives "win-arm64.zip".
    /// </summary>
    internal static string PackageFileName(string runtimeIdentifier) =>
        runtimeIdentifier.StartsWith("win-", StringComparison.OrdinalIgnoreCase)
            ? runtimeIdentifier + ".zip"
            : runtimeIdentifier + ".tar.gz";

    private static string TrimForResult(string error, string output)
    {
        var text = string.IsNullOrWhiteSpace(error) ? output : error;
        text = text.Trim();
        return text.Length > 800 ? text[..800] : text;
    }
}
