using BrinoRex.DeployCenter.Application;
using Microsoft.EntityFrameworkCore;

namespace BrinoRex.DeployCenter.Storage;

/// <summary>
/// Scrubs environment secret values out of persisted execution text (step logs, job errors) at start-up, so text
/// stored before a secret was added, or written unmasked, does not keep it. Runs after the data-protection migration,
/// when every secret decrypts with the stable key ring.
/// </summary>
public sealed class DeployCenterPersistentTextRedactor(IDbContextFactory<DeployCenterDbContext> factory, ISecretCipher cipher)
{
    // Same rule as the runtime masker (Engine.Execution.SecretMasker): values of 3+ characters become ***.
    public const string Mask = "***";

    public async Task RedactAsync(CancellationToken ct = default)
    {
        await using var db = await factory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var secrets = await db.EnvironmentSecrets.AsNoTracking()
            .Select(s => new { s.ProjectEnvironmentId, s.CipherText })
            .ToListAsync(ct).ConfigureAwait(false);

        foreach (var environment in secrets.GroupBy(s => s.ProjectEnvironmentId))
        {
            var environmentId = environment.Key;
            var executionIds = db.DeploymentExecutions
                .Where(e => db.Pipelines.Any(p => p.Id == e.PipelineId && p.TargetEnvironmentId == environmentId))
                .Select(e => e.Id);
            var values = environment.Select(s => cipher.Unprotect(s.CipherText))
                .Where(v => !string.IsNullOrWhiteSpace(v) && v.Length >= 3).Distinct().OrderByDescending(v => v.Length).ToArray();

            foreach (var value in values)
            {
                foreach (var step in await db.DeploymentStepExecutions
                             .Where(s => executionIds.Contains(s.DeploymentExecutionId) && s.Log!.Contains(value))
                             .ToListAsync(ct).ConfigureAwait(false))
                    step.Log = step.Log!.Replace(value, Mask, StringComparison.Ordinal);

                foreach (var job in await db.DeploymentJobExecutions
                             .Where(j => executionIds.Contains(j.DeploymentExecutionId) && j.Error!.Contains(value))
                             .ToListAsync(ct).ConfigureAwait(false))
                    job.Error = job.Error!.Replace(value, Mask, StringComparison.Ordinal);
            }
        }

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }
}
