/*
 * Starts the deploy center web host. Main layers development secrets under existing configuration,
 * resolves the data directory and falls back to a deploycenter.db file there when no connection
 * string is set, then registers the server services. AddSignIn registers cookie authentication
 * plus each configured external provider and returns their scheme and key pairs. Main then maps
 * one anonymous login endpoint per pair that challenges that scheme. Storage is initialized,
 * optionally with seed data, before the app starts serving.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.Google;
using Microsoft.AspNetCore.Authentication.MicrosoftAccount;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine;
using BrinoRex.DeployCenter.Storage;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// Options for the Alipay remote scheme. The constructor sets endpoint and request-format defaults,
/// and binding Authentication:Alipay later can replace any of them.
/// </summary>
public class AlipayOptions : RemoteAuthenticationOptions
{
    public AlipayOptions()
    {
        AuthorizationEndpoint = "https://openauth.alipay.com/oauth2/publicAppAuthorize.htm";
        GatewayEndpoint = "https://openapi.alipay.com/gateway.do";
        Scope = "auth_user";
        Charset = "utf-8";
        Format = "JSON";
        SignType = "RSA2";
        ApiVersion = "1.0";
    }

    /// <summary>
    /// AppId and PrivateKeyPem have no default and stay null unless the bound configuration section
    /// supplies them.
    /// </summary>
    public string AppId { get; set; } = default!;
    public string PrivateKeyPem { get; set; } = default!;
    public ISecureDataFormat<AuthenticationProperties> StateDataFormat { get; set; } = default!;
    public string AuthorizationEndpoint { get; set; }
    public string GatewayEndpoint { get; set; }
    public string Scope { get; set; }
    public string Charset { get; set; }
    public string Format { get; set; }
    public string SignType { get; set; }
    public string ApiVersion { get; set; }
}

/// <summary>Entry point: data directory, storage, composition root, cookie sign-in with the configured providers, API, storage start-up.</summary>
public partial class Program
{
    public static async Task Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var configuration = builder.Configuration;
        if (builder.Environment.IsDevelopment())
        {
            // Dev secrets file fills the Authentication:* keys that configuration leaves empty.
            var devSecrets = new ConfigurationBuilder()
                .AddJsonStream(new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(DevSecretFiles.Read(builder.Environment))))
                .Build();
            // The in-memory source is added last and would override every earlier source, so only
            // non-blank secrets for blank keys pass. For example, an empty ClientId in appsettings
            // takes the secret's value, while a set one stays as it is.
            configuration.AddInMemoryCollection(devSecrets.AsEnumerable()
                .Where(kv => !string.IsNullOrWhiteSpace(kv.Value) && string.IsNullOrWhiteSpace(configuration[kv.Key])));
        }

        var dataDirectory = DeployCenterDataDirectory.Resolve(configuration, builder.Environment);
        // Both the Storage key and ConnectionStrings:BrinoRex count as set. The default is written
        // into configuration before the server services are registered with it.
        if (string.IsNullOrWhiteSpace(configuration["Storage:ConnectionString"]) &&
            string.IsNullOrWhiteSpace(configuration.GetConnectionString("BrinoRex")))
        {
            configuration["Storage:ConnectionString"] = $"Data Source={Path.Combine(dataDirectory, "deploycenter.db")}";
        }

        builder.Services.AddBrinoRexDeployCenterServer(configuration, builder.Environment, options =>
        {
            options.DataDirectory = dataDirectory;
            // Background workers default to on when the key is absent, and a missing roles section
            // becomes an empty array.
            options.RegisterBackgroundWorkers = configuration.GetValue("DeployCenter:BackgroundWorkers", true);
            options.AdditionalAdministratorRoles = configuration.GetSection("DeployCenter:AdditionalAdministratorRoles").Get<string[]>() ?? [];
        });
        // This has to run before Build, because services cannot be added afterwards. The returned
        // pairs drive the login endpoints mapped below.
        var providers = AddSignIn(builder.Services, configuration);

        var app = builder.Build();
        // Authentication runs first so that authorization sees the signed-in user.
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapBrinoRexDeployCenterHealth();
        app.MapBrinoRexDeployCenterApi();
        foreach (var (scheme, providerKey) in providers)
        {
            // Only "/" or a path whose second character is neither "/" nor "\" is kept. So
            // "/projects" stays, while "//host", "/\host", a full URL or null all become "/".
            // AllowAnonymous lets a signed-out caller start sign-in.
            app.MapGet($"/api/auth/login/{providerKey}", (string? returnUrl) => Results.Challenge(
                    new AuthenticationProperties { RedirectUri = returnUrl is ['/', not '/' and not '\\', ..] or "/" ? returnUrl : "/" },
                    [scheme]))
                .AllowAnonymous();
        }

        // Runs after Build and before RunAsync, so no request is served before storage is ready.
        // Seeding is off unless DeployCenter:SeedData is true.
        await app.InitializeBrinoRexDeployCenterStorageAsync(configuration.GetValue("DeployCenter:SeedData", false), app.Logger);
        await app.RunAsync();
    }

    /// <summary>Cookie as the default scheme; each external provider only when configured. Returns (scheme, provider key) pairs.</summary>
    private static List<(string Scheme, string ProviderKey)> AddSignIn(IServiceCollection services, IConfiguration configuration)
    {
        var providers = new List<(string, string)>();
        // Cookie is the default scheme, so external handlers sign their result into this cookie
        // after their callback.
        var auth = services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(cookie =>
        {
            // For /api paths, a login or access-denied redirect is replaced by a bare 401 or 403
            // status.
            cookie.Events.OnRedirectToLogin = context => ApiStatusOrRedirect(context, StatusCodes.Status401Unauthorized);
            cookie.Events.OnRedirectToAccessDenied = context => ApiStatusOrRedirect(context, StatusCodes.Status403Forbidden);
        });

        // Plain-HTTP hosts (local runs) need a correlation cookie that is not Secure-only; top-level GET callbacks work with Lax.
        void Correlation(RemoteAuthenticationOptions o)
        {
            o.CorrelationCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
            o.CorrelationCookie.SameSite = SameSiteMode.Lax;
        }

        if (GoogleAuthOptions.IsConfigured(configuration))
        {
            // Correlation runs after Bind, so its cookie settings win over any bound
            // CorrelationCookie values.
            auth.AddGoogle(GoogleAuthOptions.Scheme, o => { configuration.GetSection("Authentication:Google").Bind(o); Correlation(o); });
            providers.Add((GoogleAuthOptions.Scheme, GoogleAuthOptions.ProviderKey));
        }

        if (MicrosoftAuthOptions.IsConfigured(configuration))
        {
            auth.AddMicrosoftAccount(MicrosoftAuthOptions.Scheme, o => { configuration.GetSection("Authentication:Microsoft").Bind(o); Correlation(o); });
            providers.Add((MicrosoftAuthOptions.Scheme, MicrosoftAuthOptions.ProviderKey));
        }

        if (AppleAuthOptions.IsConfigured(configuration))
        {
            // Sign in with Apple is OpenID Connect; ClientSecret is the pre-made ES256 client-secret JWT.
            auth.AddOpenIdConnect(AppleAuthOptions.Scheme, o =>
            {
                // Bind runs last, so configured values replace these fixed settings. Correlation
                // is not applied here because form_post delivers the callback as a cross-site
                // POST, which a Lax cookie would not accompany.
                o.Authority = "https://appleid.apple.com";
                o.CallbackPath = "/signin-apple";
                o.ResponseType = "code";
                o.ResponseMode = "form_post";
                o.Scope.Clear();
                o.Scope.Add("openid");
                o.Scope.Add("name");
                o.Scope.Add("email");
                configuration.GetSection("Authentication:Apple").Bind(o);
            });
            providers.Add((AppleAuthOptions.Scheme, AppleAuthOptions.ProviderKey));
        }

        if (WeChatAuthOptions.IsConfigured(configuration))
        {
            auth.AddOAuth(WeChatAuthOptions.Scheme, o =>
            {
                o.AuthorizationEndpoint = "https://open.weixin.qq.com/connect/qrconnect";
                o.TokenEndpoint = "https://api.weixin.qq.com/sns/oauth2/access_token";
                o.UserInformationEndpoint = "https://api.weixin.qq.com/sns/userinfo";
                o.CallbackPath = "/signin-wechat";
                o.Scope.Add("snsapi_login");
                o.BackchannelHttpHandler = new WeChatBackchannelHandler();
                // These map the userinfo JSON: openid becomes the name identifier and nickname the
                // name.
                o.ClaimActions.MapJsonKey(ClaimTypes.NameIdentifier, "openid");
                o.ClaimActions.MapJsonKey(ClaimTypes.Name, "nickname");
                o.Events.OnRedirectToAuthorizationEndpoint = context =>
                {
                    // WeChat names the client "appid" and wants the #wechat_redirect fragment.
                    var uri = new Uri(context.RedirectUri);
                    // GetLeftPart drops the original query, which is rebuilt from the edited copy.
                    // For example, "?client_id=X&scope=snsapi_login" becomes
                    // "?appid=X&scope=snsapi_login#wechat_redirect". Redirecting here replaces the
                    // handler's own redirect.
                    var query = QueryHelpers.ParseQuery(uri.Query);
                    query["appid"] = query["client_id"];
                    query.Remove("client_id");
                    context.Response.Redirect(QueryHelpers.AddQueryString(uri.GetLeftPart(UriPartial.Path), query) + "#wechat_redirect");
                    return Task.CompletedTask;
                };
                o.Events.OnCreatingTicket = async context =>
                {
                    // A token response without openid makes GetProperty throw, which fails
                    // sign-in. A null Response leaves openId null.
                    var openId = context.TokenResponse.Response?.RootElement.GetProperty("openid").GetString();
                    var url = QueryHelpers.AddQueryString(context.Options.UserInformationEndpoint,
                        new Dictionary<string, string?> { ["access_token"] = context.AccessToken, ["openid"] = openId });
                    // The userinfo call is cancelled if the client disconnects, and a non-success
                    // status throws before any claims are added.
                    using var response = await context.Backchannel.GetAsync(url, context.HttpContext.RequestAborted);
                    response.EnsureSuccessStatusCode();
                    using var user = JsonDocument.Parse(await response.Content.ReadAsStringAsync(context.HttpContext.RequestAborted));
                    // This applies the claim mappings declared above to the userinfo document.
                    context.RunClaimActions(user.RootElement);
                };
                // Bind follows the fixed endpoints and paths, so configuration can override them.
                configuration.GetSection("Authentication:WeChat").Bind(o);
                Correlation(o);
            });
            providers.Add((WeChatAuthOptions.Scheme, WeChatAuthOptions.ProviderKey));
        }

        if (AlipayAuthOptions.IsConfigured(configuration))
        {
            // TryAddEnumerable registers the post-configure step at most once. It runs after every
            // configure delegate for AlipayOptions.
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IPostConfigureOptions<AlipayOptions>, AlipayPostConfigureOptions>());
            // CallbackPath is set before Bind, so a configured CallbackPath replaces it.
            auth.AddRemoteScheme<AlipayOptions, AlipayHandler>(AlipayAuthOptions.Scheme, "Alipay", o =>
            {
                o.CallbackPath = "/signin-alipay";
                configuration.GetSection("Authentication:Alipay").Bind(o);
                Correlation(o);
            });
            providers.Add((AlipayAuthOptions.Scheme, AlipayAuthOptions.ProviderKey));
        }

        return providers;
    }

    private static Task ApiStatusOrRedirect(RedirectContext<CookieAuthenticationOptions> context, int statusCode)
    {
        // StartsWithSegments matches "/api" and "/api/..." but not "/apis". Because the event is
        // replaced, a non-API request gets only the redirect issued here.
        if (context.Request.Path.StartsWithSegments("/api"))
            context.Response.StatusCode = statusCode;
        else
            context.Response.Redirect(context.RedirectUri);
        return Task.CompletedTask;
    }
}
