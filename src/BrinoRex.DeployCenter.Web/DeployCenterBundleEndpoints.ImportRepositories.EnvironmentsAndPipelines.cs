/*
 * Acts as the project environment, environment secret, pipeline, pipeline step and pipeline job
 * repositories during a bundle import, all over one EF Core context held in `db`. Single-item
 * lookups check the sequence `Current` yields for the set first, and query the database only when
 * that finds nothing. List queries go straight to the database. Add, update and delete only change
 * what the context tracks and leave saving to the caller. `ReplaceForPipelineAsync` and
 * `ReplaceGraphAsync` call `SaveChangesAsync` themselves, so any other pending changes in the
 * context are written at that point too.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Storage;

namespace BrinoRex.DeployCenter.Web;

public static partial class DeployCenterBundleEndpoints
{
    private sealed partial class BundleImportRepositories :
        IProjectRepository,
        IProjectEnvironmentRepository,
        IEnvironmentSecretRepository,
        IPipelineRepository,
        IPipelineJobRepository,
        IPipelineStepRepository,
        IPipelineTriggerRepository,
        IStepTemplateRepository
    {
        async Task<ProjectEnvironment?> IProjectEnvironmentRepository.GetByIdAsync(Guid id, CancellationToken ct)
        {
            // A match from `Current` wins even if a stored row also matches. Otherwise the result
            // falls back to the database, and is null when neither has the id.
            var environment = this.Current(this.db.ProjectEnvironments).FirstOrDefault(e => e.Id == id);
            return environment
                ?? await this.db.ProjectEnvironments.FirstOrDefaultAsync(e => e.Id == id, ct);
        }

        async Task<ProjectEnvironment?> IProjectEnvironmentRepository.GetByProjectAndKeyAsync(Guid projectId, string environmentKey, CancellationToken ct)
        {
            // The in-memory check uses C# string equality, while the database comparison follows
            // the column's collation, so the two steps can disagree on case.
            var environment = this.Current(this.db.ProjectEnvironments)
                .FirstOrDefault(e => e.ProjectId == projectId && e.EnvironmentKey == environmentKey);

            return environment
                ?? await this.db.ProjectEnvironments
                    .FirstOrDefaultAsync(e => e.ProjectId == projectId && e.EnvironmentKey == environmentKey, ct);
        }

        /// <summary>
        /// Only stored rows are returned, so environments added through `AddAsync` but not yet
        /// saved do not appear.
        /// </summary>
        async Task<IReadOnlyList<ProjectEnvironment>> IProjectEnvironmentRepository.GetByProjectAsync(Guid projectId, CancellationToken ct)
            => await this.db.ProjectEnvironments.Where(e => e.ProjectId == projectId).ToListAsync(ct);

        Task IProjectEnvironmentRepository.AddAsync(ProjectEnvironment environment, CancellationToken ct)
        {
            // Only marks the entity as Added; nothing is written until a later `SaveChangesAsync`.
            this.db.ProjectEnvironments.Add(environment);
            return Task.CompletedTask;
        }

        Task IProjectEnvironmentRepository.UpdateAsync(ProjectEnvironment environment, CancellationToken ct)
        {
            // Entities the context already tracks, including added but unsaved ones, keep their
            // state and rely on change detection. Only a detached instance is attached through
            // `Update`.
            if (this.db.Entry(environment).State == EntityState.Detached)
            {
                this.db.ProjectEnvironments.Update(environment);
            }

            return Task.CompletedTask;
        }

        async Task IProjectEnvironmentRepository.DeleteAsync(Guid id, CancellationToken ct)
        {
            // Looks only in the database, so an environment that was added but never saved is not
            // found and stays pending. An unknown id is a no-op.
            var item = await this.db.ProjectEnvironments.FirstOrDefaultAsync(e => e.Id == id, ct);
            if (item is not null)
            {
                this.db.ProjectEnvironments.Remove(item);
            }
        }

        /// <summary>
        /// Sorted by name so callers get a stable order.
        /// </summary>
        async Task<IReadOnlyList<EnvironmentSecret>> IEnvironmentSecretRepository.GetByEnvironmentAsync(Guid environmentId, CancellationToken ct)
            => await this.db.EnvironmentSecrets
                .Where(s => s.ProjectEnvironmentId == environmentId)
                .OrderBy(s => s.Name)
                .ToListAsync(ct);

        async Task<EnvironmentSecret?> IEnvironmentSecretRepository.GetByEnvironmentAndNameAsync(Guid environmentId, string name, CancellationToken ct)
        {
            // Same two-step lookup as the other repositories, keyed on the environment and the
            // secret name.
            var local = this.Current(this.db.EnvironmentSecrets)
                .FirstOrDefault(s => s.ProjectEnvironmentId == environmentId && s.Name == name);

            return local
                ?? await this.db.EnvironmentSecrets
                    .FirstOrDefaultAsync(s => s.ProjectEnvironmentId == environmentId && s.Name == name, ct);
        }

        async Task IEnvironmentSecretRepository.UpsertAsync(EnvironmentSecret secret, CancellationToken ct)
        {
            // Reuses the two-step lookup, so a secret added earlier in the same import is updated
            // rather than added twice.
            var existing = await ((IEnvironmentSecretRepository)this).GetByEnvironmentAndNameAsync(
                secret.ProjectEnvironmentId,
                secret.Name,
                ct);

            if (existing is null)
            {
                // Keeps a caller-supplied id and only generates one when the id is `Guid.Empty`.
                // `CreatedAt` is likewise kept unless it is default, while `UpdatedAt` is always
                // set to now.
                secret.Id = secret.Id == Guid.Empty ? Guid.NewGuid() : secret.Id;
                secret.CreatedAt = secret.CreatedAt == default ? DateTimeOffset.UtcNow : secret.CreatedAt;
                secret.UpdatedAt = DateTimeOffset.UtcNow;
                this.db.EnvironmentSecrets.Add(secret);
                return;
            }

            // For an existing secret only the cipher text and timestamp are copied. Every other
            // field on the incoming object is ignored, and the incoming object itself is not added
            // to the context.
            existing.CipherText = secret.CipherText;
            existing.UpdatedAt = DateTimeOffset.UtcNow;
        }

        async Task IEnvironmentSecretRepository.DeleteAsync(Guid environmentId, string name, CancellationToken ct)
        {
            // Unlike the environment and pipeline deletes, this goes through the two-step lookup,
            // so it can also remove a secret found through `Current`.
            var item = await ((IEnvironmentSecretRepository)this).GetByEnvironmentAndNameAsync(environmentId, name, ct);
            if (item is not null)
            {
                this.db.EnvironmentSecrets.Remove(item);
            }
        }

        async Task IEnvironmentSecretRepository.DeleteByEnvironmentAsync(Guid environmentId, CancellationToken ct)
        {
            // Loads every stored secret of the environment and marks them all Deleted. With none
            // stored, nothing changes.
            var items = await this.db.EnvironmentSecrets
                .Where(s => s.ProjectEnvironmentId == environmentId)
                .ToListAsync(ct);
            this.db.EnvironmentSecrets.RemoveRange(items);
        }

        async Task<Pipeline?> IPipelineRepository.GetByIdAsync(Guid id, CancellationToken ct)
        {
            var pipeline = this.Current(this.db.Pipelines).FirstOrDefault(item => item.Id == id);
            return pipeline
                ?? await this.db.Pipelines.FirstOrDefaultAsync(item => item.Id == id, ct);
        }

        /// <summary>
        /// The key is matched across all projects, and the first match is returned.
        /// </summary>
        async Task<Pipeline?> IPipelineRepository.GetByKeyAsync(string key, CancellationToken ct)
        {
            var pipeline = this.Current(this.db.Pipelines).FirstOrDefault(item => item.Key == key);
            return pipeline
                ?? await this.db.Pipelines.FirstOrDefaultAsync(item => item.Key == key, ct);
        }

        async Task<IReadOnlyList<Pipeline>> IPipelineRepository.GetByProjectAsync(Guid projectId, CancellationToken ct)
            => await this.db.Pipelines.Where(item => item.ProjectId == projectId).ToListAsync(ct);

        Task IPipelineRepository.AddAsync(Pipeline pipeline, CancellationToken ct)
        {
            this.db.Pipelines.Add(pipeline);
            return Task.CompletedTask;
        }

        Task IPipelineRepository.UpdateAsync(Pipeline pipeline, CancellationToken ct)
        {
            if (this.db.Entry(pipeline).State == EntityState.Detached)
            {
                this.db.Pipelines.Update(pipeline);
            }

            return Task.CompletedTask;
        }

        async Task IPipelineRepository.DeleteAsync(Guid id, CancellationToken ct)
        {
            var item = await this.db.Pipelines.FirstOrDefaultAsync(item => item.Id == id, ct);
            if (item is not null)
            {
                this.db.Pipelines.Remove(item);
            }
        }

        async Task<PipelineStep?> IPipelineStepRepository.GetByIdAsync(Guid id, CancellationToken ct)
        {
            var step = this.Current(this.db.PipelineSteps).FirstOrDefault(item => item.Id == id);
            return step
                ?? await this.db.PipelineSteps.FirstOrDefaultAsync(item => item.Id == id, ct);
        }

        /// <summary>
        /// No ordering is applied here; `GetOrderedByPipelineAsync` is the variant sorted by
        /// `Order`.
        /// </summary>
        async Task<IReadOnlyList<PipelineStep>> IPipelineStepRepository.GetByPipelineAsync(Guid pipelineId, CancellationToken ct)
            => await this.db.PipelineSteps.Where(item => item.PipelineId == pipelineId).ToListAsync(ct);

        async Task<IReadOnlyList<PipelineStep>> IPipelineStepRepository.GetOrderedByPipelineAsync(Guid pipelineId, CancellationToken ct)
            => await this.db.PipelineSteps.Where(item => item.PipelineId == pipelineId).OrderBy(item => item.Order).ToListAsync(ct);

        Task IPipelineStepRepository.AddAsync(PipelineStep step, CancellationToken ct)
        {
            this.db.PipelineSteps.Add(step);
            return Task.CompletedTask;
        }

        Task IPipelineStepRepository.UpdateAsync(PipelineStep step, CancellationToken ct)
        {
            if (this.db.Entry(step).State == EntityState.Detached)
            {
                this.db.PipelineSteps.Update(step);
            }

            return Task.CompletedTask;
        }

        async Task IPipelineStepRepository.DeleteAsync(Guid id, CancellationToken ct)
        {
            var item = await this.db.PipelineSteps.FirstOrDefaultAsync(item => item.Id == id, ct);
            if (item is not null)
            {
                this.db.PipelineSteps.Remove(item);
            }
        }

        /// <summary>
        /// Marks every stored step of the pipeline Deleted, adds the given list, then saves at
        /// once. Steps that were added but unsaved are not in the query and survive the
        /// replacement.
        /// </summary>
        async Task IPipelineStepRepository.ReplaceForPipelineAsync(Guid pipelineId, IReadOnlyList<PipelineStep> steps, CancellationToken ct)
        {
            var existing = await this.db.PipelineSteps.Where(step => step.PipelineId == pipelineId).ToListAsync(ct);
            this.db.PipelineSteps.RemoveRange(existing);
            foreach (var step in steps)
            {
                // Forces each step onto this pipeline whatever `PipelineId` it carried.
                step.PipelineId = pipelineId;
                this.db.PipelineSteps.Add(step);
            }
            await this.db.SaveChangesAsync(ct);
        }

        async Task<PipelineJob?> IPipelineJobRepository.GetByIdAsync(Guid id, CancellationToken ct)
        {
            var job = this.Current(this.db.PipelineJobs).FirstOrDefault(item => item.Id == id);
            return job
                ?? await this.db.PipelineJobs.FirstOrDefaultAsync(item => item.Id == id, ct);
        }

        async Task<IReadOnlyList<PipelineJob>> IPipelineJobRepository.GetByPipelineAsync(Guid pipelineId, CancellationToken ct)
            => await this.db.PipelineJobs.Where(item => item.PipelineId == pipelineId).OrderBy(item => item.Order).ToListAsync(ct);

        async Task IPipelineJobRepository.ReplaceGraphAsync(Guid pipelineId, IReadOnlyList<PipelineJob> jobs, IReadOnlyDictionary<Guid, Guid> stepJobAssignments, IReadOnlyCollection<Guid> deletedStepIds, CancellationToken ct)
        {
            // The property pattern skips a null set as well as an empty one. Ids belonging to
            // other pipelines are filtered out by the `PipelineId` condition.
            if (deletedStepIds is { Count: > 0 })
            {
                var deletedSteps = await this.db.PipelineSteps
                    .Where(step => step.PipelineId == pipelineId && deletedStepIds.Contains(step.Id))
                    .ToListAsync(ct);
                this.db.PipelineSteps.RemoveRange(deletedSteps);
            }

            // The job list is replaced wholesale: every stored job for the pipeline is removed and
            // the given jobs are added with their `PipelineId` overwritten.
            var existing = await this.db.PipelineJobs.Where(job => job.PipelineId == pipelineId).ToListAsync(ct);
            this.db.PipelineJobs.RemoveRange(existing);
            foreach (var job in jobs)
            {
                job.PipelineId = pipelineId;
                this.db.PipelineJobs.Add(job);
            }

            // Reloads the pipeline's stored steps so each one gets its job from the map. For
            // example, with a map of S1→J2, step S1 gets J2 and step S2 gets null. Steps missing
            // from the map are detached from any job.
            var steps = await this.db.PipelineSteps.Where(step => step.PipelineId == pipelineId).ToListAsync(ct);
            foreach (var step in steps)
            {
                step.JobId = stepJobAssignments.TryGetValue(step.Id, out var jobId) ? jobId : null;
            }

            // Step deletions, job replacement and step reassignment are all written in this single
            // save.
            await this.db.SaveChangesAsync(ct);
        }
    }
}
