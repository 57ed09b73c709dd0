using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.DeployCenter.Engine.Notifications;

public static class BrinoRexInboxServiceCollectionExtensions
{
    /// <summary>Registers the BrinoRex Inbox sender and its HTTP client (the API base URL is in each channel's config).</summary>
    public static IServiceCollection AddBrinoRexInboxNotificationSender(this IServiceCollection services)
    {
        services.AddHttpClient(BrinoRexInboxNotificationSender.HttpClientName, client => client.Timeout = TimeSpan.FromSeconds(15));
        services.AddSingleton<INotificationSender, BrinoRexInboxNotificationSender>();
        return services;
    }
}
