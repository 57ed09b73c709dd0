/*
 * Maps an artifact download to an HTTP result: a local file is served under the given name, a
 * remote URL gets a temporary redirect, and stream content is copied into the body, defaulting to
 * octet-stream. Null or any other variant yields 404.
 */
using Microsoft.AspNetCore.Http;
using BrinoRex.DeployCenter.Engine.ArtifactStorage;

namespace BrinoRex.DeployCenter.Web;

public static class ArtifactDownloadResults {
    private const string OctetStream = "application/octet-stream";

    public static IResult ToResult(ArtifactDownload? download, string fileDownloadName, CancellationToken ct = default) {
        return download switch {
            ArtifactDownload.LocalPath local =>
                Results.File(local.Path, OctetStream, fileDownloadName, enableRangeProcessing: false),

            ArtifactDownload.RemoteUrl remote =>
                Results.Redirect(remote.Url, permanent: false),

            ArtifactDownload.StreamContent stream =>
                Results.Stream(
                    streamWriterCallback: async output => {
                        // The source is opened only when the response body is written and is
                        // disposed after the copy; ct is the caller's token.
                        await using System.IO.Stream source = await stream.OpenAsync(ct);
                        await source.CopyToAsync(output, ct);
                    },
                    contentType: string.IsNullOrWhiteSpace(stream.ContentType) ? OctetStream : stream.ContentType,
                    fileDownloadName: fileDownloadName),

            _ => Results.NotFound()
        };
    }
}
