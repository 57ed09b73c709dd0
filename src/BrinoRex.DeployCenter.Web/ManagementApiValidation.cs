/*
 * Two helpers for management endpoints. One checks that a string parses as JSON into an untyped
 * object. The other builds a validation-problem result for a single field and message.
 */
using Microsoft.AspNetCore.Http;
using BrinoRex.DeployCenter.Domain;
using System.Text.Json;

namespace BrinoRex.DeployCenter.Web;

/// <summary>JSON and <see cref="IResult"/> helpers for management endpoints.</summary>
internal static class ManagementApiValidation
{
    internal static bool IsValidJson(string json)
    {
        try
        {
            // Only JsonException maps to false. A null argument makes Deserialize throw
            // ArgumentNullException, and that exception reaches the caller.
            JsonSerializer.Deserialize<object>(json);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    internal static IResult ValidationError(string field, string message) =>
        TypedResults.ValidationProblem(new Dictionary<string, string[]> { [field] = new[] { message } });
}
