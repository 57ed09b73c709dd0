/*
 * Immutable record pairing an instance identifier with a start timestamp, compared by value.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.DeployCenter.Web;

public sealed record AppRuntimeInfo(
    string InstanceId,
    DateTimeOffset StartedAt);
