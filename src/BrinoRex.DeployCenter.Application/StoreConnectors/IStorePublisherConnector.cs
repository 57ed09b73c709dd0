using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application.StoreConnectors;

/// <summary>One store's API, authenticated the way that store requires.</summary>
public interface IStorePublisherConnector
{
    StorePlatform Platform { get; }

    /// <summary>Authenticates and makes one cheap read; throws <see cref="StoreConnectorException"/> on failure.</summary>
    Task<string> TestConnectionAsync(StoreCredentials credentials, CancellationToken ct = default);

    Task<IReadOnlyList<StoreAppInfo>> ListAppsAsync(StoreCredentials credentials, CancellationToken ct = default);

    /// <summary>Releases (builds, track releases, submissions) of one app on its test channel.</summary>
    Task<IReadOnlyList<StoreReleaseInfo>> GetReleasesAsync(StoreCredentials credentials, StoreApp app, CancellationToken ct = default);

    /// <summary>Uploads a package and submits it on the app's test channel.</summary>
    Task<StoreReleaseInfo> PublishAsync(StoreCredentials credentials, StoreApp app, string version, string buildNumber, Stream package, CancellationToken ct = default);
}
