namespace BrinoRex.DeployCenter.Engine.Workers;

/// <summary>Settings of the "store-publisher" HttpClient used by the store connectors.</summary>
public static class StorePublisherHttpClientPolicy
{
    public const string ClientName = "store-publisher";
    public static TimeSpan RequestTimeout { get; } = TimeSpan.FromSeconds(100);
}
