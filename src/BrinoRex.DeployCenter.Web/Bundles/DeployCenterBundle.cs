/*
 * Defines the records that make up an exported project bundle: a top-level record with a schema
 * string, export time and one list per configuration section, plus the project header record.
 * StepTemplates and RunnerProvisioning default to null, so a bundle can be constructed without
 * those sections while every other section must be supplied.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Storage;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// A portable snapshot of a project's configuration: <c>project</c> metadata, <c>parameters[]</c>,
/// <c>environments[]</c>, <c>pipelines[]</c>, <c>stores[]</c>, <c>monitors[]</c>,
/// <c>notificationChannels[]</c>, <c>runnerProfiles[]</c>, optional <c>stepTemplates[]</c> and
/// optional <c>runnerProvisioning</c>.
/// </summary>
public sealed record DeployCenterBundle(
    string Schema,
    DateTimeOffset ExportedAt,
    BundleProject Project,
    IReadOnlyList<BundleParameter> Parameters,
    IReadOnlyList<BundleEnvironment> Environments,
    IReadOnlyList<BundlePipeline> Pipelines,
    IReadOnlyList<BundleStoreAccount> Stores,
    IReadOnlyList<BundleMonitor> Monitors,
    IReadOnlyList<BundleNotificationChannel> NotificationChannels,
    IReadOnlyList<BundleRunnerProfile> RunnerProfiles,
    IReadOnlyList<BundleStepTemplate>? StepTemplates = null,
    BundleRunnerProvisioning? RunnerProvisioning = null);

/// <summary>
/// Header of the bundle that identifies the project by Key and carries its display name,
/// description, project type as a plain string and whether it is active.
/// </summary>
public sealed record BundleProject(string Key, string Name, string Description, string ProjectType, bool IsActive);
