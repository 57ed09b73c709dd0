/*
 * An immutable response that carries the dashboard's status text, three counts and the time it was
 * generated.
 */
namespace BrinoRex.DeployCenter.Web;

public sealed record DeployCenterDashboardSummaryResponse(
    string Status,
    int Projects,
    int RecentDeployments,
    int ServiceMonitors,
    DateTimeOffset GeneratedAt);
