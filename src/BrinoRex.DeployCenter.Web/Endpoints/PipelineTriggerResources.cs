/*
 * Immutable records holding the input fields for creating and for updating a pipeline trigger.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// Only Kind must be given; every other field defaults to null.
/// </summary>
public sealed record CreatePipelineTriggerRequest(
    string Kind,
    string? Description = null,
    string? Secret = null,
    string? CronExpression = null,
    string? RefPattern = null,
    string? EventFilter = null
);

/// <summary>
/// Kind is absent here, and every field may be null.
/// </summary>
public sealed record UpdatePipelineTriggerRequest(
    string? Description = null,
    bool? IsEnabled = null,
    string? CronExpression = null,
    string? Secret = null,
    string? RefPattern = null,
    string? EventFilter = null
);
