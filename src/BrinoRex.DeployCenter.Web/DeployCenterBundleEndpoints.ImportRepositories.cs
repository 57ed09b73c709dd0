/*
 * Acts as the repository set for a bundle import, implementing the project, environment, secret,
 * pipeline, job, step, trigger and step-template repository interfaces over one shared
 * DeployCenterDbContext so all changes join a single unit of work. Single-row lookups search rows
 * already in the context's change tracker before querying the database, so rows added earlier in
 * the import but not yet saved are found by id, key or token. Add, update, archive and delete
 * methods here only stage changes in the tracker; of the members shown, only
 * ReplacePipelineDefinitionAsync calls SaveChangesAsync, which also flushes everything staged
 * before it.
 */
using Microsoft.AspNetCore.Authentication;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Engine;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Storage;
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace BrinoRex.DeployCenter.Web;

public static partial class DeployCenterBundleEndpoints
{
    private sealed partial class BundleImportRepositories
        : IProjectRepository, IProjectEnvironmentRepository, IEnvironmentSecretRepository, IPipelineRepository, IPipelineJobRepository, IPipelineStepRepository, IPipelineTriggerRepository, IStepTemplateRepository
    {
        /// <summary>
        /// Swaps a pipeline's whole step and job set: every stored row for the pipeline is marked
        /// for removal, then the supplied jobs and steps are re-parented onto pipelineId and added
        /// in one save.
        /// </summary>
        async Task IPipelineJobRepository.ReplacePipelineDefinitionAsync(
            Guid pipelineId,
            IReadOnlyList<PipelineStep> steps,
            IReadOnlyList<PipelineJob> jobs,
            IReadOnlyDictionary<Guid, Guid> stepJobAssignments,
            CancellationToken ct)
        {
            var existingSteps = await db.PipelineSteps.Where(step => step.PipelineId == pipelineId).ToListAsync(ct);
            var existingJobs = await db.PipelineJobs.Where(job => job.PipelineId == pipelineId).ToListAsync(ct);
            db.PipelineSteps.RemoveRange(existingSteps);
            db.PipelineJobs.RemoveRange(existingJobs);
            foreach (var job in jobs)
            {
                // Overwrites any pipeline id on the incoming job so it always belongs to the
                // pipeline being replaced.
                job.PipelineId = pipelineId;
                db.PipelineJobs.Add(job);
            }

            foreach (var step in steps)
            {
                step.PipelineId = pipelineId;
                // A step whose id is missing from stepJobAssignments gets a null JobId; for
                // example with assignments {s1→j1} and steps s1, s2, s1.JobId becomes j1 and
                // s2.JobId becomes null.
                step.JobId = stepJobAssignments.TryGetValue(step.Id, out var jobId) ? jobId : null;
                db.PipelineSteps.Add(step);
            }

            // Commits the removals and additions together, along with any other changes already
            // staged on this shared context.
            await db.SaveChangesAsync(ct);
        }

        /// <summary>
        /// Tracked rows are checked first so a trigger added during this import is found before it
        /// is saved; only if none matches does the database get queried.
        /// </summary>
        async Task<PipelineTrigger?> IPipelineTriggerRepository.GetByIdAsync(Guid id, CancellationToken ct)
            => Current(db.PipelineTriggers).FirstOrDefault(trigger => trigger.Id == id)
                ?? await db.PipelineTriggers.FirstOrDefaultAsync(trigger => trigger.Id == id, ct);

        /// <summary>
        /// List queries go to the database only, so triggers added in this unit of work but not yet
        /// saved do not appear here.
        /// </summary>
        async Task<IReadOnlyList<PipelineTrigger>> IPipelineTriggerRepository.GetByPipelineAsync(Guid pipelineId, CancellationToken ct)
            => await db.PipelineTriggers.Where(trigger => trigger.PipelineId == pipelineId).OrderBy(trigger => trigger.CreatedAt).ToListAsync(ct);

        async Task<IReadOnlyList<PipelineTrigger>> IPipelineTriggerRepository.GetAllAsync(CancellationToken ct)
            => await db.PipelineTriggers.OrderBy(trigger => trigger.CreatedAt).ToListAsync(ct);

        async Task<PipelineTrigger?> IPipelineTriggerRepository.GetByTokenAsync(string token, CancellationToken ct)
            => Current(db.PipelineTriggers).FirstOrDefault(trigger => trigger.Token == token)
                ?? await db.PipelineTriggers.FirstOrDefaultAsync(trigger => trigger.Token == token, ct);

        /// <summary>
        /// NextDueAt &lt;= now includes a trigger due exactly at now; with now at 10:00, triggers
        /// due at 09:59 and 10:00 are returned earliest first, and one due at 10:01 is not.
        /// </summary>
        async Task<IReadOnlyList<PipelineTrigger>> IPipelineTriggerRepository.GetDueSchedulesAsync(DateTimeOffset now, CancellationToken ct)
            => await db.PipelineTriggers
                .Where(trigger => trigger.Kind == PipelineTriggerKind.Schedule && trigger.IsEnabled && trigger.NextDueAt != null && trigger.NextDueAt <= now)
                .OrderBy(trigger => trigger.NextDueAt)
                .ToListAsync(ct);

        Task IPipelineTriggerRepository.AddAsync(PipelineTrigger trigger, CancellationToken ct)
        {
            db.PipelineTriggers.Add(trigger);
            return Task.CompletedTask;
        }

        Task IPipelineTriggerRepository.UpdateAsync(PipelineTrigger trigger, CancellationToken ct)
        {
            // Imported rows may already be tracked; only detached
            // instances are attached through Update.
            if (db.Entry(trigger).State == EntityState.Detached)
            {
                db.PipelineTriggers.Update(trigger);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Looks the row up in the database and stages its removal for the next save; an unknown id
        /// does nothing.
        /// </summary>
        async Task IPipelineTriggerRepository.DeleteAsync(Guid id, CancellationToken ct)
        {
            var item = await db.PipelineTriggers.FirstOrDefaultAsync(item => item.Id == id, ct);
            if (item is not null) db.PipelineTriggers.Remove(item);
        }

        async Task<StepTemplate?> IStepTemplateRepository.GetByIdAsync(Guid id, CancellationToken ct)
            => Current(db.StepTemplates).FirstOrDefault(template => template.Id == id)
                ?? await db.StepTemplates.FirstOrDefaultAsync(template => template.Id == id, ct);

        async Task<StepTemplate?> IStepTemplateRepository.GetByKeyAsync(string key, CancellationToken ct)
            => Current(db.StepTemplates).FirstOrDefault(template => template.Key == key)
                ?? await db.StepTemplates.FirstOrDefaultAsync(template => template.Key == key, ct);

        async Task<IReadOnlyList<StepTemplate>> IStepTemplateRepository.GetAllAsync(CancellationToken ct)
            => await db.StepTemplates.OrderBy(template => template.Key).ToListAsync(ct);

        Task IStepTemplateRepository.AddAsync(StepTemplate template, CancellationToken ct)
        {
            db.StepTemplates.Add(template);
            return Task.CompletedTask;
        }

        async Task<StepTemplateVersion?> IStepTemplateRepository.GetVersionByIdAsync(Guid versionId, CancellationToken ct)
            => Current(db.StepTemplateVersions).FirstOrDefault(version => version.Id == versionId)
                ?? await db.StepTemplateVersions.FirstOrDefaultAsync(version => version.Id == versionId, ct);

        async Task<IReadOnlyList<StepTemplateVersion>> IStepTemplateRepository.GetVersionsAsync(Guid templateId, CancellationToken ct)
            => await db.StepTemplateVersions.Where(version => version.TemplateId == templateId).OrderByDescending(version => version.Version).ToListAsync(ct);

        /// <summary>
        /// Takes the highest version from the tracked rows and the highest from the database and
        /// keeps the larger one, so an unsaved version 3 beats a stored version 2; if neither
        /// exists the result is null.
        /// </summary>
        async Task<StepTemplateVersion?> IStepTemplateRepository.GetLatestVersionAsync(Guid templateId, CancellationToken ct)
            => new[] { Current(db.StepTemplateVersions).Where(version => version.TemplateId == templateId).OrderByDescending(version => version.Version).FirstOrDefault(),
                await db.StepTemplateVersions.Where(version => version.TemplateId == templateId).OrderByDescending(version => version.Version).FirstOrDefaultAsync(ct) }
                .MaxBy(version => version?.Version ?? 0);

        async Task<StepTemplateVersion> IStepTemplateRepository.AddVersionAsync(Guid templateId, StepTemplateVersion versionDraft, CancellationToken ct)
        {
            // Reading the latest version through the interface includes versions added earlier in
            // this unit of work, so repeated calls before a save keep numbering upward.
            var latest = await ((IStepTemplateRepository)this).GetLatestVersionAsync(templateId, ct);
            // A caller-supplied id is kept; only an empty Guid gets a new one.
            versionDraft.Id = versionDraft.Id == Guid.Empty ? Guid.NewGuid() : versionDraft.Id;
            versionDraft.TemplateId = templateId;
            // Numbering continues from the latest version: latest 4 gives 5, and no prior version
            // gives 1.
            versionDraft.Version = (latest?.Version ?? 0) + 1;
            // A caller-set timestamp is kept; only the default value is replaced with the current
            // UTC time.
            versionDraft.CreatedAt = versionDraft.CreatedAt == default ? DateTimeOffset.UtcNow : versionDraft.CreatedAt;
            db.StepTemplateVersions.Add(versionDraft);
            return versionDraft;
        }

        /// <summary>
        /// Treats any entry not in the Deleted state as current, so rows staged for removal are
        /// hidden from local lookups.
        /// </summary>
        private bool IsTracked<T>(T entity) where T : class
            => db.Entry(entity).State != EntityState.Deleted;

        /// <summary>
        /// Shared by every repository interface on this class so all staged changes are committed
        /// by one SaveChangesAsync.
        /// </summary>
        private readonly DeployCenterDbContext db;

        public BundleImportRepositories(DeployCenterDbContext db) => this.db = db;

        /// <summary>Rows this unit of work already tracks (added or loaded, not deleted), so lookups see unsaved imports.</summary>
        private IEnumerable<T> Current<T>(DbSet<T> set) where T : class => set.Local.Where(IsTracked);

        /// <summary>
        /// Returns only active projects, so projects archived through ArchiveAsync drop out here
        /// once saved but still appear in GetAllIncludingArchivedAsync.
        /// </summary>
        async Task<IReadOnlyList<Project>> IProjectRepository.GetAllAsync(CancellationToken ct)
            => await db.Projects.Where(project => project.IsActive).OrderBy(project => project.Key).ToListAsync(ct);

        async Task<IReadOnlyList<Project>> IProjectRepository.GetAllIncludingArchivedAsync(CancellationToken ct)
            => await db.Projects.OrderBy(project => project.Key).ToListAsync(ct);

        async Task<Project?> IProjectRepository.GetByIdAsync(Guid id, CancellationToken ct)
            => Current(db.Projects).FirstOrDefault(project => project.Id == id)
                ?? await db.Projects.FirstOrDefaultAsync(project => project.Id == id, ct);

        async Task<Project?> IProjectRepository.GetByKeyAsync(string key, CancellationToken ct)
            => Current(db.Projects).FirstOrDefault(project => project.Key == key)
                ?? await db.Projects.FirstOrDefaultAsync(project => project.Key == key, ct);

        Task IProjectRepository.AddAsync(Project project, CancellationToken ct)
        {
            db.Projects.Add(project);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Already-tracked projects need no call here because their changes are picked up when the
        /// context saves; only detached instances are attached.
        /// </summary>
        Task IProjectRepository.UpdateAsync(Project project, CancellationToken ct)
        {
            if (db.Entry(project).State == EntityState.Detached) db.Projects.Update(project);
            return Task.CompletedTask;
        }

        async Task IProjectRepository.ArchiveAsync(Guid id, CancellationToken ct)
        {
            // Finds the project through the tracker-first lookup, so a project added in this
            // import can be archived before saving; setting IsActive on the tracked instance
            // stages the change, and an unknown id does nothing.
            if (await ((IProjectRepository)this).GetByIdAsync(id, ct) is { } project) project.IsActive = false;
        }
    }
}
