/*
 * Stores notification channels: add, update, fetch and delete by id, look one up by project and
 * name, list a project's enabled channels, and record delivery attempts.
 */
namespace BrinoRex.DeployCenter.Application;

using BrinoRex.DeployCenter.Domain;

public interface INotificationChannelRepository
{
    Task<IReadOnlyList<NotificationChannel>> GetAllAsync(CancellationToken ct = default);
    Task<NotificationChannel?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<NotificationChannel?> GetByProjectAndNameAsync(Guid projectId, string name, CancellationToken ct = default);
    Task<IReadOnlyList<NotificationChannel>> GetEnabledByProjectAsync(Guid projectId, CancellationToken ct = default);
    Task AddAsync(NotificationChannel channel, CancellationToken ct = default);
    Task UpdateAsync(NotificationChannel channel, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Takes the attempt time, whether delivery succeeded, and the receipt as JSON text.
    /// </summary>
    Task RecordDeliveryAsync(Guid channelId, DateTimeOffset attemptedAt, bool successful, string receiptJson, CancellationToken ct = default);
}
