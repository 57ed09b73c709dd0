/*
 * Stores service monitors and the outcome of their latest check. Setting edits and check results
 * are written by separate UPDATE statements over separate columns. Saving a monitor's settings
 * therefore does not erase its last result, and recording a check does not revert its settings.
 * Creation and edit timestamps are stamped here from the server's UTC clock.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Microsoft.EntityFrameworkCore;

namespace BrinoRex.DeployCenter.Storage;

public sealed class ServiceMonitorRepository(IDbContextFactory<DeployCenterDbContext> factory) : IServiceMonitorRepository
{
    public async Task<IReadOnlyList<ServiceMonitor>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.ServiceMonitors.AsNoTracking().OrderBy(m => m.Name).ToListAsync(ct);
    }

    public async Task<ServiceMonitor?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.ServiceMonitors.AsNoTracking().FirstOrDefaultAsync(m => m.Id == id, ct);
    }

    /// <summary>Stamps CreatedAt/UpdatedAt (the monitor endpoints leave them unset).</summary>
    public async Task AddAsync(ServiceMonitor monitor, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        // A CreatedAt the caller already set is kept, while UpdatedAt is always reset; both
        // changes are made on the caller's object.
        if (monitor.CreatedAt == default) monitor.CreatedAt = now;
        monitor.UpdatedAt = now;
        await using var db = await factory.CreateDbContextAsync(ct);
        db.ServiceMonitors.Add(monitor);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Saves the editable fields and stamps UpdatedAt; check results are written only by <see cref="RecordCheckAsync"/>.</summary>
    public async Task UpdateAsync(ServiceMonitor monitor, CancellationToken ct = default)
    {
        // UpdatedAt is set on the passed object first, so the caller sees the same value that is
        // written.
        monitor.UpdatedAt = DateTimeOffset.UtcNow;
        await using var db = await factory.CreateDbContextAsync(ct);
        // No row is loaded, and an unknown id updates nothing and raises no error. CreatedAt and
        // the Last* result columns are not in the list and keep their values.
        await db.ServiceMonitors.Where(m => m.Id == monitor.Id).ExecuteUpdateAsync(set => set
            .SetProperty(m => m.Name, monitor.Name)
            .SetProperty(m => m.IsEnabled, monitor.IsEnabled)
            .SetProperty(m => m.ProbesJson, monitor.ProbesJson)
            .SetProperty(m => m.UpdatedAt, monitor.UpdatedAt), ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        await db.ServiceMonitors.Where(m => m.Id == id).ExecuteDeleteAsync(ct);
    }

    public async Task RecordCheckAsync(Guid id, string status, DateTimeOffset checkedAt, string resultJson, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Writes the status, check time and result JSON together in one statement, leaving the
        // monitor's settings and UpdatedAt unchanged.
        await db.ServiceMonitors.Where(m => m.Id == id).ExecuteUpdateAsync(set => set
            .SetProperty(m => m.LastStatus, status)
            .SetProperty(m => m.LastCheckedAt, checkedAt)
            .SetProperty(m => m.LastResultJson, resultJson), ct);
    }
}
