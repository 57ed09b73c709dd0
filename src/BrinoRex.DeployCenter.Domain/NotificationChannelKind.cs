/*
 * Delivery kinds a notification channel can use: email, webhook or inbox.
 */
namespace BrinoRex.DeployCenter.Domain;

public enum NotificationChannelKind
{
    Email,
    Webhook,
    BrinoRexInbox
}
