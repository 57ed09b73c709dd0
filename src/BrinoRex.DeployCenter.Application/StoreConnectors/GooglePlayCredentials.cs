namespace BrinoRex.DeployCenter.Application.StoreConnectors;

/// <summary>Google service-account key file (client_email, private_key, token_uri).</summary>
public sealed record GooglePlayCredentials(string ServiceAccountJson);
