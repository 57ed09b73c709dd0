/*
 * Stores a pipeline's jobs and can rewrite the pipeline's job and step graph as a whole. Both
 * replace methods work in one tracked context: they load the existing rows, queue removals, queue
 * the new jobs through AddJobs and then set the step-to-job links. A single SaveChangesAsync then
 * commits the deletions, inserts and link changes together. ReplaceGraphAsync keeps the surviving
 * steps and only relinks them, while ReplacePipelineDefinitionAsync also replaces the steps
 * themselves.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Microsoft.EntityFrameworkCore;

namespace BrinoRex.DeployCenter.Storage;

public sealed class PipelineJobRepository(IDbContextFactory<DeployCenterDbContext> factory) : IPipelineJobRepository
{
    public async Task<PipelineJob?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.PipelineJobs.AsNoTracking().FirstOrDefaultAsync(j => j.Id == id, ct);
    }

    public async Task<IReadOnlyList<PipelineJob>> GetByPipelineAsync(Guid pipelineId, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Sorted by Order, with Key breaking ties, so two jobs with the same Order always come
        // back in a fixed sequence.
        return await db.PipelineJobs.AsNoTracking().Where(j => j.PipelineId == pipelineId).OrderBy(j => j.Order).ThenBy(j => j.Key).ToListAsync(ct);
    }

    /// <summary>
    /// Deletes the listed steps and all jobs of the pipeline, adds <paramref name="jobs"/> (ids may be reused), and sets each
    /// remaining step's JobId from the map (null when unlisted), in one save.
    /// </summary>
    public async Task ReplaceGraphAsync(Guid pipelineId, IReadOnlyList<PipelineJob> jobs, IReadOnlyDictionary<Guid, Guid> stepJobAssignments, IReadOnlyCollection<Guid> deletedStepIds, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Steps are loaded tracked (no AsNoTracking) because the loop below edits their JobId and
        // relies on SaveChangesAsync to detect those edits.
        var steps = await db.PipelineSteps.Where(s => s.PipelineId == pipelineId).ToListAsync(ct);
        db.PipelineSteps.RemoveRange(steps.Where(s => deletedStepIds.Contains(s.Id)));
        db.PipelineJobs.RemoveRange(await db.PipelineJobs.Where(j => j.PipelineId == pipelineId).ToListAsync(ct));
        AddJobs(db, pipelineId, jobs);
        foreach (var step in steps.Where(s => !deletedStepIds.Contains(s.Id)))
            step.JobId = stepJobAssignments.TryGetValue(step.Id, out var jobId) ? jobId : null;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Replaces all steps and jobs of the pipeline with the given ones in one save.</summary>
    public async Task ReplacePipelineDefinitionAsync(Guid pipelineId, IReadOnlyList<PipelineStep> steps, IReadOnlyList<PipelineJob> jobs, IReadOnlyDictionary<Guid, Guid> stepJobAssignments, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        db.PipelineSteps.RemoveRange(await db.PipelineSteps.Where(s => s.PipelineId == pipelineId).ToListAsync(ct));
        db.PipelineJobs.RemoveRange(await db.PipelineJobs.Where(j => j.PipelineId == pipelineId).ToListAsync(ct));
        // The incoming steps are added as new entities after the old ones are queued for removal;
        // each step's Id is the key looked up in stepJobAssignments.
        AddJobs(db, pipelineId, jobs);
        foreach (var step in steps)
        {
            step.PipelineId = pipelineId;
            step.JobId = stepJobAssignments.TryGetValue(step.Id, out var jobId) ? jobId : null;
            db.PipelineSteps.Add(step);
        }
        await db.SaveChangesAsync(ct);
    }

    private static void AddJobs(DeployCenterDbContext db, Guid pipelineId, IReadOnlyList<PipelineJob> jobs)
    {
        foreach (var job in jobs)
        {
            job.PipelineId = pipelineId;
            db.PipelineJobs.Add(job);
        }
    }
}
