namespace BrinoRex.DeployCenter.Application;

using BrinoRex.DeployCenter.Web;

public interface IBitbucketServerWebhookRegistrar
{
    /// <summary>Creates the repository webhook named <c>request.Name</c>, or updates it when it already exists.</summary>
    Task<BitbucketServerWebhookRegistration> UpsertAsync(BitbucketServerWebhookRegistrationRequest request, CancellationToken ct = default);
}
