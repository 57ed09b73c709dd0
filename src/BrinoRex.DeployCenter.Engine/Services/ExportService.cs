using BrinoRex.DeployCenter.Application;

namespace BrinoRex.DeployCenter.Engine.Services;

public sealed class ExportService : IExportService
{
}
