/*
 * Stores service monitors with add, update, fetch and delete by id, and records each check's
 * status, time and result JSON against a monitor.
 */
namespace BrinoRex.DeployCenter.Application;

using BrinoRex.DeployCenter.Domain;

public interface IServiceMonitorRepository
{
    Task<IReadOnlyList<ServiceMonitor>> GetAllAsync(CancellationToken ct = default);
    Task<ServiceMonitor?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task AddAsync(ServiceMonitor monitor, CancellationToken ct = default);
    Task UpdateAsync(ServiceMonitor monitor, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
    Task RecordCheckAsync(Guid id, string status, DateTimeOffset checkedAt, string resultJson, CancellationToken ct = default);
}
