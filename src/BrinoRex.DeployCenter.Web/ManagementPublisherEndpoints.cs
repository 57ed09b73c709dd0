/*
 * Maps the publisher management HTTP API under one route group that requires the DeveloperOrAdmin
 * policy. Read handlers load publishers from IPublisherRepository and project them through ToDto.
 * Write handlers first collect field errors with ValidateRequiredFields plus a short-name
 * uniqueness lookup, and return a validation problem if there are any; only after that do they
 * trim inputs and persist. The same PublisherWriteRequest shape serves create and update, but
 * update keeps the stored FTP password and active flag when those are omitted. Responses never
 * carry the stored password, only whether one is set.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Web;

public static class ManagementPublisherEndpoints
{
    /// <summary>
    /// Registers the five routes. The {id:guid} constraint means a non-GUID id does not match these
    /// routes, so it never reaches the handlers.
    /// </summary>
    public static void MapManagementPublisherEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/manage/publishers").RequireAuthorization("DeveloperOrAdmin");

        group.MapGet("/", ListPublishersAsync);
        group.MapGet("/{id:guid}", GetPublisherAsync);
        group.MapPost("/", CreatePublisherAsync).RequireAuthorization("DeveloperOrAdmin");
        group.MapPut("/{id:guid}", UpdatePublisherAsync).RequireAuthorization("DeveloperOrAdmin");
        group.MapPost("/{id:guid}/archive", ArchivePublisherAsync).RequireAuthorization("DeveloperOrAdmin");
    }

    internal static async Task<IResult> ListPublishersAsync(
        bool? includeArchived,
        IPublisherRepository repo,
        CancellationToken ct)
    {
        // Only an explicit true includes archived rows; a missing or false query value both take
        // the default path.
        var publishers = includeArchived == true
            ? await repo.GetAllIncludingArchivedAsync(ct)
            : await repo.GetAllAsync(ct);

        var dtos = publishers.Select(ToDto).ToList();
        return TypedResults.Ok(dtos);
    }

    internal static async Task<IResult> GetPublisherAsync(
        Guid id,
        IPublisherRepository repo,
        CancellationToken ct)
    {
        var publisher = await repo.GetByIdAsync(id, ct);
        return publisher is null ? TypedResults.NotFound() : TypedResults.Ok(ToDto(publisher));
    }

    internal static async Task<IResult> CreatePublisherAsync(
        PublisherWriteRequest request,
        IPublisherRepository repo,
        CancellationToken ct)
    {
        var errors = ValidateRequiredFields(request);
        // The lookup runs only when a short name was given, so a blank one yields just the
        // required error from ValidateRequiredFields and the shortName key is not written twice.
        // The trimmed value is looked up because that is the form that gets stored.
        if (!string.IsNullOrWhiteSpace(request.ShortName))
        {
            var existing = await repo.GetByShortNameAsync(request.ShortName.Trim(), ct);
            if (existing is not null)
            {
                errors["shortName"] = ["A publisher with this short name already exists."];
            }
        }

        if (errors.Count > 0)
        {
            return TypedResults.ValidationProblem(errors);
        }

        // One timestamp is shared so that a new record starts with identical CreatedAt and
        // UpdatedAt values.
        var now = DateTimeOffset.UtcNow;
        // The required strings were checked as non-blank above, so Trim is not called on null. A
        // null password becomes an empty string, which ToDto reports as no password, and a null
        // IsActive defaults to active.
        var publisher = new Publisher
        {
            Id = Guid.NewGuid(),
            FullName = request.FullName.Trim(),
            ShortName = request.ShortName.Trim(),
            MiFtpHost = request.MiFtpHost.Trim(),
            MiFtpUser = request.MiFtpUser.Trim(),
            MiFtpPass = request.MiFtpPass ?? string.Empty,
            WebappCvs2TestWebsiteSwitch = request.WebappCvs2TestWebsiteSwitch,
            WebappDataTestWebsite2MiSwitch = request.WebappDataTestWebsite2MiSwitch,
            WebsiteTestWebsite2MiSwitch = request.WebsiteTestWebsite2MiSwitch,
            WebsiteMi2WwwSwitch = request.WebsiteMi2WwwSwitch,
            IsImportance = request.IsImportance,
            GroupId = request.GroupId,
            GroupLevel = request.GroupLevel,
            IsActive = request.IsActive ?? true,
            Description = request.Description?.Trim(),
            CreatedAt = now,
            UpdatedAt = now,
        };

        await repo.AddAsync(publisher, ct);
        return TypedResults.Ok(ToDto(publisher));
    }

    internal static async Task<IResult> UpdatePublisherAsync(
        Guid id,
        PublisherWriteRequest request,
        IPublisherRepository repo,
        CancellationToken ct)
    {
        var existing = await repo.GetByIdAsync(id, ct);
        if (existing is null)
        {
            return TypedResults.NotFound();
        }

        var errors = ValidateRequiredFields(request);
        // Uniqueness is checked only when the trimmed name differs from the stored one. For
        // example, resubmitting " abc " for a publisher already named "abc" trims to an equal
        // value, skips the lookup, and so does not conflict with itself.
        if (!string.IsNullOrWhiteSpace(request.ShortName) && request.ShortName.Trim() != existing.ShortName)
        {
            var conflict = await repo.GetByShortNameAsync(request.ShortName.Trim(), ct);
            if (conflict is not null)
            {
                errors["shortName"] = ["A publisher with this short name already exists."];
            }
        }

        if (errors.Count > 0)
        {
            return TypedResults.ValidationProblem(errors);
        }

        existing.FullName = request.FullName.Trim();
        existing.ShortName = request.ShortName.Trim();
        existing.MiFtpHost = request.MiFtpHost.Trim();
        existing.MiFtpUser = request.MiFtpUser.Trim();
        // A blank or absent password keeps the stored one, so clients can edit other fields
        // without resending the secret. A supplied password is stored untrimmed, unlike the other
        // strings.
        if (!string.IsNullOrWhiteSpace(request.MiFtpPass))
        {
            existing.MiFtpPass = request.MiFtpPass;
        }
        existing.Description = request.Description?.Trim();
        existing.WebappCvs2TestWebsiteSwitch = request.WebappCvs2TestWebsiteSwitch;
        existing.WebappDataTestWebsite2MiSwitch = request.WebappDataTestWebsite2MiSwitch;
        existing.WebsiteTestWebsite2MiSwitch = request.WebsiteTestWebsite2MiSwitch;
        existing.WebsiteMi2WwwSwitch = request.WebsiteMi2WwwSwitch;
        existing.IsImportance = request.IsImportance;
        existing.GroupId = request.GroupId;
        existing.GroupLevel = request.GroupLevel;
        // A null value keeps the current flag rather than reactivating or deactivating the
        // publisher.
        existing.IsActive = request.IsActive ?? existing.IsActive;
        existing.UpdatedAt = DateTimeOffset.UtcNow;

        await repo.UpdateAsync(existing, ct);
        return TypedResults.Ok(ToDto(existing));
    }

    internal static async Task<IResult> ArchivePublisherAsync(
        Guid id,
        IPublisherRepository repo,
        CancellationToken ct)
    {
        // Existence is checked first so that an unknown id returns 404 instead of reaching
        // ArchiveAsync.
        var existing = await repo.GetByIdAsync(id, ct);
        if (existing is null)
        {
            return TypedResults.NotFound();
        }

        await repo.ArchiveAsync(id, ct);
        return TypedResults.Ok(new ApiMessage("Publisher archived successfully."));
    }

    /// <summary>
    /// Keys are camelCase field names matching the JSON request. An empty dictionary means all four
    /// required fields are present and not whitespace, and callers may add further keys such as the
    /// short-name conflict.
    /// </summary>
    private static Dictionary<string, string[]> ValidateRequiredFields(PublisherWriteRequest request)
    {
        var errors = new Dictionary<string, string[]>();
        if (string.IsNullOrWhiteSpace(request.FullName))
        {
            errors["fullName"] = ["Full name is required."];
        }
        if (string.IsNullOrWhiteSpace(request.ShortName))
        {
            errors["shortName"] = ["Short name is required."];
        }
        if (string.IsNullOrWhiteSpace(request.MiFtpHost))
        {
            errors["miFtpHost"] = ["FTP host is required."];
        }
        if (string.IsNullOrWhiteSpace(request.MiFtpUser))
        {
            errors["miFtpUser"] = ["FTP username is required."];
        }
        return errors;
    }

    /// <summary>
    /// The password is reduced to a boolean that is true when any non-empty value is stored, so the
    /// secret itself never leaves the server.
    /// </summary>
    internal static PublisherDto ToDto(Publisher publisher)
    {
        return new PublisherDto(
            publisher.Id,
            publisher.FullName,
            publisher.ShortName,
            publisher.MiFtpHost,
            publisher.MiFtpUser,
            !string.IsNullOrEmpty(publisher.MiFtpPass),
            publisher.WebappCvs2TestWebsiteSwitch,
            publisher.WebappDataTestWebsite2MiSwitch,
            publisher.WebsiteTestWebsite2MiSwitch,
            publisher.WebsiteMi2WwwSwitch,
            publisher.IsImportance,
            publisher.GroupId,
            publisher.GroupLevel,
            publisher.IsActive,
            publisher.Description,
            publisher.CreatedAt,
            publisher.UpdatedAt);
    }
}
