/*
 * Exposes admin-only HTTP endpoints under /api/admin/stores for managing store accounts, their
 * platform credentials, the store apps registered to each account, those apps' releases and
 * background store jobs. Most handlers first load the owning account or app through its repository
 * and return 404 when it is missing, then validate the request body, change the entity and persist
 * it. Credentials are upserted per account with secret values encrypted by StoreSecretsEncryption,
 * and responses report only which fields are present, never their values. Jobs are only recorded
 * here as queued entries; nothing in this class runs them.
 */
using System.Security.Cryptography;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Web;

public static class StoreAdminEndpoints
{
    public static void MapStoreAdminEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below inherits the AdminOnly authorization policy from this group. The guid
        // route constraints mean a non-GUID id never reaches a handler; routing answers with 404
        // instead.
        var group = app.MapGroup("/api/admin/stores").RequireAuthorization("AdminOnly");

        group.MapGet("/accounts", ListAccountsAsync);
        group.MapGet("/accounts/{id:guid}", GetAccountAsync);
        group.MapPost("/accounts", CreateAccountAsync);
        group.MapPut("/accounts/{id:guid}", UpdateAccountAsync);
        group.MapDelete("/accounts/{id:guid}", DeleteAccountAsync);

        group.MapPut("/accounts/{id:guid}/credentials", PutCredentialsAsync);
        group.MapGet("/accounts/{accountId:guid}/apps", ListAccountAppsAsync);
        group.MapPost("/accounts/{accountId:guid}/apps", CreateStoreAppAsync);
        group.MapPut("/apps/{appId:guid}", UpdateStoreAppAsync);
        group.MapDelete("/apps/{appId:guid}", DeleteStoreAppAsync);
        group.MapGet("/apps/{appId:guid}/releases", ListAppReleasesAsync);

