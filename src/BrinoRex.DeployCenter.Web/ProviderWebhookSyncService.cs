/*
 * Pushes one saved pipeline trigger to a Bitbucket Server repository as a webhook, then records
 * the result on the trigger. SynchronizeAsync loads the trigger, follows it to its pipeline and
 * target environment, reads Git settings from that environment's JSON, decrypts the named
 * credential secrets and the trigger's HMAC secret, and hands everything to the registrar. Every
 * outcome except a missing trigger is written back, with LastError cleared on success or set on
 * failure. The result is returned as a ProviderWebhookSyncOutcome, which carries either a receipt
 * or an error message.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Storage;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// Keeps a Bitbucket webhook aligned with the saved pipeline trigger and its encrypted HMAC secret.
/// The provider credentials remain opaque environment secrets; request payloads never carry them.
/// </summary>
public sealed class ProviderWebhookSyncService(
    IPipelineRepository pipelines,
    IPipelineTriggerRepository triggers,
    IProjectEnvironmentRepository environments,
    IEnvironmentSecretRepository environmentSecrets,
    ISecretCipher cipher,
    IBitbucketServerWebhookRegistrar bitbucket)
{
    /// <summary>Creates or updates the provider hook and records a concise trigger message.</summary>
    public async Task<ProviderWebhookSyncOutcome> SynchronizeAsync(Guid triggerId, CancellationToken ct = default)
    {
        var trigger = await triggers.GetByIdAsync(triggerId, ct).ConfigureAwait(false);
        // A missing trigger has nothing to record an error on, so it returns NotFound without
        // calling UpdateAsync.
        if (trigger is null) return ProviderWebhookSyncOutcome.NotFound;
        if (trigger.Kind != PipelineTriggerKind.Webhook || !trigger.IsEnabled)
            return await FailAsync(trigger, "Only an enabled webhook trigger can be synchronized with a Git provider.", ct).ConfigureAwait(false);
        // This check lets the later null-forgiving uses of Token and SecretCipher stand, since
        // both are known to be non-blank from here on.
        if (string.IsNullOrWhiteSpace(trigger.Token) || string.IsNullOrWhiteSpace(trigger.SecretCipher))
            return await FailAsync(trigger, "Provider-managed webhooks require a generated delivery token and HMAC secret.", ct).ConfigureAwait(false);

        // Every failure from here on ends in FailAsync, so the trigger is updated exactly once on
        // each path.
        try
        {
            var pipeline = await pipelines.GetByIdAsync(trigger.PipelineId, ct).ConfigureAwait(false)
                           ?? throw new BitbucketServerWebhookException("The webhook trigger's pipeline no longer exists.");
            // An empty id is rejected before the lookup, so it gets its own message instead of the
            // "no longer exists" one.
            if (pipeline.TargetEnvironmentId == Guid.Empty)
                throw new BitbucketServerWebhookException("The pipeline must target an environment before its Git webhook can be synchronized.");
            var environment = await environments.GetByIdAsync(pipeline.TargetEnvironmentId, ct).ConfigureAwait(false)
                              ?? throw new BitbucketServerWebhookException("The pipeline target environment no longer exists.");
            // Parse throws BitbucketServerWebhookException with a user-facing message, which the
            // first catch passes straight to the trigger.
            var settings = BitbucketServerWebhookSettings.Parse(environment.SettingsJson);
            var address = BitbucketServerWebhookRegistrar.ParseRepository(settings.RepositoryUrl);
            var deliveryUrl = BitbucketServerWebhookRegistrar.BuildDeliveryUrl(settings.PublicBaseUrl, trigger.Token!);
            // Username and password are read by the secret names taken from the settings, which
            // fall back to gitUsername and gitPassword.
            var username = await ReadSecretAsync(environment.Id, settings.UsernameSecretName, ct).ConfigureAwait(false);
            var password = await ReadSecretAsync(environment.Id, settings.PasswordSecretName, ct).ConfigureAwait(false);
            var hmac = cipher.Unprotect(trigger.SecretCipher!);
            // An empty decrypted value is treated as a failed decryption.
            if (string.IsNullOrEmpty(hmac)) throw new BitbucketServerWebhookException("The trigger HMAC secret could not be decrypted.");

            // The hook name depends only on the trigger id in N format (32 hex digits, no
            // hyphens), so repeated syncs of one trigger send the same name.
            var registration = await bitbucket.UpsertAsync(new BitbucketServerWebhookRegistrationRequest(
                address.ApiBaseUrl, address.ProjectKey, address.RepositorySlug,
                $"BrinoRex Deploy Center {trigger.Id:N}", deliveryUrl, username, password, hmac), ct).ConfigureAwait(false);
            // A success clears any error left by an earlier failed attempt.
            trigger.LastError = null;
            trigger.UpdatedAt = DateTimeOffset.UtcNow;
            await triggers.UpdateAsync(trigger, ct).ConfigureAwait(false);
            return ProviderWebhookSyncOutcome.Succeeded(new ProviderWebhookSyncReceipt(
                "bitbucket-server", registration.ExternalWebhookId, registration.Updated, registration.DeliveryUrl));
        }
        catch (BitbucketServerWebhookException ex)
        {
            // Messages from BitbucketServerWebhookException are built in this code without
            // credentials, so they are stored as they are.
            return await FailAsync(trigger, ex.Message, ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Any other exception is swapped for a fixed message, so its text never reaches the
            // stored LastError.
            return await FailAsync(trigger, "Git provider webhook synchronization failed. Review the provider configuration and credentials.", ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Resolves one named environment secret to its plaintext and reports a missing, empty or
    /// undecryptable value as a BitbucketServerWebhookException that names the secret.
    /// </summary>
    private async Task<string> ReadSecretAsync(Guid environmentId, string name, CancellationToken ct)
    {
        var secret = await environmentSecrets.GetByEnvironmentAndNameAsync(environmentId, name, ct).ConfigureAwait(false)
                     ?? throw new BitbucketServerWebhookException($"The required environment secret '{name}' is not configured.");
        try
        {
            var value = cipher.Unprotect(secret.CipherText);
            return string.IsNullOrEmpty(value)
                ? throw new BitbucketServerWebhookException($"The required environment secret '{name}' is empty.")
                : value;
        }
        catch (BitbucketServerWebhookException)
        {
            // Rethrowing here keeps the "is empty" message from being replaced by the generic
            // decryption message below.
            throw;
        }
        catch (Exception)
        {
            // The original exception is dropped, so only the secret's name shows in the message.
            throw new BitbucketServerWebhookException($"The required environment secret '{name}' could not be decrypted.");
        }
    }

    /// <summary>
    /// Saves the error and timestamp on the trigger, then wraps the message in a Failed outcome,
    /// which still has Exists set to true.
    /// </summary>
    private async Task<ProviderWebhookSyncOutcome> FailAsync(PipelineTrigger trigger, string error, CancellationToken ct)
    {
        trigger.LastError = error;
        trigger.UpdatedAt = DateTimeOffset.UtcNow;
        await triggers.UpdateAsync(trigger, ct).ConfigureAwait(false);
        return ProviderWebhookSyncOutcome.Failed(error);
    }
}

/// <summary>
/// Non-secret Git endpoint and credential names read from environment routing settings.
/// Secret names intentionally remain separate from cleartext credentials.
/// </summary>
public sealed record BitbucketServerWebhookSettings(
    string RepositoryUrl,
    string? PublicBaseUrl,
    string UsernameSecretName,
    string PasswordSecretName)
{
    /// <summary>Parses optional environment JSON without including any credential or URL in the error.</summary>
    public static BitbucketServerWebhookSettings Parse(string? settingsJson)
    {
        if (string.IsNullOrWhiteSpace(settingsJson))
            throw new BitbucketServerWebhookException("The pipeline environment has no Git webhook settings.");
        try
        {
            using var doc = JsonDocument.Parse(settingsJson);
            var root = doc.RootElement;
            // A missing gitWebhookProvider counts as bitbucket-server. Any other value is
            // rejected, with a case-insensitive match.
            var provider = Read(root, "gitWebhookProvider") ?? "bitbucket-server";
            if (!string.Equals(provider, "bitbucket-server", StringComparison.OrdinalIgnoreCase))
                throw new BitbucketServerWebhookException($"Unsupported Git webhook provider '{provider}'.");
            var repo = Read(root, "gitRepo");
            var publicBaseUrl = Read(root, "gitWebhookPublicBaseUrl");
            // Read trims its values, so a value made only of spaces becomes empty and is rejected
            // here.
            if (string.IsNullOrWhiteSpace(repo) || string.IsNullOrWhiteSpace(publicBaseUrl))
                throw new BitbucketServerWebhookException("Environment settings must define gitRepo and gitWebhookPublicBaseUrl for provider-managed webhooks.");
            // For example, a JSON object with only gitRepo and gitWebhookPublicBaseUrl yields the
            // secret names gitUsername and gitPassword. The fallback applies only when a key is
            // missing or not a string, not when its value is empty.
            return new BitbucketServerWebhookSettings(
                repo, publicBaseUrl,
                Read(root, "gitWebhookUsernameSecret") ?? "gitUsername",
                Read(root, "gitWebhookPasswordSecret") ?? "gitPassword");
        }
        catch (JsonException)
        {
            // The parser's message is not passed on, so the settings text never reaches the stored
            // error.
            throw new BitbucketServerWebhookException("The pipeline environment settings are not valid JSON.");
        }
    }

    /// <summary>
    /// Returns the trimmed string value of a property, or null when the property is absent or holds
    /// a non-string value such as a number.
    /// </summary>
    private static string? Read(JsonElement root, string name)
        => root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()?.Trim()
            : null;
}

/// <summary>Stable, secret-free status of a provider webhook registration.</summary>
public sealed record ProviderWebhookSyncReceipt(
    string Provider,
    string ExternalWebhookId,
    bool Updated,
    Uri DeliveryUrl);

/// <summary>Result of a request to persist a single trigger's provider state.</summary>
public sealed record ProviderWebhookSyncOutcome(
    bool Exists,
    ProviderWebhookSyncReceipt? Receipt,
    string? Error)
{
    /// <summary>
    /// Only this case has Exists set to false. Success and failure are told apart by which of
    /// Receipt and Error is set.
    /// </summary>
    public static ProviderWebhookSyncOutcome NotFound { get; } = new(false, null, null);
    public static ProviderWebhookSyncOutcome Succeeded(ProviderWebhookSyncReceipt receipt) => new(true, receipt, null);
    public static ProviderWebhookSyncOutcome Failed(string error) => new(true, null, error);
}
