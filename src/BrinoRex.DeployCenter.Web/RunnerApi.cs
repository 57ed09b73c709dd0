/*
 * Defines the JSON shapes that runners exchange with the deploy center and the bearer-token
 * authentication that admits them. AddRunnerAuthentication registers the handler under the runner
 * scheme, and AddRunnerOnlyPolicy builds a policy bound to that scheme. The handler hashes the
 * presented token, looks up the runner by that hash, and issues a principal carrying the runner-id
 * claim, which the policy checks and GetRunnerId later reads back.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Web;

public sealed record RunnerRegisterRequest(
    string RegistrationToken,
    string Name,
    string? Description,
    IReadOnlyDictionary<string, string>? Capabilities,
    int? Slots,
    string? Version);

public sealed record RunnerRegisterResponse(Guid RunnerId, string RunnerToken);

public sealed record RunnerHeartbeatRequest(
    IReadOnlyList<Guid> ActiveJobIds,
    RunnerPerformanceSnapshot? Performance = null,
    IReadOnlyDictionary<string, string>? Capabilities = null);

public sealed record RunnerHeartbeatResponse(IReadOnlyList<Guid> CancelJobIds, bool Disabled);

public sealed record RunnerClaimRequest(int FreeSlots);

public static class RunnerAuthentication
{
    public const string AuthenticationType = "DeployRunner";
    public const string SchemeName = "DeployCenterRunner";
    public const string RunnerIdClaim = "deploycenter:runner-id";
    public const string PolicyName = "RunnerOnly";

    public static IServiceCollection AddRunnerAuthentication(this IServiceCollection services)
    {
        services.AddAuthentication().AddScheme<AuthenticationSchemeOptions, RunnerBearerAuthenticationHandler>(SchemeName, _ => { });
        return services;
    }

    public static void AddRunnerOnlyPolicy(this AuthorizationOptions options) => options.AddPolicy(PolicyName, policy =>
    {
        policy.AuthenticationSchemes.Add(SchemeName);
        policy.RequireAuthenticatedUser();
        // Checking the authentication type and a parseable runner-id claim means an identity
        // authenticated by some other scheme does not satisfy this policy.
        policy.RequireAssertion(ctx => ctx.User.Identities.Any(identity => identity.IsAuthenticated &&
            identity.AuthenticationType == AuthenticationType &&
            Guid.TryParse(identity.FindFirst(RunnerIdClaim)?.Value, out _)));
    });

    /// <summary>
    /// Yields null when the claim is absent or not a valid GUID.
    /// </summary>
    public static Guid? GetRunnerId(ClaimsPrincipal user) => Guid.TryParse(user.FindFirstValue(RunnerIdClaim), out var id) ? id : null;

    public static IReadOnlyDictionary<string, string> ApplyTrustedTransport(IReadOnlyDictionary<string, string>? capabilities, HttpContext? context)
    {
        // Keys compare case-insensitively, so input keys differing only by case make this
        // constructor throw on the duplicate.
        var copy = new Dictionary<string, string>(capabilities ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        // Overwrites any client-supplied value, so the key reflects the request's real scheme; a
        // null context is recorded as "http".
        copy["transport.security"] = context != null && context.Request.IsHttps ? "https" : "http";
        return copy;
    }

    internal static bool TryGetBearerToken(HttpRequest request, out string token)
    {
        token = string.Empty;
        // A missing header becomes an empty string and fails the prefix check.
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // For "Bearer  abc " the token is "abc"; a bare "Bearer " trims to empty and returns
        // false.
        token = header["Bearer ".Length..].Trim();
        return token.Length > 0;
    }
}

public sealed class RunnerBearerAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    private readonly IRunnerRepository _runners;

    public RunnerBearerAuthenticationHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        IRunnerRepository runners)
        : base(options, logger, encoder)
    {
        _runners = runners;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // NoResult leaves requests outside the runner API, or without a bearer header, to other
        // schemes.
        if (!Request.Path.StartsWithSegments("/api/runner") ||
            !RunnerAuthentication.TryGetBearerToken(Request, out var token))
        {
            return AuthenticateResult.NoResult();
        }

        // The lookup key is the token's hash, not the raw token; the request's abort token cancels
        // the lookup.
        var runner = await _runners.GetByTokenHashAsync(RunnerTokens.Hash(token), Context.RequestAborted);
        if (runner == null)
        {
            // A token that matches no runner fails authentication rather than passing anonymously.
            return AuthenticateResult.Fail("Unknown runner token.");
        }

        var identity = new ClaimsIdentity(new[]
        {
            new Claim(ClaimTypes.Name, runner.Name),
            new Claim(RunnerAuthentication.RunnerIdClaim, runner.Id.ToString())
        }, RunnerAuthentication.AuthenticationType);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), RunnerAuthentication.SchemeName));
    }
}
