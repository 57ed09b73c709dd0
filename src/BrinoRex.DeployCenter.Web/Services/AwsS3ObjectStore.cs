using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using BrinoRex.DeployCenter.Engine.ArtifactStorage;

namespace BrinoRex.DeployCenter.Web.Services;

/// <summary>
/// SDK-backed <see cref="IObjectStore"/> for S3 / local S3-compatible stores
/// (MinIO, Garage, Ceph RGW, …). Path-style addressing is configurable for
/// stores behind a custom endpoint; presigned URLs are produced locally (no
/// network round-trip) so large uploads/downloads go direct browser↔store.
/// </summary>
public sealed class AwsS3ObjectStore : IObjectStore, IDisposable
{
    private readonly IAmazonS3 _client;
    private readonly string _bucket;
    private readonly Protocol _presignProtocol;

    public AwsS3ObjectStore(S3ObjectStoreSettings settings)
    {
        _bucket = settings.Bucket;
        _client = BuildClient(settings);
        _presignProtocol = ResolvePresignProtocol(settings.Endpoint);
    }

    /// <summary>Test seam: wrap an existing client.</summary>
    public AwsS3ObjectStore(IAmazonS3 client, string bucket, Protocol presignProtocol = Protocol.HTTPS)
    {
        _client = client;
        _bucket = bucket;
        _presignProtocol = presignProtocol;
    }

    /// <summary>
    /// Presigned URL scheme must match what clients will actually use: e.g. a
    /// plaintext LAN MinIO endpoint (<c>http://host</c>) should be advertised with
    /// <see cref="Protocol.HTTP"/> rather than the SDK's default HTTPS.
    /// </summary>
    private static Protocol ResolvePresignProtocol(string? endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint) || !endpoint.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            return Protocol.HTTPS;
        return Protocol.HTTP;
    }

    public bool SupportsPresign => true;

    public async Task PutAsync(string key, Stream content, CancellationToken ct)
    {
        var request = new PutObjectRequest
        {
            BucketName = _bucket,
            Key = key,
            InputStream = content,
            AutoCloseStream = false,
            ContentType = "application/octet-stream",
        };
        await _client.PutObjectAsync(request, ct);
    }

    public async Task<Stream> OpenReadAsync(string key, CancellationToken ct)
    {
        var response = await _client.GetObjectAsync(_bucket, key, ct);
        return response.ResponseStream;
    }

    public async Task<IReadOnlyList<ObjectEntry>> ListAsync(string prefix, CancellationToken ct)
    {
        var results = new List<ObjectEntry>();
        var request = new ListObjectsV2Request { BucketName = _bucket, Prefix = prefix };
        ListObjectsV2Response response;
        do
        {
            response = await _client.ListObjectsV2Async(request, ct);
            foreach (var obj in response.S3Objects ?? new List<S3Object>())
            {
                // The SDK gives the timestamp in local time; it is converted to UTC.
                var lastModified = new DateTimeOffset(obj.LastModified.ToUniversalTime());
                results.Add(new ObjectEntry(obj.Key, obj.Size, lastModified));
            }
            request.ContinuationToken = response.NextContinuationToken;
        }
        while (response.IsTruncated);
        return results;
    }

    public async Task DeleteByPrefixAsync(string prefix, CancellationToken ct)
    {
        var entries = await ListAsync(prefix, ct);
        foreach (var batch in entries.Chunk(1000))
        {
            var request = new DeleteObjectsRequest { BucketName = _bucket };
            request.Objects.AddRange(batch.Select(e => new KeyVersion { Key = e.Key }));
            await _client.DeleteObjectsAsync(request, ct);
        }
    }

    public string PresignPut(string key, TimeSpan ttl) => Presign(key, HttpVerb.PUT, ttl);

    public string PresignGet(string key, TimeSpan ttl) => Presign(key, HttpVerb.GET, ttl);

    private string Presign(string key, HttpVerb verb, TimeSpan ttl)
    {
        var request = new GetPreSignedUrlRequest
        {
            BucketName = _bucket,
            Key = key,
            Verb = verb,
            Expires = DateTime.UtcNow.Add(ttl <= TimeSpan.Zero ? TimeSpan.FromMinutes(15) : ttl),
            Protocol = _presignProtocol,
        };
        return _client.GetPreSignedURL(request);
    }

    private static IAmazonS3 BuildClient(S3ObjectStoreSettings settings)
    {
        var config = new AmazonS3Config { ForcePathStyle = settings.ForcePathStyle };
        if (!string.IsNullOrWhiteSpace(settings.Endpoint))
        {
            config.ServiceURL = settings.Endpoint;
            // explicit region required by some S3-compatible SigV4 signers
            if (!string.IsNullOrWhiteSpace(settings.Region))
                config.AuthenticationRegion = settings.Region;
        }
        else if (!string.IsNullOrWhiteSpace(settings.Region))
        {
            config.RegionEndpoint = RegionEndpoint.GetBySystemName(settings.Region);
        }

        if (!string.IsNullOrWhiteSpace(settings.AccessKey))
        {
            var credentials = new BasicAWSCredentials(settings.AccessKey, settings.SecretKey ?? string.Empty);
            return new AmazonS3Client(credentials, config);
        }

        return new AmazonS3Client(config);
    }

    public void Dispose() => _client.Dispose();
}
