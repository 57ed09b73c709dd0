/*
 * Stores step templates and their numbered versions, which belong to a template through
 * TemplateId. AddVersionAsync numbers versions from 1 upward: while holding an instance-wide gate,
 * it reads the current highest number and writes the next one. Reads list a template's versions
 * newest first or return only the highest. Template and version adds fill in a missing CreatedAt.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Microsoft.EntityFrameworkCore;

namespace BrinoRex.DeployCenter.Storage;

public sealed class StepTemplateRepository(IDbContextFactory<DeployCenterDbContext> factory) : IStepTemplateRepository
{
    public async Task<StepTemplate?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.StepTemplates.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id, ct);
    }

    public async Task<StepTemplate?> GetByKeyAsync(string key, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.StepTemplates.AsNoTracking().FirstOrDefaultAsync(t => t.Key == key, ct);
    }

    public async Task<IReadOnlyList<StepTemplate>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.StepTemplates.AsNoTracking().OrderBy(t => t.Key).ToListAsync(ct);
    }

    public async Task AddAsync(StepTemplate template, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Only a default (unset) CreatedAt is replaced, so an explicit value from the caller is
        // stored as given.
        if (template.CreatedAt == default) template.CreatedAt = DateTimeOffset.UtcNow;
        db.StepTemplates.Add(template);
        await db.SaveChangesAsync(ct);
    }

    public async Task<StepTemplateVersion?> GetVersionByIdAsync(Guid versionId, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.StepTemplateVersions.AsNoTracking().FirstOrDefaultAsync(v => v.Id == versionId, ct);
    }

    /// <summary>Newest first.</summary>
    public async Task<IReadOnlyList<StepTemplateVersion>> GetVersionsAsync(Guid templateId, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Highest Version first.
        return await db.StepTemplateVersions.AsNoTracking().Where(v => v.TemplateId == templateId).OrderByDescending(v => v.Version).ToListAsync(ct);
    }

    public async Task<StepTemplateVersion?> GetLatestVersionAsync(Guid templateId, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Returns the highest-numbered version, or null when the template has none.
        return await db.StepTemplateVersions.AsNoTracking().Where(v => v.TemplateId == templateId).OrderByDescending(v => v.Version).FirstOrDefaultAsync(ct);
    }

    /// <summary>Saves the draft as version latest + 1 (Id and CreatedAt filled in when missing) and returns it.
    /// One add at a time, so two concurrent adds never read the same latest version.</summary>
    public async Task<StepTemplateVersion> AddVersionAsync(Guid templateId, StepTemplateVersion versionDraft, CancellationToken ct = default)
    {
        // The wait happens before the try block: if ct cancels it, the gate was never taken and
        // the Release in finally is not reached.
        await addVersionGate.WaitAsync(ct);
        try
        {
            await using var db = await factory.CreateDbContextAsync(ct);
            // The cast to int? makes MaxAsync return null for a template with no versions instead
            // of throwing.
            var latest = await db.StepTemplateVersions.Where(v => v.TemplateId == templateId).MaxAsync(v => (int?)v.Version, ct);
            // The draft is changed in place and the same object is returned, so the caller sees
            // its TemplateId, Version, Id and CreatedAt after the call.
            versionDraft.TemplateId = templateId;
            // A template with no versions gives (null → 0) + 1 = 1; a latest version of 3 gives 4.
            versionDraft.Version = (latest ?? 0) + 1;
            // An empty Guid is treated as unset and replaced with a new one.
            if (versionDraft.Id == Guid.Empty) versionDraft.Id = Guid.NewGuid();
            if (versionDraft.CreatedAt == default) versionDraft.CreatedAt = DateTimeOffset.UtcNow;
            db.StepTemplateVersions.Add(versionDraft);
            await db.SaveChangesAsync(ct);
            return versionDraft;
        }
        finally
        {
            // The gate is released in finally so a failed save, or a cancellation after acquiring
            // it, does not leave later adds waiting forever.
            addVersionGate.Release();
        }
    }

    /// <summary>
    /// With one permit, at most one AddVersionAsync runs at a time through this instance; the gate
    /// does not coordinate with other instances or processes.
    /// </summary>
    private readonly SemaphoreSlim addVersionGate = new(1, 1);
}
