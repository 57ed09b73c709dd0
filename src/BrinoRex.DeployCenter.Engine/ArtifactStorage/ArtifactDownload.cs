namespace BrinoRex.DeployCenter.Engine.ArtifactStorage;

/// <summary>How an artifact download is served: a local file, a redirect, or a stream.</summary>
public abstract record ArtifactDownload
{
    public sealed record LocalPath(string Path) : ArtifactDownload;

    public sealed record RemoteUrl(string Url) : ArtifactDownload;

    public sealed record StreamContent(Func<CancellationToken, Task<Stream>> Open, string? ContentType = null) : ArtifactDownload
    {
        public Task<Stream> OpenAsync(CancellationToken ct) => Open(ct);
    }
}
