using System.Net;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

namespace BrinoRex.DeployCenter.Web;

internal static class DeployCenterAuthorizationPolicies
{
    internal static void Configure(
        AuthorizationPolicyBuilder policy,
        IWebHostEnvironment environment,
        params string[] roles)
    {
        policy.RequireAssertion(context =>
        {
            // Local harness/UI-kit runs commonly test these endpoints through
            // 127.0.0.1 before OIDC is configured. Keep that development-only,
            // loopback-only path working without widening authorization for
            // production or LAN-hosted environments.
            if (environment.IsDevelopment() && IsLoopbackRequest(context.Resource))
                return true;

            if (context.User.Identity?.IsAuthenticated != true)
                return false;

            return roles.Length == 0 || roles.Any(context.User.IsInRole);
        });
    }

    private static bool IsLoopbackRequest(object? resource)
    {
        if (resource is not HttpContext context || context.Connection.RemoteIpAddress is not { } remoteIp)
            return false;

        if (remoteIp.IsIPv4MappedToIPv6)
            remoteIp = remoteIp.MapToIPv4();

        return IPAddress.IsLoopback(remoteIp);
    }
}
