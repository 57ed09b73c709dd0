using Microsoft.AspNetCore.WebUtilities;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// WeChat's token endpoint takes a GET with <c>appid</c>/<c>secret</c> instead of the OAuth form POST with
/// <c>client_id</c>/<c>client_secret</c>: rewrites that request for the generic OAuth handler registered in <see cref="Program"/>.
/// </summary>
public sealed class WeChatBackchannelHandler() : DelegatingHandler(new HttpClientHandler())
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Only a form POST is rewritten; any other request goes through unchanged. A form body has
        // query-string syntax, so ParseQuery can read it.
        if (request.Method == HttpMethod.Post && request.Content is FormUrlEncodedContent form)
        {
            var fields = QueryHelpers.ParseQuery(await form.ReadAsStringAsync(cancellationToken));
            request.Method = HttpMethod.Get;
            request.Content = null;
            // A missing client_id, client_secret or code throws KeyNotFoundException. Any
            // grant_type that was posted is replaced.
            request.RequestUri = new Uri(QueryHelpers.AddQueryString(request.RequestUri!.ToString(), new Dictionary<string, string?>
            {
                ["appid"] = fields["client_id"],
                ["secret"] = fields["client_secret"],
                ["code"] = fields["code"],
                ["grant_type"] = "authorization_code"
            }));
        }

        return await base.SendAsync(request, cancellationToken);
    }
}
