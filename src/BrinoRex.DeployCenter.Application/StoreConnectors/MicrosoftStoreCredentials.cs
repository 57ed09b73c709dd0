namespace BrinoRex.DeployCenter.Application.StoreConnectors;

/// <summary>Azure AD application registered for the Partner Center submission API.</summary>
public sealed record MicrosoftStoreCredentials(string TenantId, string ClientId, string ClientSecret);
