/*
 * Immutable record holding one deployment execution's identifiers, status text, timestamps,
 * archive flag and links to related executions.
 */
namespace BrinoRex.DeployCenter.Web;

/// <summary>
/// Nullable members such as StartedAt, FinishedAt and ParentExecutionId can be null, and Status is
/// plain text rather than an enum.
/// </summary>
public sealed record DeploymentExecutionSummaryDto(
    Guid Id,
    Guid PipelineId,
    string Status,
    string TriggeredBy,
    string? Note,
    DateTimeOffset CreatedAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt,
    bool IsArchived,
    int? StartFromStepOrder,
    Guid? RootExecutionId,
    Guid? ParentExecutionId);
