using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Storage;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// Recovers durable topology imports after the database has committed but the shared host process
/// did not finish the post-commit in-memory steps.
/// </summary>
public sealed class RunnerProvisioningTopologyImportRecovery
{
    private readonly IDbContextFactory<DeployCenterDbContext> _dbFactory;
    private readonly RunnerProvisioningOptions _options;

    public RunnerProvisioningTopologyImportRecovery(
        IDbContextFactory<DeployCenterDbContext> dbFactory,
        RunnerProvisioningOptions options)
    {
        _dbFactory = dbFactory;
        _options = options;
    }

    public async Task RecoverAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        List<RunnerProvisioningTopologyIntent> intents;

        // Load the pending imports and release dangling journal entries while the recovery lease is held.
        using (_options.AcquireTopologyImportRecoveryLease())
        {
            intents = await db.RunnerProvisioningTopologyIntents
                .OrderBy(intent => intent.CreatedAt)
                .ToListAsync(ct)
                .ConfigureAwait(false);
            _options.ClearDanglingTopologyImportJournal(
                intents.Select(intent => intent.Id).ToHashSet(),
                topologyLeaseHeld: true);
        }

        foreach (var intent in intents)
        {
            var payload = JsonSerializer.Deserialize<RunnerProvisioningTopologyImportPayload>(intent.TopologyJson)
                ?? throw new RunnerProvisioningTopologyRecoveryRequiredException(
                    $"Runner topology import {intent.Id} has an empty recovery payload.");
            if (payload.Targets is null || payload.AllowedRemoteVmNames is null)
            {
                throw new RunnerProvisioningTopologyRecoveryRequiredException(
                    $"Runner topology import {intent.Id} has an incomplete recovery payload.");
            }

            _options.RecoverCommittedTopologyImport(intent.Id, payload);

            // Removing the committed SQL journal marker is the idempotency boundary. A failure before
            // this save is safe to retry; after this save there is no remaining post-DB recovery work.
            db.RunnerProvisioningTopologyIntents.Remove(intent);
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            _options.ClearCompletedTopologyImportJournal(intent.Id);
        }
    }
}
