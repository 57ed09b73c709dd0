namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// Response DTO for a store account. Intentionally excludes the literal <c>Credentials</c>
/// and <c>WifConfig</c> blobs — callers see the non-secret identifying/configuration fields and
/// a computed per-platform "is configured" flag in <see cref="StoreCredentialsStatusDto"/>,
/// but the raw JSON envelopes stay server-side.
/// </summary>
public sealed record StoreAccountDto(
    Guid Id,
    string Platform,
    string Name,
    IReadOnlyList<Guid> AllowedProjectIds,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? LastSyncAt,
    string? LastSyncError);

/// <summary>
/// Carries presence flags only, never credential values. Flags for every platform appear whatever
/// the account's platform is.
/// </summary>
public sealed record StoreCredentialsStatusDto(
    bool HasAppleIssuerId,
    bool HasAppleKeyId,
    bool HasApplePrivateKey,
    bool HasGoogleServiceAccount,
    bool HasMicrosoftTenantId,
    bool HasMicrosoftClientId,
    bool HasMicrosoftClientSecret);

/// <summary>
/// Detail response that pairs the account fields with those flags, so neither part carries secret
/// material.
/// </summary>
public sealed record StoreAccountDetailsDto(
    StoreAccountDto Account,
    StoreCredentialsStatusDto Credentials);

/// <summary>
/// Mirrors <see cref="BrinoRex.DeployCenter.Domain.StorePlatform"/> for the platform field on
/// a create request — binding as its raw string keeps the API contract stable if a new
/// platform member is added later (validated server-side via <c>Enum.TryParse</c>).
/// </summary>
public sealed record StoreAccountCreateRequest(
    string Platform,
    string Name,
    IReadOnlyList<Guid> AllowedProjectIds);

/// <summary>
/// A full-set replacement of the project allowlist: an absent/empty <see cref="AllowedProjectIds"/>
/// clears every grant rather than leaving existing ones in place, so the client always sends its
/// complete current selection. <paramref name="Name"/> is optional — leave it null to change the
/// allowlist without renaming.
/// </summary>
public sealed record StoreAccountUpdateRequest(
    string? Name,
    IReadOnlyList<Guid> AllowedProjectIds);
