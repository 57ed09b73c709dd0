/*
 * Immutable record grouping a Bitbucket Server API location, repository, webhook target,
 * credentials and secret, compared by value.
 */
namespace BrinoRex.DeployCenter.Web;

public sealed record BitbucketServerWebhookRegistrationRequest(
    Uri ApiBaseUrl,
    string ProjectKey,
    string RepositorySlug,
    string Name,
    Uri DeliveryUrl,
    string Username,
    string Password,
    string HmacSecret);
