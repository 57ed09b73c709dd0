using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// Manage-console API for per-environment runtime secrets. The value is accepted
/// in cleartext for one-way persistence — only its name and timestamps are ever emitted, so a secret never appears
/// in a response body. All operations require <c>DeveloperOrAdmin</c>.
/// </summary>
public static class EnvironmentSecretEndpoints
{
    public static IEndpointRouteBuilder MapEnvironmentSecretApi(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/manage/environments/{environmentId:guid}/secrets")
            .RequireAuthorization("DeveloperOrAdmin");

        group.MapGet("/", async (
            Guid environmentId,
            IProjectEnvironmentRepository environments,
            IEnvironmentSecretRepository secrets,
            CancellationToken ct) =>
        {
            var env = await environments.GetByIdAsync(environmentId, ct);
            if (env is null)
            {
                return Results.NotFound();
            }

            var summaries = (await secrets.GetByEnvironmentAsync(environmentId, ct))
                .Select(s => new EnvironmentSecretSummary(s.Name, s.CreatedAt, s.UpdatedAt));
            return Results.Ok(summaries);
        });

        group.MapPut("/{name}", async (
            Guid environmentId,
            string name,
            SetEnvironmentSecretRequest request,
            IProjectEnvironmentRepository environments,
            IEnvironmentSecretRepository secrets,
            ISecretCipher cipher,
            CancellationToken ct) =>
        {
            // The name is validated before the environment lookup, so a bad name gets 400 even for
            // an unknown environment.
            if (!IsValidSecretName(name))
            {
                return Results.BadRequest(new { error = "Secret name must be 1-100 chars of letters, digits, '-', '_' or '.'." });
            }

            // IsNullOrEmpty, not IsNullOrWhiteSpace: a value of only spaces is accepted and stored
            // as given.
            if (string.IsNullOrEmpty(request.Value))
            {
                return Results.BadRequest(new { error = "Secret value must not be empty." });
            }

            var env = await environments.GetByIdAsync(environmentId, ct);
            if (env is null)
            {
                return Results.NotFound();
            }

            var secret = new EnvironmentSecret
            {
                ProjectEnvironmentId = environmentId,
                Name = name,
                CipherText = cipher.Protect(request.Value),
            };
            await secrets.UpsertAsync(secret, ct);
            return Results.NoContent();
        });

        group.MapDelete("/{name}", async (
            Guid environmentId,
            string name,
            IEnvironmentSecretRepository secrets,
            CancellationToken ct) =>
        {
            // Neither the environment nor the name is checked here, so deleting an unknown secret
            // still returns 204.
            await secrets.DeleteAsync(environmentId, name, ct);
            return Results.NoContent();
        });

        return app;
    }

    /// <summary>
    /// char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII. Length counts
    /// UTF-16 code units.
    /// </summary>
    internal static bool IsValidSecretName(string name)
        => !string.IsNullOrWhiteSpace(name)
           && name.Length <= 100
           && name.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_');
}

/// <summary>Write payload — the cleartext value is accepted one-way and never echoed back.</summary>
public sealed record SetEnvironmentSecretRequest(string Value);

/// <summary>
/// Read shape — deliberately carries no value or cipher-text, so a secret can never be serialised
/// back to a client. Name plus the create/update stamps matches the <c>EnvironmentSecret</c> model.
/// </summary>
public sealed record EnvironmentSecretSummary(string Name, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt);
