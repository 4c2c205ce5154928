using System.Text.RegularExpressions;

namespace Calsatix.Nori.Cli.Core.Cli;

internal static class CliArgs {
    /// <summary>
    /// The two-second timeout bounds matching; exceeding it throws RegexMatchTimeoutException
    /// rather than returning false.
    /// </summary>
    private static readonly Regex SafeModelIdPattern = new(
        @"^[A-Za-z0-9._:/@+\-]+$",
        RegexOptions.Compiled,
        TimeSpan.FromSeconds(2));

    // Builds the `--model <id> ` prefix for an agent CLI invocation.
    // The model id is validated so that a crafted id (quotes, spaces,
    // `--flag=...`) cannot inject extra CLI arguments.
    internal static string BuildModelArg(string modelId) {
        // A null, empty or blank id emits no --model flag at all.
        if (string.IsNullOrWhiteSpace(modelId)) {
            return "";
        }
        if (!SafeModelIdPattern.IsMatch(modelId)) {
            // Rejected with an exception (not logged-and-fallen-back):
            // an unsafe model id gets no CLI invocation at all.
            throw new ArgumentException(
                $"Model id '{modelId}' contains characters that are not allowed in a CLI model id (only letters, digits and . _ : / @ + - ). This is rejected to prevent argument/command injection into the agent CLI invocation. Set a valid model id (e.g. 'gemini-2.5-pro').",
                nameof(modelId));
        }

        // The trailing space lets callers append the next argument directly: "gemini-2.5-pro"
        // gives "--model gemini-2.5-pro ".
        return "--model " + modelId + " ";
    }
}
