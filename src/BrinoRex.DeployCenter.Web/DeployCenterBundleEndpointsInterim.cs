namespace BrinoRex.DeployCenter.Web;

// Interim skeleton: issue 15 (N). Maps nothing until the bundle files join the build; then this file is deleted.
public static class DeployCenterBundleEndpointsInterim
{
    public static IEndpointRouteBuilder MapDeployCenterBundleEndpoints(this IEndpointRouteBuilder app) => app;
}
