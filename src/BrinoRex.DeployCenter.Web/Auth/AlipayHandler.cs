/*
 * Runs a remote sign-in against Alipay. The challenge redirects the browser to the authorization
 * endpoint with the app id, scope, callback URL and a protected state that carries the
 * authentication properties. On the callback, the state is unprotected and its correlation
 * checked, and the auth code is exchanged at the gateway for a token and user id. The handler then
 * asks for the nickname, falling back to the user id as the name when that call fails. Every
 * gateway call starts from CreateCommonParameters, is signed by SignParameters and SignString with
 * RSA-SHA256, and is posted as a form. The result is a ticket with name identifier and name claims
 * plus the stored tokens.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.AspNetCore.Http.Extensions;

namespace BrinoRex.DeployCenter.Web;

public class AlipayHandler : RemoteAuthenticationHandler<AlipayOptions> {
    /// <summary>
    /// Supplies a fresh client for each gateway call made by ExchangeTokenAsync and
    /// GetUserInfoAsync.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;

    public AlipayHandler(
        IOptionsMonitor<AlipayOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        IHttpClientFactory httpClientFactory)
        : base(options, logger, encoder)
    {
        _httpClientFactory = httpClientFactory;
    }

    protected override async Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        // The app id goes into the authorize URL and every gateway call, and the PEM key signs
        // each gateway request, so both must be present before redirecting.
        if (string.IsNullOrWhiteSpace(this.Options.AppId) || string.IsNullOrWhiteSpace(this.Options.PrivateKeyPem))
        {
            throw new InvalidOperationException("Alipay authentication is not configured.");
        }

        // Without an explicit redirect URI, the user comes back to the path and query of the
        // request that triggered the challenge.
        if (string.IsNullOrWhiteSpace(properties.RedirectUri))
        {
            properties.RedirectUri = UriHelper.GetEncodedPathAndQuery(this.Request);
        }

        // Records a correlation value in the properties and sets its cookie; it has to run before
        // Protect below so the state carries the value that ValidateCorrelationId checks on the
        // callback.
        GenerateCorrelationId(properties);

        // CallbackPath becomes an absolute URL on the current request's host; requests to that
        // path are handled by HandleRemoteAuthenticateAsync.
        string callbackUri = BuildRedirectUri(this.Options.CallbackPath);
        // The whole properties bag, including the redirect URI and correlation value, is encrypted
        // into the state parameter, so the callback can restore it without server-side storage.
        string state = (this.Options.StateDataFormat ?? throw new InvalidOperationException("Alipay state data format is not configured.")).Protect(properties);

        string redirectUri = QueryHelpers.AddQueryString(
            this.Options.AuthorizationEndpoint,
            new Dictionary<string, string>
            {
                ["app_id"] = this.Options.AppId,
                ["scope"] = this.Options.Scope,
                ["redirect_uri"] = callbackUri,
                ["state"] = state
            });

        this.Response.Redirect(redirectUri);
        await Task.CompletedTask;
    }

    protected override async Task<HandleRequestResult> HandleRemoteAuthenticateAsync()
    {
        // A provider error parameter ends the callback before the state is even read.
        string? error = this.Request.Query["error"].ToString();
        if (!string.IsNullOrWhiteSpace(error))
        {
            return HandleRequestResult.Fail("External provider returned an error.");
        }

        string state = this.Request.Query["state"].ToString();
        if (string.IsNullOrWhiteSpace(state))
        {
            return HandleRequestResult.Fail("Missing state.");
        }

        // Unprotect yields null for state that fails to decrypt, for example state made by a
        // protector with other purposes, and that is reported as invalid state.
        AuthenticationProperties? properties = (this.Options.StateDataFormat ?? throw new InvalidOperationException("Alipay state data format is not configured.")).Unprotect(state);
        if (properties == null)
        {
            return HandleRequestResult.Fail("Invalid state.");
        }

        if (!ValidateCorrelationId(properties))
        {
            return HandleRequestResult.Fail("Correlation failed.");
        }

        // The code is taken from auth_code first and from code only when auth_code is empty.
        string authCode = this.Request.Query["auth_code"].ToString();
        if (string.IsNullOrWhiteSpace(authCode))
        {
            authCode = this.Request.Query["code"].ToString();
        }

        if (string.IsNullOrWhiteSpace(authCode))
        {
            return HandleRequestResult.Fail("Missing authorization code.");
        }

        // Checked again here because the exchange below signs with the private key and sends the
        // app id.
        if (string.IsNullOrWhiteSpace(this.Options.AppId) || string.IsNullOrWhiteSpace(this.Options.PrivateKeyPem))
        {
            return HandleRequestResult.Fail("Alipay authentication is not configured.");
        }

        AlipayTokenResponse token;
        // Any failure in the exchange, whether an HTTP error status, an error_response body,
        // unparsable JSON, a missing response member or a cancelled request, is logged and
        // returned as a failed result instead of propagating.
        try
        {
            token = await ExchangeTokenAsync(authCode, this.Context.RequestAborted);
        }
        catch (Exception ex)
        {
            this.Logger.LogWarning(ex, "Failed to exchange Alipay auth code.");
            return HandleRequestResult.Fail("Failed to exchange authorization code.");
        }

        // The user id becomes the name identifier claim and the access token is needed for the
        // user info call, so a missing value in either fails sign-in.
        if (string.IsNullOrWhiteSpace(token.UserId) || string.IsNullOrWhiteSpace(token.AccessToken))
        {
            return HandleRequestResult.Fail("Invalid token response.");
        }

        // The user id stands in as the display name; a failed user info call is only logged at
        // Information level and does not stop sign-in.
        string nickname = token.UserId;
        try
        {
            AlipayUserInfoResponse userInfo = await GetUserInfoAsync(token.AccessToken, this.Context.RequestAborted);
            if (!string.IsNullOrWhiteSpace(userInfo.NickName))
            {
                nickname = userInfo.NickName;
            }
        }
        catch (Exception ex)
        {
            this.Logger.LogInformation(ex, "Failed to fetch Alipay user info.");
        }

        List<Claim> claims =
        [
            new Claim(ClaimTypes.NameIdentifier, token.UserId),
            new Claim(ClaimTypes.Name, nickname)
        ];

        ClaimsIdentity identity = new ClaimsIdentity(claims, this.Scheme.Name);
        ClaimsPrincipal principal = new ClaimsPrincipal(identity);

        // Absent refresh token or expiry are stored as empty strings; an expires_in of 3600 is
        // stored as the text "3600".
        properties.StoreTokens(
        [
            new AuthenticationToken { Name = "access_token", Value = token.AccessToken },
            new AuthenticationToken { Name = "refresh_token", Value = token.RefreshToken ?? string.Empty },
            new AuthenticationToken { Name = "expires_in", Value = token.ExpiresIn?.ToString(CultureInfo.InvariantCulture) ?? string.Empty }
        ]);

        AuthenticationTicket ticket = new AuthenticationTicket(principal, properties, this.Scheme.Name);
        return HandleRequestResult.Success(ticket);
    }

    private async Task<AlipayTokenResponse> ExchangeTokenAsync(string authCode, CancellationToken ct)
    {
        // grant_type and code are added before signing because the signature covers every
        // non-blank parameter in the dictionary.
        Dictionary<string, string> parameters = CreateCommonParameters("alipay.system.oauth.token");
        parameters["grant_type"] = "authorization_code";
        parameters["code"] = authCode;
        SignParameters(parameters);

        using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, this.Options.GatewayEndpoint)
        {
            Content = new FormUrlEncodedContent(parameters.Select(kv => new KeyValuePair<string, string>(kv.Key, kv.Value)))
        };

        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        HttpClient client = _httpClientFactory.CreateClient();
        using HttpResponseMessage resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        string content = await resp.Content.ReadAsStringAsync(ct);

        if (!resp.IsSuccessStatusCode)
        {
            throw new InvalidOperationException("Alipay gateway call failed.");
        }

        using JsonDocument doc = JsonDocument.Parse(content);
        // A success body sits under a member named from the method with dots replaced, so
        // alipay.system.oauth.token is read from alipay_system_oauth_token_response.
        if (doc.RootElement.TryGetProperty("error_response", out _))
        {
            throw new InvalidOperationException("Alipay gateway returned an error response.");
        }

        if (!doc.RootElement.TryGetProperty("alipay_system_oauth_token_response", out JsonElement tokenBody))
        {
            throw new InvalidOperationException("Missing token response body.");
        }

        // Absent members map to null, and the caller turns a null user id or access token into a
        // failed result.
        return new AlipayTokenResponse
        {
            AccessToken = tokenBody.TryGetProperty("access_token", out JsonElement at) ? at.GetString() : null,
            RefreshToken = tokenBody.TryGetProperty("refresh_token", out JsonElement rt) ? rt.GetString() : null,
            ExpiresIn = tokenBody.TryGetProperty("expires_in", out JsonElement ei) && ei.TryGetInt32(out int expiresIn) ? expiresIn : null,
            UserId = tokenBody.TryGetProperty("user_id", out JsonElement uid) ? uid.GetString() : null
        };
    }

    /// <summary>
    /// Same request shape as the token exchange, with auth_token in place of grant_type and code;
    /// the caller catches every exception this throws.
    /// </summary>
    private async Task<AlipayUserInfoResponse> GetUserInfoAsync(string accessToken, CancellationToken ct)
    {
        Dictionary<string, string> parameters = CreateCommonParameters("alipay.user.info.share");
        parameters["auth_token"] = accessToken;
        SignParameters(parameters);

        using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, this.Options.GatewayEndpoint)
        {
            Content = new FormUrlEncodedContent(parameters.Select(kv => new KeyValuePair<string, string>(kv.Key, kv.Value)))
        };
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        HttpClient client = _httpClientFactory.CreateClient();
        using HttpResponseMessage resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        string content = await resp.Content.ReadAsStringAsync(ct);

        if (!resp.IsSuccessStatusCode)
        {
            throw new InvalidOperationException("Alipay gateway call failed.");
        }

        using JsonDocument doc = JsonDocument.Parse(content);
        if (doc.RootElement.TryGetProperty("error_response", out _))
        {
            throw new InvalidOperationException("Alipay gateway returned an error response.");
        }

        // The member name follows the method alipay.user.info.share, as in the token exchange.
        if (!doc.RootElement.TryGetProperty("alipay_user_info_share_response", out JsonElement userInfoBody))
        {
            throw new InvalidOperationException("Missing user info response body.");
        }

        return new AlipayUserInfoResponse
        {
            UserId = userInfoBody.TryGetProperty("user_id", out JsonElement uid) ? uid.GetString() : null,
            NickName = userInfoBody.TryGetProperty("nick_name", out JsonElement nick) ? nick.GetString() : null
        };
    }

    /// <summary>
    /// Every gateway call starts from this set; the timestamp is the server's local time formatted
    /// with the invariant culture as year-month-day hour:minute:second.
    /// </summary>
    private Dictionary<string, string> CreateCommonParameters(string method)
    {
        return new Dictionary<string, string>
        {
            ["app_id"] = this.Options.AppId,
            ["method"] = method,
            ["format"] = this.Options.Format,
            ["charset"] = this.Options.Charset,
            ["sign_type"] = this.Options.SignType,
            ["timestamp"] = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            ["version"] = this.Options.ApiVersion
        };
    }

    private void SignParameters(Dictionary<string, string> parameters)
    {
        // Builds the text to sign: drop sign and blank values, sort keys ordinally, join key=value
        // pairs with & without URL-encoding. For example app_id=a, method=m and charset empty give
        // "app_id=a&method=m".
        string signContent = string.Join("&", parameters
            .Where(kv => !string.Equals(kv.Key, "sign", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(kv.Value))
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => $"{kv.Key}={kv.Value}"));

        string sign = SignString(signContent, this.Options.PrivateKeyPem);
        // The signature is added to the same dictionary, which the caller then posts as the form
        // content.
        parameters["sign"] = sign;
    }

    /// <summary>
    /// Parses the PEM on each call, signs the UTF-8 bytes with PKCS#1 v1.5 padding over SHA-256 and
    /// returns the signature as Base64.
    /// </summary>
    private static string SignString(string content, string privateKeyPem)
    {
        using RSA rsa = RSA.Create();
        // ImportFromPem throws when the text holds no supported key, and the callers' catch blocks
        // turn that into a failed result or a log entry.
        rsa.ImportFromPem(privateKeyPem.AsSpan());

        byte[] bytes = Encoding.UTF8.GetBytes(content);
        byte[] signBytes = rsa.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Convert.ToBase64String(signBytes);
    }

    /// <summary>
    /// Fields parsed from the token response; each is null when its member is absent.
    /// </summary>
    private sealed class AlipayTokenResponse
    {
        public string? AccessToken { get; set; }
        public string? RefreshToken { get; set; }
        public int? ExpiresIn { get; set; }
        public string? UserId { get; set; }
    }

    /// <summary>
    /// Fields parsed from the user info response; each is null when its member is absent.
    /// </summary>
    private sealed class AlipayUserInfoResponse
    {
        public string? UserId { get; set; }
        public string? NickName { get; set; }
    }
}
