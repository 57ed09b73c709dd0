/*
 * Reads typed values from a step's JSON config and runs external programs for the handlers. Text
 * is the base reader: Required, Int, Bool and List fall back on it, so blank strings count as
 * missing everywhere. RunProcessAsync starts a program with its arguments passed one by one,
 * streams stdout and stderr line by line into the step log, and returns the exit code.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using BrinoRex.DeployCenter.Application;

namespace BrinoRex.DeployCenter.Engine.Handlers;

/// <summary>Reads step handler config values and runs command-line tools with their output in the step log.</summary>
public static class HandlerSettings
{
    /// <summary>
    /// Numbers and booleans come back as their raw JSON text, e.g. 3 gives "3" and true gives
    /// "true". Arrays, objects, null and blank strings give null.
    /// </summary>
    public static string? Text(JsonElement config, string name) =>
        config.ValueKind == JsonValueKind.Object && config.TryGetProperty(name, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.String => string.IsNullOrWhiteSpace(v.GetString()) ? null : v.GetString(),
                JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => v.GetRawText(),
                _ => null,
            }
            : null;

    public static string Required(JsonElement config, string name, string handlerType) =>
        Text(config, name) ?? throw new InvalidOperationException($"{handlerType}: config '{name}' is required.");

    /// <summary>
    /// Both 5 and "5" give 5; 5.5, "abc" or a missing key give the fallback.
    /// </summary>
    public static int Int(JsonElement config, string name, int fallback) =>
        int.TryParse(Text(config, name), out var value) ? value : fallback;

    /// <summary>
    /// bool.TryParse ignores case, so "True", "true" and JSON true all give true.
    /// </summary>
    public static bool Bool(JsonElement config, string name, bool fallback) =>
        bool.TryParse(Text(config, name), out var value) ? value : fallback;

    /// <summary>A string array, or a single string, under <paramref name="name"/>.</summary>
    public static IReadOnlyList<string> List(JsonElement config, string name) =>
        config.ValueKind == JsonValueKind.Object && config.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? [.. v.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString()! : e.GetRawText())]
            : Text(config, name) is { } single ? [single] : [];

    /// <summary>String values of an object (environment variables and the like).</summary>
    public static IReadOnlyDictionary<string, string> Map(JsonElement config, string name) =>
        config.ValueKind == JsonValueKind.Object && config.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object
            ? v.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()! : p.Value.GetRawText())
            : new Dictionary<string, string>();

    /// <summary>A path relative to the job work directory (absolute paths stay as they are).</summary>
    public static string LocalPath(HandlerExecutionContext context, string path) =>
        Path.GetFullPath(Path.Combine(context.WorkDirectory, path));

    /// <summary>Runs a program, writing each output line to the step log; cancellation kills it. Returns the exit code.
    /// <paramref name="input"/>, when given, is written to its standard input.</summary>
    public static async Task<int> RunProcessAsync(
        HandlerExecutionContext context, string fileName, IEnumerable<string> arguments, string workingDirectory,
        CancellationToken ct, IReadOnlyDictionary<string, string>? environment = null, string? input = null)
    {
        // Redirecting the streams requires UseShellExecute to be false.
        var start = new ProcessStartInfo(fileName)
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = input is not null,
            UseShellExecute = false,
        };
        // ArgumentList hands each argument to the program as one unit, so spaces inside a value
        // need no quoting.
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        // Given variables override inherited ones with the same name; the rest of this process's
        // environment is still passed on.
        foreach (var (key, value) in environment ?? new Dictionary<string, string>()) start.Environment[key] = value;
        // The logged line joins arguments with spaces and no quoting, so an argument containing
        // spaces cannot be told apart here.
        await context.LogAsync($"$ {fileName} {string.Join(' ', start.ArgumentList)}", ct);

        Process process;
        try
        {
            process = Process.Start(start)!;
        }
        catch (Win32Exception ex)
        {
            // Failing to start the program, for example when the executable is not found, surfaces
            // as an InvalidOperationException naming the program.
            throw new InvalidOperationException($"Cannot start '{fileName}': {ex.Message}", ex);
        }
        using (process)
        {
            if (input is not null)
            {
                await process.StandardInput.WriteAsync(input);
                // Closing stdin signals end of input to the program.
                process.StandardInput.Close();
            }
            // Both pumps log concurrently; the gate lets only one LogAsync call run at a time.
            var gate = new SemaphoreSlim(1, 1);
            async Task PumpAsync(StreamReader reader)
            {
                while (await reader.ReadLineAsync(ct) is { } line)
                {
                    await gate.WaitAsync(ct);
                    try { await context.LogAsync(line, ct); }
                    finally { gate.Release(); }
                }
            }
            try
            {
                // The method waits for both streams to reach end of file and for the process to
                // exit, so no trailing output is lost.
                await Task.WhenAll(PumpAsync(process.StandardOutput), PumpAsync(process.StandardError), process.WaitForExitAsync(ct));
            }
            catch (OperationCanceledException)
            {
                // On cancellation the whole process tree is killed; the exception thrown when the
                // process has already exited is swallowed, and the cancellation is rethrown.
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                throw;
            }
            return process.ExitCode;
        }
    }
}
