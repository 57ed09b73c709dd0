/*
 * Defines immutable request and response records for runner traffic: job completion, external
 * release checkpoints, job cancellation lists, job inputs and presigned uploads.
 */
using BrinoRex.DeployCenter.Application;

namespace BrinoRex.DeployCenter.Web;

public sealed record RunnerExternalReleaseCheckpointRequest(Guid StepExecutionId, ExternalReleaseCheckpoint Checkpoint);

public sealed record RunnerJobCompleteRequest(string Status, string? Error);
/// <summary>
/// CancelJobIds holds job identifiers as Guid values, and the list may be empty.
/// </summary>
public sealed record RunnerEnvelopeResponse(IReadOnlyList<Guid> CancelJobIds);
public sealed record RunnerInputDto(string FromJob, string Name, long SizeBytes);
public sealed record RunnerPresignedUploadDto(string UploadUrl, string Method, IReadOnlyDictionary<string, string> Headers, string Key);
