/*
 * Storage contract for step templates and their versions: templates by id, key or all; versions by
 * id, per template or the latest.
 */
namespace BrinoRex.DeployCenter.Application;

using BrinoRex.DeployCenter.Domain;

public interface IStepTemplateRepository
{
    Task<StepTemplate?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<StepTemplate?> GetByKeyAsync(string key, CancellationToken ct = default);
    Task<IReadOnlyList<StepTemplate>> GetAllAsync(CancellationToken ct = default);
    Task AddAsync(StepTemplate template, CancellationToken ct = default);
    Task<StepTemplateVersion?> GetVersionByIdAsync(Guid versionId, CancellationToken ct = default);
    Task<IReadOnlyList<StepTemplateVersion>> GetVersionsAsync(Guid templateId, CancellationToken ct = default);
    Task<StepTemplateVersion?> GetLatestVersionAsync(Guid templateId, CancellationToken ct = default);
    /// <summary>
    /// Returns the stored version rather than nothing, so callers should use the result instead of
    /// the draft they passed in.
    /// </summary>
    Task<StepTemplateVersion> AddVersionAsync(Guid templateId, StepTemplateVersion versionDraft, CancellationToken ct = default);
}
