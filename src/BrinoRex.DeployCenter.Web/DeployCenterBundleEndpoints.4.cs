using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Authorization;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Web.Security;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Storage;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;
using BrinoRex.DeployCenter.Application.Configuration;

namespace BrinoRex.DeployCenter.Web;

public static partial class DeployCenterBundleEndpoints
{
}
