/*
 * Carries a dashboard summary: a status text, three counts and a generation time.
 */
namespace BrinoRex.DeployCenter.Web;

public sealed record DashboardSummaryResponse(
    string Status,
    int Projects,
    int RecentDeployments,
    int ServiceMonitors,
    DateTimeOffset GeneratedAt);
