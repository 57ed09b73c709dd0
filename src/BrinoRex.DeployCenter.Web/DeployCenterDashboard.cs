/*
 * Builds the dashboard summary by awaiting three repository reads in turn and returning their
 * counts, along with a fixed "ready" status and the current UTC time.
 */
using BrinoRex.DeployCenter.Application;

namespace BrinoRex.DeployCenter.Web;

public static class DeployCenterDashboard
{
    public static async Task<DeployCenterDashboardSummaryResponse> BuildSummaryAsync(
        IProjectRepository projects,
        IDeploymentExecutionRepository deployments,
        IServiceMonitorRepository monitors,
        CancellationToken cancellationToken)
    {
        var projectList = await projects.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // RecentDeployments is the size of the list returned for a request of 10, so it reflects
        // that limit rather than a separate total query.
        var recentDeployments = await deployments.GetRecentAsync(10, cancellationToken).ConfigureAwait(false);
        var monitorsList = await monitors.GetAllAsync(cancellationToken).ConfigureAwait(false);
        return new DeployCenterDashboardSummaryResponse(
            "ready",
            projectList.Count,
            recentDeployments.Count,
            monitorsList.Count,
            DateTimeOffset.UtcNow);
    }
}