        group.MapPost("/accounts/{accountId:guid}/jobs", CreateJobAsync);
        group.MapGet("/accounts/{accountId:guid}/jobs", ListAccountJobsAsync);
        group.MapGet("/jobs/{jobId:guid}", GetJobAsync);
    }

    internal static async Task<IResult> ListAccountsAsync(
        IStoreAccountRepository accounts,
        CancellationToken ct)
    {
        // An account with no entries yields an empty list, not 404.
        var items = (await accounts.GetAllAsync(ct)).Select(ToDto).ToList();
        return TypedResults.Ok(items);
    }

    internal static async Task<IResult> GetAccountAsync(
        Guid id,
        IStoreAccountRepository accounts,
        IStoreAccountCredentialsRepository credentials,
        CancellationToken ct)
    {
        var account = await accounts.GetByIdAsync(id, ct);
        if (account == null)
        {
            return TypedResults.NotFound();
        }

        // Credentials may not exist yet for a new account; ToStatus accepts null and then reports
        // every flag as false.
        var creds = await credentials.GetByStoreAccountIdAsync(id, ct);
        return TypedResults.Ok(new StoreAccountDetailsDto(ToDto(account), ToStatus(creds)));
    }

    internal static async Task<IResult> CreateAccountAsync(
        StoreAccountCreateRequest request,
        IStoreAccountRepository accounts,
        CancellationToken ct)
    {
        // Errors are collected rather than returned one at a time, so a request with both a blank
        // name and a bad platform gets both messages in one validation problem.
        var errors = new Dictionary<string, string[]>();
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            errors["name"] = ["Display name is required."];
        }

        StorePlatform platform = default;
        // TryParse alone would also accept numeric strings that map to no member, for example
        // "42", so IsDefined is needed to reject them. Names match case-insensitively, so
        // "googleplay" is accepted.
        if (string.IsNullOrWhiteSpace(request.Platform) ||
            !Enum.TryParse(request.Platform, ignoreCase: true, out platform) ||
            !Enum.IsDefined(platform))
        {
            errors["platform"] = ["Platform must be one of: AppleAppStore, GooglePlay, MicrosoftStore."];
        }

        if (errors.Count > 0)
        {
            return TypedResults.ValidationProblem(errors);
        }

        var now = DateTimeOffset.UtcNow;
        // A null AllowedProjectIds becomes an empty list, so stored accounts always have a list.
        // ToList takes a separate list from the request's sequence.
        var account = new StoreAccount
        {
            Id = Guid.NewGuid(),
            Platform = platform,
            Name = request.Name.Trim(),
            AllowedProjectIds = request.AllowedProjectIds?.ToList() ?? [],
            CreatedAt = now,
            UpdatedAt = now,
        };

        await accounts.AddAsync(account, ct);
        return TypedResults.Ok(ToDto(account));
    }

    internal static async Task<IResult> UpdateAccountAsync(
        Guid id,
        StoreAccountUpdateRequest request,
        IStoreAccountRepository accounts,
        CancellationToken ct)
    {
        var account = await accounts.GetByIdAsync(id, ct);
        if (account == null)
        {
            return TypedResults.NotFound();
        }

        // The existence check runs first, so an unknown id gives 404 even when the body is also
        // invalid. The name is required on every update, while a null AllowedProjectIds keeps the
        // current list and an empty list clears it.
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            return ManagementApiValidation.ValidationError("name", "Display name is required.");
        }

        account.Name = request.Name.Trim();
        if (request.AllowedProjectIds != null)
        {
            account.AllowedProjectIds = request.AllowedProjectIds.ToList();
        }

        account.UpdatedAt = DateTimeOffset.UtcNow;

        await accounts.UpdateAsync(account, ct);
        return TypedResults.Ok(ToDto(account));
    }

    internal static async Task<IResult> DeleteAccountAsync(
        Guid id,
        IStoreAccountRepository accounts,
        IStoreAccountCredentialsRepository credentials,
        CancellationToken ct)
    {
        var account = await accounts.GetByIdAsync(id, ct);
        if (account == null)
        {
            return TypedResults.NotFound();
        }

        // Credentials are removed before the account itself. If the second call fails, the account
        // remains but no longer has credentials.
        await credentials.DeleteByStoreAccountIdAsync(id, ct);
        await accounts.DeleteAsync(id, ct);
        return TypedResults.Ok(new ApiMessage("Store account deleted successfully."));
    }

    internal static async Task<IResult> PutCredentialsAsync(
        Guid id,
        StoreCredentialsWriteRequest request,
        IStoreAccountRepository accounts,
        IStoreAccountCredentialsRepository credentialsRepo,
        Services.StoreSecretsEncryption encryption,
        CancellationToken ct)
    {
        var account = await accounts.GetByIdAsync(id, ct);
        if (account == null)
        {
            return TypedResults.NotFound();
        }

        // Upsert: the existing credentials record is reused if present, otherwise a new one is
        // built. isNew is captured before any fields change and decides between AddAsync and
        // UpdateAsync below.
        var existing = await credentialsRepo.GetByStoreAccountIdAsync(id, ct);
        var isNew = existing == null;
        var credentials = existing ?? new StoreAccountCredentials
        {
            Id = Guid.NewGuid(),
            StoreAccountId = id,
            CreatedAt = DateTimeOffset.UtcNow,
        };

        // Only fields belonging to the account's own platform are written; fields for other
        // platforms in the request are ignored. Non-secret identifiers are overwritten on every
        // call, so a blank value clears them to null. Secrets change only when a non-blank value
        // is sent, so omitting one keeps the stored ciphertext. Example: for an Apple account,
        // AppleKeyId "" clears the key id, while an empty ApplePrivateKeyPem leaves the stored key
        // as it was.
        switch (account.Platform)
        {
            case StorePlatform.AppleAppStore:
                credentials.AppleIssuerId = NormalizeOptional(request.AppleIssuerId);
                credentials.AppleKeyId = NormalizeOptional(request.AppleKeyId);
                if (!string.IsNullOrWhiteSpace(request.ApplePrivateKeyPem))
                {
                    // Only the encrypted form of the trimmed PEM text is stored on the entity.
                    credentials.ApplePrivateKeyPemEncrypted = encryption.Encrypt(request.ApplePrivateKeyPem.Trim());
                }

                break;
            case StorePlatform.GooglePlay:
                if (!string.IsNullOrWhiteSpace(request.GoogleServiceAccountJson))
                {
                    credentials.GoogleServiceAccountJsonEncrypted = encryption.Encrypt(request.GoogleServiceAccountJson.Trim());
                }
                break;
            case StorePlatform.MicrosoftStore:
                credentials.MicrosoftTenantId = NormalizeOptional(request.MicrosoftTenantId);
                credentials.MicrosoftClientId = NormalizeOptional(request.MicrosoftClientId);
                if (!string.IsNullOrWhiteSpace(request.MicrosoftClientSecret))
                {
                    credentials.MicrosoftClientSecretEncrypted = encryption.Encrypt(request.MicrosoftClientSecret.Trim());
                }
                break;
        }

        credentials.UpdatedAt = DateTimeOffset.UtcNow;

        if (isNew)
        {
            await credentialsRepo.AddAsync(credentials, ct);
        }
        else
        {
            await credentialsRepo.UpdateAsync(credentials, ct);
        }

        // The response carries presence flags only, so secrets never leave the server through this
        // endpoint.
        return TypedResults.Ok(ToStatus(credentials));
    }

    internal static async Task<IResult> ListAccountAppsAsync(
        Guid accountId,
        IStoreAccountRepository accounts,
        IStoreAppRepository apps,
        CancellationToken ct)
    {
        var account = await accounts.GetByIdAsync(accountId, ct);
        if (account == null)
        {
            return TypedResults.NotFound();
        }

        // Checking the account first makes an unknown account a 404 rather than an empty list.
        return TypedResults.Ok(await apps.GetByStoreAccountAsync(accountId, ct));
    }

    internal static async Task<IResult> CreateStoreAppAsync(
        Guid accountId,
        StoreAppWriteRequest request,
        IStoreAccountRepository accounts,
        IStoreAppRepository apps,
        CancellationToken ct)
    {
        var account = await accounts.GetByIdAsync(accountId, ct);
        if (account == null)
        {
            return TypedResults.NotFound();
        }

        // Validation must come before the duplicate lookup, because the Trim calls below would
        // throw on a null ExternalAppId; ValidateApp guarantees it is non-blank.
        var validation = ValidateApp(request, account.Platform);
        if (validation != null)
        {
            return validation;
        }

        // ExternalAppId must be unique within one account, and the trimmed value is used both for
        // the lookup and for storage, so surrounding spaces cannot create duplicates.
        var existing = await apps.GetByExternalAppIdAsync(accountId, request.ExternalAppId.Trim(), ct);
        if (existing != null)
        {
            return TypedResults.Conflict(new ApiMessage($"Store app '{request.ExternalAppId.Trim()}' already exists for this account."));
        }

        var now = DateTimeOffset.UtcNow;
        // NormalizeTestChannel throws on invalid input, but ValidateApp has already run the same
        // policy call on this value, so it cannot throw here. IsActive defaults to true when
        // omitted.
        var app = new StoreApp
        {
            Id = Guid.NewGuid(),
            StoreAccountId = accountId,
            ProjectId = request.ProjectId,
            ExternalAppId = request.ExternalAppId.Trim(),
            DisplayName = request.DisplayName.Trim(),
            TestChannel = NormalizeTestChannel(request.TestChannel, account.Platform),
            IsActive = request.IsActive ?? true,
            CreatedAt = now,
            UpdatedAt = now,
        };

        await apps.AddAsync(app, ct);
        return TypedResults.Ok(app);
    }

    internal static async Task<IResult> UpdateStoreAppAsync(
        Guid appId,
        StoreAppWriteRequest request,
        IStoreAccountRepository accounts,
        IStoreAppRepository apps,
        CancellationToken ct)
    {
        var app = await apps.GetByIdAsync(appId, ct);
        if (app == null)
        {
            return TypedResults.NotFound();
        }

        // The platform comes from the owning account and is needed to validate the test channel,
        // so an app whose account is gone is treated as not found.
        var account = await accounts.GetByIdAsync(app.StoreAccountId, ct);
        if (account == null)
        {
            return TypedResults.NotFound();
        }

        var validation = ValidateApp(request, account.Platform);
        if (validation != null)
        {
            return validation;
        }

        var conflicting = await apps.GetByExternalAppIdAsync(app.StoreAccountId, request.ExternalAppId.Trim(), ct);
        // The Id comparison lets an app keep or re-send its own ExternalAppId; only a different
        // app with that id is a conflict.
        if (conflicting != null && conflicting.Id != app.Id)
        {
            return TypedResults.Conflict(new ApiMessage($"Store app '{request.ExternalAppId.Trim()}' already exists for this account."));
        }

        app.ProjectId = request.ProjectId;
        app.ExternalAppId = request.ExternalAppId.Trim();
        app.DisplayName = request.DisplayName.Trim();
        app.TestChannel = NormalizeTestChannel(request.TestChannel, account.Platform);
        // ProjectId, ExternalAppId, DisplayName and TestChannel are replaced from the request on
        // every update, but a null IsActive keeps the current flag.
        app.IsActive = request.IsActive ?? app.IsActive;
        app.UpdatedAt = DateTimeOffset.UtcNow;

        await apps.UpdateAsync(app, ct);
        return TypedResults.Ok(app);
    }

    internal static async Task<IResult> DeleteStoreAppAsync(
        Guid appId,
        IStoreAppRepository apps,
        CancellationToken ct)
    {
        var app = await apps.GetByIdAsync(appId, ct);
        if (app == null)
        {
            return TypedResults.NotFound();
        }

        await apps.DeleteAsync(appId, ct);
        return TypedResults.Ok(new ApiMessage("Store app deleted successfully."));
    }

    internal static async Task<IResult> ListAppReleasesAsync(
        Guid appId,
        IStoreAppRepository apps,
        IStoreReleaseRepository releases,
        CancellationToken ct)
    {
        var app = await apps.GetByIdAsync(appId, ct);
        if (app == null)
        {
            return TypedResults.NotFound();
        }

        // The app lookup makes an unknown app a 404 rather than an empty release list.
        return TypedResults.Ok(await releases.GetByStoreAppAsync(appId, ct));
    }

    internal static async Task<IResult> CreateJobAsync(
        Guid accountId,
        StoreJobCreateRequest request,
        IStoreAccountRepository accounts,
        IStoreAppRepository apps,
        IStoreJobRepository jobs,
        CancellationToken ct)
    {
        var account = await accounts.GetByIdAsync(accountId, ct);
        if (account == null)
        {
            return TypedResults.NotFound();
        }

        // Same parse pattern as for platforms: blank, unknown and numeric values with no matching
        // member all produce a validation error on "type".
        if (string.IsNullOrWhiteSpace(request.Type) ||
            !Enum.TryParse<StoreJobType>(request.Type, ignoreCase: true, out var jobType) ||
            !Enum.IsDefined(jobType))
        {
            return ManagementApiValidation.ValidationError(
                "type",
                "Type must be one of: TestConnection, SyncApps, SyncReleaseStatus.");
        }

        // storeAppId stays null for every job type except SyncReleaseStatus; for other types any
        // StoreAppId in the request is ignored.
        Guid? storeAppId = null;
        // Google Play accounts cannot queue SyncApps; this answers 400 rather than a validation
        // problem.
        if (jobType == StoreJobType.SyncApps && account.Platform == StorePlatform.GooglePlay)
        {
            return TypedResults.BadRequest(new ApiMessage(
                "Sync apps is not supported for Google Play accounts. Add apps manually instead."));
        }

        // A release-status sync targets one app, which must exist (otherwise 404) and belong to
        // the account in the route (otherwise 400).
        if (jobType == StoreJobType.SyncReleaseStatus)
        {
            if (!request.StoreAppId.HasValue)
            {
                return ManagementApiValidation.ValidationError(
                    "storeAppId",
                    "storeAppId is required for SyncReleaseStatus jobs.");
            }

            var app = await apps.GetByIdAsync(request.StoreAppId.Value, ct);
            if (app == null)
            {
                return TypedResults.NotFound();
            }

            if (app.StoreAccountId != accountId)
            {
                return TypedResults.BadRequest(new ApiMessage("Store app does not belong to account."));
            }

            storeAppId = app.Id;
        }

        var now = DateTimeOffset.UtcNow;
        // New jobs start as Queued with NextRunAt set to the creation time, so they are due at
        // once. Attempt, StartedAt, FinishedAt, ResultMessage and Error keep their default values.
        var job = new StoreJob
        {
            Id = Guid.NewGuid(),
            Type = jobType,
            Status = StoreJobStatus.Queued,
            StoreAccountId = accountId,
            StoreAppId = storeAppId,
            NextRunAt = now,
            CreatedAt = now,
            UpdatedAt = now,
        };

        await jobs.AddAsync(job, ct);
        return TypedResults.Ok(ToDto(job));
    }

    internal static async Task<IResult> ListAccountJobsAsync(
        Guid accountId,
        int? top,
        IStoreAccountRepository accounts,
        IStoreJobRepository jobs,
        CancellationToken ct)
    {
        var account = await accounts.GetByIdAsync(accountId, ct);
        if (account == null)
        {
            return TypedResults.NotFound();
        }

        // A missing top means 50, and any value is clamped to 1..200. Examples: null gives 50, 0
        // gives 1, -3 gives 1, 500 gives 200.
        var limit = Math.Clamp(top ?? 50, 1, 200);
        var items = await jobs.GetRecentByStoreAccountAsync(accountId, limit, ct);
        return TypedResults.Ok(items.Select(ToDto));
    }

    internal static async Task<IResult> GetJobAsync(
        Guid jobId,
        IStoreJobRepository jobs,
        CancellationToken ct)
    {
        // Jobs are looked up by id alone, without checking which account they belong to.
        var job = await jobs.GetByIdAsync(jobId, ct);
        return job == null ? TypedResults.NotFound() : TypedResults.Ok(ToDto(job));
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null, and anything else is trimmed; "  abc " becomes
    /// "abc".
    /// </summary>
    private static string? NormalizeOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Returns null when the request is valid, and otherwise the validation-problem result the
    /// caller returns as is. Test-channel rules come from StoreTestChannelPolicy: its
    /// InvalidOperationException message becomes the "testChannel" error, while other exception
    /// types are not caught.
    /// </summary>
    private static IResult? ValidateApp(StoreAppWriteRequest request, StorePlatform platform)
    {
        var errors = new Dictionary<string, string[]>();
        if (string.IsNullOrWhiteSpace(request.ExternalAppId))
        {
            errors["externalAppId"] = ["External app id or package name is required."];
        }

        if (string.IsNullOrWhiteSpace(request.DisplayName))
        {
            errors["displayName"] = ["Display name is required."];
        }

        try
        {
            StoreTestChannelPolicy.NormalizeOrThrow(platform, request.TestChannel);
        }
        catch (InvalidOperationException ex)
        {
            errors["testChannel"] = [ex.Message];
        }

        return errors.Count > 0 ? TypedResults.ValidationProblem(errors) : null;
    }

    /// <summary>
    /// Throws InvalidOperationException for an invalid channel, so callers must run ValidateApp on
    /// the same request first.
    /// </summary>
    private static string NormalizeTestChannel(string? value, StorePlatform platform) =>
        StoreTestChannelPolicy.NormalizeOrThrow(platform, value);

    /// <summary>
    /// Job type and status are sent as enum names, not numbers.
    /// </summary>
    private static StoreJobDto ToDto(StoreJob job) =>
        new(job.Id, job.Type.ToString(), job.Status.ToString(),
            job.StoreAccountId, job.StoreAppId, job.Attempt, job.NextRunAt,
            job.CreatedAt, job.StartedAt, job.FinishedAt,
            job.ResultMessage, job.Error);

    /// <summary>
    /// Internal so other code can produce the same account shape; the platform is sent as its enum
    /// name.
    /// </summary>
    internal static StoreAccountDto ToDto(StoreAccount account) =>
        new(account.Id, account.Platform.ToString(), account.Name,
            account.AllowedProjectIds, account.CreatedAt, account.UpdatedAt,
            account.LastSyncAt, account.LastSyncError);

    /// <summary>
    /// Null credentials yield all flags false. Each flag only tests for a non-empty stored value;
    /// encrypted fields are never decrypted.
    /// </summary>
    internal static StoreCredentialsStatusDto ToStatus(StoreAccountCredentials? credentials) =>
        new(
            HasAppleIssuerId: !string.IsNullOrEmpty(credentials?.AppleIssuerId),
            HasAppleKeyId: !string.IsNullOrEmpty(credentials?.AppleKeyId),
            HasApplePrivateKey: !string.IsNullOrEmpty(credentials?.ApplePrivateKeyPemEncrypted),
            HasGoogleServiceAccount: !string.IsNullOrEmpty(credentials?.GoogleServiceAccountJsonEncrypted),
            HasMicrosoftTenantId: !string.IsNullOrEmpty(credentials?.MicrosoftTenantId),
            HasMicrosoftClientId: !string.IsNullOrEmpty(credentials?.MicrosoftClientId),
            HasMicrosoftClientSecret: !string.IsNullOrEmpty(credentials?.MicrosoftClientSecretEncrypted));
}
