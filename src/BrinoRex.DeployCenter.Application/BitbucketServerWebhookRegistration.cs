/*
 * Result of a webhook upsert: the external hook id, an Updated flag, and the delivery URL.
 */
namespace BrinoRex.DeployCenter.Application;

public sealed record BitbucketServerWebhookRegistration(string ExternalWebhookId, bool Updated, Uri DeliveryUrl);
