namespace BrinoRex.DeployCenter.Engine.ArtifactStorage;

/// <summary>Name rules shared by the artifact stores: a name or job key is one path segment, never a way out of the store.</summary>
public static class ArtifactNames
{
    public static bool IsSafe(string? segment) =>
        !string.IsNullOrWhiteSpace(segment) && segment is not ("." or "..")
        && segment.IndexOfAny(['/', '\\', '\0', ':']) < 0;

    /// <summary>Reduces an uploaded name to its last segment; refuses what cannot be a file name.</summary>
    public static string Sanitize(string? name)
    {
        var file = Path.GetFileName((name ?? "").Replace('\\', '/')).Trim();
        return IsSafe(file) ? file : throw new ArgumentException($"Invalid artifact name '{name}'.", nameof(name));
    }

    public static string RequireSafe(string jobKey) =>
        IsSafe(jobKey) ? jobKey : throw new ArgumentException($"Invalid job key '{jobKey}'.", nameof(jobKey));

    /// <summary>Copies at most <paramref name="maxBytes"/> bytes; more fails the write.</summary>
    public static async Task<long> CopyBoundedAsync(Stream source, Stream target, long maxBytes, CancellationToken ct)
    {
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            total += read;
            if (total > maxBytes)
                throw new InvalidOperationException($"Artifact exceeds the limit of {maxBytes} bytes.");
            await target.WriteAsync(buffer.AsMemory(0, read), ct);
        }
        return total;
    }
}
