/*
 * Keeps one release-state row per pipeline: the active and previous slot and the last successful
 * execution. UpsertAsync finds the row by pipeline id and either inserts the caller's object or
 * copies its four fields onto the stored row.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Microsoft.EntityFrameworkCore;

namespace BrinoRex.DeployCenter.Storage;

public sealed class DeploymentReleaseStateRepository(IDbContextFactory<DeployCenterDbContext> factory) : IDeploymentReleaseStateRepository
{
    public async Task<DeploymentReleaseState?> GetByPipelineAsync(Guid pipelineId, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.DeploymentReleaseStates.AsNoTracking().FirstOrDefaultAsync(r => r.PipelineId == pipelineId, ct);
    }

    /// <summary>
    /// The stored Id is written back to the caller's object on update, so after the call state.Id
    /// always names the persisted row.
    /// </summary>
    public async Task UpsertAsync(DeploymentReleaseState state, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        var existing = await db.DeploymentReleaseStates.FirstOrDefaultAsync(r => r.PipelineId == state.PipelineId, ct);
        if (existing is null)
        {
            // An empty Id gets a fresh one; a caller-supplied Id is kept.
            if (state.Id == Guid.Empty) state.Id = Guid.NewGuid();
            db.DeploymentReleaseStates.Add(state);
        }
        else
        {
            existing.ActiveSlot = state.ActiveSlot;
            existing.PreviousSlot = state.PreviousSlot;
            existing.LastSuccessfulExecutionId = state.LastSuccessfulExecutionId;
            existing.UpdatedAt = state.UpdatedAt;
            state.Id = existing.Id;
        }
        await db.SaveChangesAsync(ct);
    }
}
