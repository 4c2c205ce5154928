using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Calsatix.Nori.Cli.Core.Cli
{
    /// <summary>Adapts the Cursor Agent CLI (<c>agent</c>) to the CLI subprocess contract.</summary>
    public sealed class CursorCliAdapter : ICliProviderAdapter
    {
        public string CommandName => "agent";

        public bool CanHandle(ModelConfig model) =>
            model.Provider.Equals("cursor", StringComparison.OrdinalIgnoreCase);

        public string ResolveExecutable(ModelConfig model) => throw NotYet();
        public string BuildArgs(ModelConfig model, bool isSandboxProbe, ILogger logger) => throw NotYet();
        public ChatResponse ParseResponse(ModelConfig model, CliExecutionResult result, string prompt, bool isSandboxProbe, ILogger logger) => throw NotYet();

        internal static NotImplementedException NotYet() => new(
            "CLI providers: Cursor, Copilot and Antigravity adapters, CLI probe plumbing, and the ProviderPreflight job");
    }

    /// <summary>Adapts the GitHub Copilot CLI (<c>copilot</c>) to the CLI subprocess contract.</summary>
    public sealed class CopilotCliAdapter : ICliProviderAdapter
    {
        public sealed record ModelIdIssue(string Summary, string Remedy);

        public string CommandName => "copilot";

        public bool CanHandle(ModelConfig model) =>
            model.Provider.Equals("copilot", StringComparison.OrdinalIgnoreCase);

        public static ModelIdIssue? ModelIdProblem(string modelId) => throw CursorCliAdapter.NotYet();
        public string ResolveExecutable(ModelConfig model) => throw CursorCliAdapter.NotYet();
        public string BuildArgs(ModelConfig model, bool isSandboxProbe, ILogger logger) => throw CursorCliAdapter.NotYet();
        public ChatResponse ParseResponse(ModelConfig model, CliExecutionResult result, string prompt, bool isSandboxProbe, ILogger logger) => throw CursorCliAdapter.NotYet();
    }

    /// <summary>Adapts the Antigravity CLI (<c>agy</c>) to the CLI subprocess contract.</summary>
    public sealed class AntigravityCliAdapter(Func<string?>? home) : ICliProviderAdapter
    {
        public string CommandName => "agy";

        public bool CanHandle(ModelConfig model) =>
            model.Provider.Equals("antigravity", StringComparison.OrdinalIgnoreCase);

        public static bool SupportsImageInput(string modelId) => throw CursorCliAdapter.NotYet();
        public string ResolveExecutable(ModelConfig model) => throw CursorCliAdapter.NotYet();
        public string BuildArgs(ModelConfig model, bool isSandboxProbe, ILogger logger) => throw CursorCliAdapter.NotYet();
        public ChatResponse ParseResponse(ModelConfig model, CliExecutionResult result, string prompt, bool isSandboxProbe, ILogger logger) => throw CursorCliAdapter.NotYet();
    }

    /// <summary>The Antigravity CLI versions nori can bound read-only.</summary>
    public static class AntigravityCliVersion
    {
        public static readonly Version Minimum = new(1, 4, 0);
        public static Version? Parse(string? version) => throw CursorCliAdapter.NotYet();
        public static bool IsBelowMinimum(Version version) => throw CursorCliAdapter.NotYet();
        public static bool LacksReadTools(Version version) => throw CursorCliAdapter.NotYet();
    }

    /// <summary>Finds Codex's session log and reads the commands a code-mode turn ran.</summary>
    public static class CodexSessionLog
    {
        public static string? FindSessionLog(string codexHome, string threadId) => throw CursorCliAdapter.NotYet();
        public static IReadOnlyList<Sandbox.SandboxCommandOutcome> ReadCodeModeCommands(string path) => throw CursorCliAdapter.NotYet();
    }
}

namespace Calsatix.Nori.Cli.Core.Sandbox
{
    /// <summary>Locates the Codex CLI executable and its config home.</summary>
    public static class CodexCliLocator
    {
        public static string? ResolveExecutable(string? configuredPath, string? home) => throw Cli.CursorCliAdapter.NotYet();
        public static string? ResolveCodexHome() => throw Cli.CursorCliAdapter.NotYet();
    }

    /// <summary>Locates the Copilot CLI executable.</summary>
    public static class CopilotCliLocator
    {
        public static string? ResolveExecutable(string? configuredPath, string? home) => throw Cli.CursorCliAdapter.NotYet();
    }

    /// <summary>The Antigravity write probe's version requirements.</summary>
    public static class AntigravityWriteProbe
    {
        public const string UnsupportedVersionRemedy = "Update the Antigravity CLI.";
        public static string DescribeUnsupportedVersion(string version) => throw Cli.CursorCliAdapter.NotYet();
    }
}
