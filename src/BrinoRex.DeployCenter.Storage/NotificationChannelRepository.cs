/*
 * Reads and writes notification channel rows, opening a short-lived context from the factory on
 * each call so that calls share no tracked state. Reads are untracked and return detached objects.
 * Channel settings are changed by UpdateAsync and delivery outcomes by RecordDeliveryAsync, and
 * the two write separate columns so neither overwrites the other. Updates and deletes run as
 * single set-based statements without loading the row first.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Microsoft.EntityFrameworkCore;

namespace BrinoRex.DeployCenter.Storage;

public sealed class NotificationChannelRepository(IDbContextFactory<DeployCenterDbContext> factory) : INotificationChannelRepository
{
    public async Task<IReadOnlyList<NotificationChannel>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Ordered by Name so that lists come back in the same sequence between calls.
        return await db.NotificationChannels.AsNoTracking().OrderBy(c => c.Name).ToListAsync(ct);
    }

    public async Task<NotificationChannel?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.NotificationChannels.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id, ct);
    }

    public async Task<NotificationChannel?> GetByProjectAndNameAsync(Guid projectId, string name, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Both sides are lowercased, so a lookup for "Deploy Alerts" finds a channel stored as
        // "deploy alerts" in the same project; the same name under another project does not match.
        return await db.NotificationChannels.AsNoTracking()
            .FirstOrDefaultAsync(c => c.ProjectId == projectId && c.Name.ToLower() == name.ToLower(), ct);
    }

    public async Task<IReadOnlyList<NotificationChannel>> GetEnabledByProjectAsync(Guid projectId, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Disabled channels are filtered out here, so a caller sending a project's notification
        // sees only the channels marked enabled.
        return await db.NotificationChannels.AsNoTracking().Where(c => c.ProjectId == projectId && c.IsEnabled).ToListAsync(ct);
    }

    public async Task AddAsync(NotificationChannel channel, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        db.NotificationChannels.Add(channel);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Saves the editable fields; delivery results are written only by <see cref="RecordDeliveryAsync"/>.</summary>
    public async Task UpdateAsync(NotificationChannel channel, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Runs one UPDATE for the matching id without loading or tracking the row; if no row has
        // that id, nothing is written and no error is raised. Columns not listed, such as the last
        // delivery receipt, keep their stored values.
        await db.NotificationChannels.Where(c => c.Id == channel.Id).ExecuteUpdateAsync(set => set
            .SetProperty(c => c.ProjectId, channel.ProjectId)
            .SetProperty(c => c.Name, channel.Name)
            .SetProperty(c => c.Kind, channel.Kind)
            .SetProperty(c => c.IsEnabled, channel.IsEnabled)
            .SetProperty(c => c.ConfigJson, channel.ConfigJson)
            .SetProperty(c => c.SecretCipher, channel.SecretCipher)
            .SetProperty(c => c.Events, channel.Events)
            .SetProperty(c => c.UpdatedAt, channel.UpdatedAt), ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        await db.NotificationChannels.Where(c => c.Id == id).ExecuteDeleteAsync(ct);
    }

    public async Task RecordDeliveryAsync(Guid channelId, DateTimeOffset attemptedAt, bool successful, string receiptJson, CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Only the receipt column is set, so recording a delivery never touches the channel
        // settings written by UpdateAsync.
        await db.NotificationChannels.Where(c => c.Id == channelId).ExecuteUpdateAsync(set => set
            .SetProperty(c => c.LastDeliveryReceiptJson, receiptJson), ct);
    }
}
