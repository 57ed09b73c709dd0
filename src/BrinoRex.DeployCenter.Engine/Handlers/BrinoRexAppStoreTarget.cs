/*
 * Maps the step's store setting to a platform, then searches every store account for one on that
 * platform whose allowed projects include the pipeline's project and which holds the app with the
 * configured external id, assigned to the same project. The first such account, in repository
 * order, wins. An unknown store, a missing pipeline or no match throws.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.DeployCenter.Engine.Handlers;

/// <summary>
/// The store app a BrinoRex app step addresses: config <c>store</c> (AppleAppStore/GooglePlay/MicrosoftStore, or apple/google/microsoft)
/// and <c>applicationIdentifier</c> (the app's external id), looked up in an account that allows the pipeline's project
/// and among apps assigned to that project.
/// </summary>
internal sealed record BrinoRexAppStoreTarget(StoreAccount Account, StoreApp App, string Provider)
{
    public static async Task<BrinoRexAppStoreTarget> ResolveAsync(HandlerExecutionContext context, CancellationToken ct)
    {
        var config = context.Config;
        var provider = HandlerSettings.Required(config, "store", context.Step.HandlerType);
        var identifier = HandlerSettings.Required(config, "applicationIdentifier", context.Step.HandlerType);
        // The value is trimmed and lower-cased before matching, so " AppleAppStore " and "apple"
        // both give AppleAppStore.
        var platform = provider.Trim().ToLowerInvariant() switch
        {
            "apple" or "appleappstore" => StorePlatform.AppleAppStore,
            "google" or "googleplay" => StorePlatform.GooglePlay,
            "microsoft" or "microsoftstore" => StorePlatform.MicrosoftStore,
            _ => throw new InvalidOperationException($"Unknown store '{provider}'."),
        };
        var services = context.Services;
        var pipeline = await services.GetRequiredService<IPipelineRepository>().GetByIdAsync(context.Execution.PipelineId, ct)
            ?? throw new InvalidOperationException("The execution's pipeline no longer exists.");
        var appRepository = services.GetRequiredService<IStoreAppRepository>();
        // Accounts are checked in the order the repository returns them, and the first full match
        // is returned.
        foreach (var account in await services.GetRequiredService<IStoreAccountRepository>().GetAllAsync(ct))
        {
            if (account.Platform != platform || !account.AllowedProjectIds.Contains(pipeline.ProjectId)) continue;
            var app = await appRepository.GetByExternalAppIdAsync(account.Id, identifier, ct);
            // An app found under an allowed account but assigned to another project is skipped,
            // and the search continues with the next account.
            if (app?.ProjectId == pipeline.ProjectId) return new(account, app, platform.ToString());
        }
        // Reached when no account matches, including when there are no accounts at all.
        throw new InvalidOperationException($"No {platform} account allowed for this project has the app '{identifier}' assigned to the project.");
    }
}
