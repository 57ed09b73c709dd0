/*
 * Stores the step-level records of a deployment. Besides plain reads and whole-row writes it
 * offers two single-statement updates: closing a step only while it is still Running, and
 * appending log text inside the database.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Microsoft.EntityFrameworkCore;

namespace BrinoRex.DeployCenter.Storage;

public sealed class DeploymentStepExecutionRepository(IDbContextFactory<DeployCenterDbContext> factory) : IDeploymentStepExecutionRepository
{
    public async Task<DeploymentStepExecution?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.DeploymentStepExecutions.AsNoTracking().FirstOrDefaultAsync(s => s.Id == id, ct);
    }

    /// <summary>
    /// Order first, then StartedAt to place steps that share an Order.
    /// </summary>
    public async Task<IReadOnlyList<DeploymentStepExecution>> GetByDeploymentAsync(Guid executionId, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.DeploymentStepExecutions.AsNoTracking()
            .Where(s => s.DeploymentExecutionId == executionId).OrderBy(s => s.Order).ThenBy(s => s.StartedAt).ToListAsync(ct);
    }

    public async Task<IReadOnlyList<DeploymentStepExecution>> GetRunningAsync(CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.DeploymentStepExecutions.AsNoTracking().Where(s => s.Status == DeploymentStatus.Running).ToListAsync(ct);
    }

    public async Task AddAsync(DeploymentStepExecution step, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        db.DeploymentStepExecutions.Add(step);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Writes every column from the caller's copy, Log included, so text appended by AppendLogAsync
    /// after that copy was read is replaced.
    /// </summary>
    public async Task UpdateAsync(DeploymentStepExecution step, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        db.DeploymentStepExecutions.Update(step);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Returns false when the step is missing or no longer Running, so only the first caller to
    /// close a step sets its final status.
    /// </summary>
    public async Task<bool> TryCloseRunningAsync(Guid id, DeploymentStatus status, DateTimeOffset finishedAt, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.DeploymentStepExecutions.Where(s => s.Id == id && s.Status == DeploymentStatus.Running)
            .ExecuteUpdateAsync(u => u.SetProperty(s => s.Status, status).SetProperty(s => s.FinishedAt, finishedAt), ct) > 0;
    }

    /// <summary>
    /// The concatenation runs in SQL, so concurrent appends each add their text instead of one
    /// overwriting another; a null log counts as empty, and an unknown id changes nothing.
    /// </summary>
    public async Task AppendLogAsync(Guid id, string text, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        await db.DeploymentStepExecutions.Where(s => s.Id == id)
            .ExecuteUpdateAsync(u => u.SetProperty(s => s.Log, s => (s.Log ?? "") + text), ct);
    }
}
