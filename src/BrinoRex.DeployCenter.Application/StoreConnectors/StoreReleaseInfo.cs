/*
 * One release as a store reports it, keeping the raw status text alongside a StoreReleaseState.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application.StoreConnectors;

public sealed record StoreReleaseInfo(string ExternalReleaseId, string? Version, string? BuildNumber, string RawStatus, StoreReleaseState State);
