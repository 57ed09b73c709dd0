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
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine;
using BrinoRex.DeployCenter.Storage;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace BrinoRex.DeployCenter.Web;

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
