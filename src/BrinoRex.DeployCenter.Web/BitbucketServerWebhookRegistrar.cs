/*
 * Creates or updates a Bitbucket Server repository webhook. UpsertAsync pages through the
 * repository's hooks looking for one with the requested name. It then POSTs a new hook or PUTs
 * over the one it found, and returns the hook id and whether it already existed. Every HTTP
 * exchange goes through SendAsync, which attaches the credentials and a JSON Accept header.
 * SendAsync turns transport failures, error statuses and unparseable bodies into
 * BitbucketServerWebhookException, and returns a parsed JsonDocument that the caller disposes.
 * ParseRepository and BuildDeliveryUrl are static helpers that turn configured URLs into the
 * address parts and delivery URL a request needs.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using BrinoRex.DeployCenter.Application;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// Creates or updates a repository webhook through the Bitbucket Server REST API
/// (<c>/rest/api/1.0/projects/{key}/repos/{slug}/webhooks</c>), finding an existing hook by its stable name.
/// Error messages never carry the repository URL or credentials.
/// </summary>
public sealed class BitbucketServerWebhookRegistrar(IHttpClientFactory httpClientFactory) : IBitbucketServerWebhookRegistrar
{
    public async Task<BitbucketServerWebhookRegistration> UpsertAsync(BitbucketServerWebhookRegistrationRequest request, CancellationToken ct = default)
    {
        var client = httpClientFactory.CreateClient("bitbucket-server-webhook");
        // The relative path resolves against ApiBaseUrl, so a context path such as /bitbucket is
        // kept only when the base ends in a slash, which ParseRepository guarantees.
        var hooksUrl = new Uri(request.ApiBaseUrl,
            $"rest/api/1.0/projects/{Uri.EscapeDataString(request.ProjectKey)}/repos/{Uri.EscapeDataString(request.RepositorySlug)}/webhooks");
        // One Basic header, built from username and password, is reused for every page request and
        // for the final save.
        var auth = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(request.Username + ":" + request.Password)));

        string? existingId = null;
        // A null start means there are no more pages. The loop also stops as soon as a page yields
        // a matching hook, so later pages are not fetched.
        for (int? start = 0; start is not null && existingId is null;)
        {
            // The query is appended as text because hooksUrl carries no query of its own; a
            // 100-hook page size keeps most repositories to a single request.
            using var page = await SendAsync(client, HttpMethod.Get, new Uri(hooksUrl + $"?start={start}&limit=100"), auth, null, ct);
            var root = page.RootElement;
            // Names are compared ordinally and the first match wins. The id is taken with
            // ToString, so a numeric id such as 42 becomes the text "42".
            existingId = root.TryGetProperty("values", out var values) && values.ValueKind == JsonValueKind.Array
                ? values.EnumerateArray()
                    .Where(hook => hook.TryGetProperty("name", out var name) && name.GetString() == request.Name)
                    .Select(hook => hook.GetProperty("id").ToString())
                    .FirstOrDefault()
                : null;
            // Paging continues only when isLastPage is explicitly false and nextPageStart is an
            // integer. For example, isLastPage false with nextPageStart 100 requests start=100
            // next, while a missing field ends the loop.
            start = root.TryGetProperty("isLastPage", out var last) && last.ValueKind == JsonValueKind.False
                    && root.TryGetProperty("nextPageStart", out var next) && next.TryGetInt32(out var nextStart)
                ? nextStart
                : null;
        }

        // The same body is sent for create and update, so an update also re-activates the hook,
        // resets its events to repo:refs_changed, and replaces its URL and secret.
        var body = new
        {
            name = request.Name,
            url = request.DeliveryUrl.AbsoluteUri,
            active = true,
            events = new[] { "repo:refs_changed" },
            configuration = new { secret = request.HmacSecret }
        };
        using var saved = existingId is null
            ? await SendAsync(client, HttpMethod.Post, hooksUrl, auth, body, ct)
            : await SendAsync(client, HttpMethod.Put, new Uri(hooksUrl + "/" + Uri.EscapeDataString(existingId)), auth, body, ct);
        // If the PUT response carries no id, the id found while paging is used. If neither is
        // available, the registration fails rather than returning an empty id.
        var id = saved.RootElement.TryGetProperty("id", out var savedId) ? savedId.ToString() : existingId;
        if (string.IsNullOrEmpty(id))
            throw new BitbucketServerWebhookException("Bitbucket Server did not return the webhook id.");
        // The second value is true only when an existing hook was updated.
        return new BitbucketServerWebhookRegistration(id, existingId is not null, request.DeliveryUrl);
    }

    private static async Task<JsonDocument> SendAsync(HttpClient client, HttpMethod method, Uri url, AuthenticationHeaderValue auth, object? body, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(method, url);
        message.Headers.Authorization = auth;
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (body is not null) message.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        HttpResponseMessage response;
        try
        {
            // Only HttpRequestException is translated below; cancellation and timeout exceptions
            // from SendAsync propagate unchanged.
            response = await client.SendAsync(message, ct);
        }
        catch (HttpRequestException)
        {
            throw new BitbucketServerWebhookException("Bitbucket Server could not be reached.");
        }

        // The response is disposed once its body has been read into a string, and the returned
        // JsonDocument does not depend on it.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                // A 401 or 403 and a 404 get specific messages. Any other failure reports only the
                // numeric status, never the response body.
                throw new BitbucketServerWebhookException(response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "Bitbucket Server rejected the webhook credentials; an account with repository admin permission is required.",
                    HttpStatusCode.NotFound => "Bitbucket Server repository was not found.",
                    _ => $"Bitbucket Server answered HTTP {(int)response.StatusCode} to the webhook request."
                });
            }

            try
            {
                return JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            }
            catch (JsonException)
            {
                throw new BitbucketServerWebhookException("Bitbucket Server returned an unreadable webhook response.");
            }
        }
    }

    /// <summary>
    /// Reads <c>https://host[/context]/scm/PROJ/repo.git</c>, <c>https://host[/context]/projects/PROJ/repos/repo[/…]</c>
    /// or <c>ssh://git@host[:port]/proj/repo.git</c> (whose REST API is taken to be https on the same host).
    /// </summary>
    public static BitbucketServerRepositoryAddress ParseRepository(string repositoryUrl)
    {
        // Surrounding whitespace is trimmed. A null input makes TryCreate fail and lands on the
        // same error.
        if (!Uri.TryCreate(repositoryUrl?.Trim(), UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
            throw new BitbucketServerWebhookException("The gitRepo setting is not an absolute Bitbucket Server repository URL.");

        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        int scm = Array.FindIndex(segments, s => s.Equals("scm", StringComparison.OrdinalIgnoreCase));
        int projects = Array.FindIndex(segments, s => s.Equals("projects", StringComparison.OrdinalIgnoreCase));
        (string[] Context, string Key, string Slug)? parts = uri.Scheme switch
        {
            "http" or "https" when scm >= 0 && segments.Length == scm + 3 => (segments[..scm], segments[scm + 1], segments[scm + 2]),
            "http" or "https" when projects >= 0 && segments.Length >= projects + 4
                && segments[projects + 2].Equals("repos", StringComparison.OrdinalIgnoreCase) => (segments[..projects], segments[projects + 1], segments[projects + 3]),
            "ssh" when segments.Length == 2 => ([], segments[0], segments[1]),
            _ => null
        };
        if (parts is not { } p)
            throw new BitbucketServerWebhookException("The gitRepo setting is not a recognised Bitbucket Server repository URL (…/scm/PROJECT/repo.git).");

        // app.git becomes app. Project keys are upper-cased (proj becomes PROJ) except personal
        // keys starting with '~', which are kept as written.
        var slug = p.Slug.EndsWith(".git", StringComparison.OrdinalIgnoreCase) ? p.Slug[..^4] : p.Slug;
        var key = p.Key.StartsWith('~') ? p.Key : p.Key.ToUpperInvariant();
        var api = uri.Scheme == "ssh"
            ? new UriBuilder("https", uri.Host).Uri
            : new UriBuilder(uri.Scheme, uri.Host, uri.IsDefaultPort ? -1 : uri.Port, string.Join('/', p.Context) + "/").Uri;
        // A slug that was exactly ".git" becomes empty here and is rejected.
        if (slug.Length == 0 || key.Length == 0)
            throw new BitbucketServerWebhookException("The gitRepo setting names no Bitbucket Server project and repository.");
        return new BitbucketServerRepositoryAddress(api, key, slug);
    }

    /// <summary>The public delivery address <c>{publicBaseUrl}/api/hooks/{token}</c>.</summary>
    public static Uri BuildDeliveryUrl(string? publicBaseUrl, string token)
    {
        if (!Uri.TryCreate(publicBaseUrl?.Trim(), UriKind.Absolute, out var baseUri) || baseUri.Scheme is not ("http" or "https"))
            throw new BitbucketServerWebhookException("gitWebhookPublicBaseUrl must be an absolute http(s) URL.");
        return new Uri(baseUri.AbsoluteUri.TrimEnd('/') + PipelineTriggerEndpoints.HookPathPrefix + Uri.EscapeDataString(token));
    }
}
