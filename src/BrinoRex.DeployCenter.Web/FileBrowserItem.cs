/*
 * Immutable record describing one file-browser entry: its name, path, type, an optional size and a
 * last-modified time.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using BrinoRex.DeployCenter.Application;

namespace BrinoRex.DeployCenter.Web;

public record FileBrowserItem
{
    public string Name { get; init; }
    public string Path { get; init; }
    public string Type { get; init; }
    public long? Size { get; init; }
    public DateTime Modified { get; init; }
}
