/*
 * Single-message response body for management endpoint confirmations and errors.
 */
using System.Text.Json;

namespace BrinoRex.DeployCenter.Web;

public sealed record ApiMessage(string Message);
