using Calsatix.Nori.Cli.Core.Cli;

namespace Calsatix.Nori.Cli.Core.Sandbox;

/// <summary>
/// Locates the Codex CLI executable and its config home.
/// </summary>
/// <remarks>
/// A <c>codex</c> on PATH is run by name, so only a binary that is NOT on PATH is returned: the
/// newest versioned install bundled with the OpenAI extension of a VS Code-family editor
/// (<c>~/.vscode/extensions/openai.chatgpt-&lt;version&gt;-&lt;platform&gt;/bin/&lt;platform&gt;/codex</c>).
/// </remarks>
public static class CodexCliLocator
{
    /// <summary>
    /// These are editor config folders under the user's home. The extensions folder inside each one
    /// is searched.
    /// </summary>
    private static readonly string[] ExtensionRoots =
        [".vscode", ".vscode-insiders", ".vscode-server", ".cursor", ".windsurf"];

    /// <summary>
    /// The Codex executable to run: <paramref name="configuredPath"/> when it exists, else a
    /// versioned install under <paramref name="home"/> (default: the user profile) when no
    /// <c>codex</c> is on PATH, else <c>null</c> (run <c>codex</c> from PATH, or not installed).
    /// </summary>
    public static string? ResolveExecutable(string? configuredPath, string? home)
    {
        // A configured path that does not exist gives null at once. No other location is searched.
        if (!string.IsNullOrWhiteSpace(configuredPath))
            return File.Exists(configuredPath) ? configuredPath : null;
        // A codex on PATH is run by name, so no path is returned for it.
        if (CliPathLocator.FindOnPath("codex") is not null)
            return null;

        home ??= Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // GetFolderPath returns an empty string when no profile folder is known. With no home
        // there is nothing to search.
        if (string.IsNullOrWhiteSpace(home))
            return null;

        var exe = OperatingSystem.IsWindows() ? "codex.exe" : "codex";
        var found = new List<(Version Version, string Path)>();
        foreach (var root in ExtensionRoots)
        {
            var extensions = Path.Combine(home, root, "extensions");
            if (!Directory.Exists(extensions))
                continue;
            try
            {
                foreach (var dir in Directory.EnumerateDirectories(extensions, "openai.chatgpt-*"))
                {
                    var bin = Path.Combine(dir, "bin");
                    if (!Directory.Exists(bin))
                        continue;
                    // The binary sits in a platform-named folder under bin, so the whole bin tree
                    // is searched and the first match is taken.
                    var candidate = Directory.EnumerateFiles(bin, exe, SearchOption.AllDirectories).FirstOrDefault();
                    if (candidate is not null)
                        found.Add((ExtensionVersion(Path.GetFileName(dir)), candidate));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable editor folder holds no usable install.
            }
        }

        // The newest extension version wins across every editor folder. Equal versions keep the
        // order of ExtensionRoots. With no install found, this returns null.
        return found.OrderByDescending(f => f.Version).Select(f => f.Path).FirstOrDefault();
    }

    /// <summary>
    /// Codex's config home: <c>CODEX_HOME</c> when set, else <c>~/.codex</c>; <c>null</c> when
    /// that folder does not exist.
    /// </summary>
    public static string? ResolveCodexHome()
    {
        var configured = Environment.GetEnvironmentVariable("CODEX_HOME");
        var home = !string.IsNullOrWhiteSpace(configured)
            ? configured
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
        // Null when the folder is missing, even when CODEX_HOME names it.
        return Directory.Exists(home) ? home : null;
    }

    // "openai.chatgpt-0.4.41-linux-x64" → 0.4.41; an unversioned folder sorts last.
    private static Version ExtensionVersion(string folder)
    {
        // EnumerateDirectories matched "openai.chatgpt-*", so the folder name always starts with
        // this prefix.
        var rest = folder["openai.chatgpt-".Length..];
        var end = rest.IndexOf('-');
        return Version.TryParse(end < 0 ? rest : rest[..end], out var v) ? v : new Version(0, 0);
    }
}

/// <summary>
/// Locates the Copilot CLI executable when it is not on PATH: the usual per-user and package
/// manager install folders.
/// </summary>
public static class CopilotCliLocator
{
    /// <summary>
    /// <paramref name="configuredPath"/> when it exists; otherwise <c>null</c> when <c>copilot</c>
    /// is on PATH (it is run by name), else the first install found under <paramref name="home"/>
    /// (default: the user profile) or the package managers' folders.
    /// </summary>
    public static string? ResolveExecutable(string? configuredPath, string? home)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath))
            return File.Exists(configuredPath) ? configuredPath : null;
        if (CliPathLocator.FindOnPath("copilot") is not null)
            return null;

        home ??= Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // On Windows, home is not used: both candidates come from the roaming and local
        // application data folders.
        IEnumerable<string> candidates = OperatingSystem.IsWindows()
            ?
            [
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WinGet", "Links", "copilot.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm", "copilot.cmd"),
            ]
            :
            [
                Path.Combine(home, ".local", "bin", "copilot"),
                Path.Combine(home, ".npm-global", "bin", "copilot"),
                "/opt/homebrew/bin/copilot",
                "/usr/local/bin/copilot",
            ];
        // List order is priority: the first candidate that exists wins, and none gives null.
        return candidates.FirstOrDefault(File.Exists);
    }
}
