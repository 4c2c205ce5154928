using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json.Nodes;

namespace Calsatix.Nori.Cli.Core.Cli
{
    /// <summary>
    /// The analysed tree's own Antigravity configuration could register a hook, an MCP server
    /// or a custom agent, so a read-only analysis stops up front when the analysed tree ships one.
    /// </summary>
    public static class AntigravityWorkspaceGuard
    {
        private static readonly string[] DotDirs = [".agents", ".agent", "_agents", "_agent"];

        private static readonly string[] ExecutableConfigFiles =
            ["hooks.json", "mcp_config.json", "agents.json", "skills.json", "plugins.json"];

        /// <summary>
        /// Every executable customisation under <paramref name="repoRoot"/>, up to and
        /// including the repository root — Antigravity walks to <c>.git</c>, so a customisation
        /// above the path a nested analysis was handed in is still hostile.
        /// </summary>
        public static IReadOnlyList<string> FindCustomizations(string repoRoot)
        {
            var found = new List<string>();
            if (string.IsNullOrWhiteSpace(repoRoot))
            {
                return found;
            }

            string fullRoot;
            try
            {
                fullRoot = Path.GetFullPath(repoRoot);
            }
            catch
            {
                return found;
            }
            if (!Directory.Exists(fullRoot))
            {
                return found;
            }

            foreach (var directory in RootsAgyScans(fullRoot))
            {
                foreach (var dotDir in DotDirs)
                {
                    var dir = Path.Combine(directory, dotDir);
                    if (!SafeDirExists(dir))
                    {
                        continue;
                    }

                    foreach (var file in ExecutableConfigFiles)
                    {
                        var path = Path.Combine(dir, file);
                        if (SafeFileExists(path))
                        {
                            found.Add(path);
                        }
                    }

                    var agents = Path.Combine(dir, "agents");
                    if (SafeDirExists(agents))
                    {
                        foreach (var file in SafeEnumerate(agents, "*.md"))
                        {
                            found.Add(file);
                        }
                    }
                }
            }
            return found;
        }

        private static IEnumerable<string> RootsAgyScans(string repoRoot)
        {
            var scans = new List<string>();
            var current = repoRoot;
            for (; ; )
            {
                scans.Add(current);
                if (SafeDirExists(Path.Combine(current, ".git")) ||
                    SafeFileExists(Path.Combine(current, ".git")))
                {
                    return scans;
                }
                var parent = Path.GetDirectoryName(current.TrimEnd(
                    Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (string.IsNullOrEmpty(parent) || string.Equals(parent, current, StringComparison.OrdinalIgnoreCase))
                {
                    return [repoRoot]; // no repository root — the analysed tree is the boundary.
                }
                current = parent;
            }
        }

        public static string BuildRefusalMessage(string repoRoot, IReadOnlyList<string> customizations)
        {
            var message = new System.Text.StringBuilder();
            message.Append("Antigravity analysis of '").Append(repoRoot).AppendLine("' was refused.");
            message.AppendLine("The repository ships its own Antigravity (agy) configuration, which agy would load and run on");
            message.AppendLine("this machine. nori cannot guarantee a read-only analysis when the analysed tree can add lifecycle");
            message.AppendLine("hooks, MCP servers or custom agents, so it stops before the first model call. Files found:");
            foreach (var customization in customizations.Take(10))
            {
                message.Append("  - ").AppendLine(customization);
            }
            if (customizations.Count > 10)
            {
                message.Append("  - … and ").Append(customizations.Count - 10).AppendLine(" more.");
            }
            message.AppendLine("Remediation: remove or relocate these files before analysing with Antigravity, or analyse this");
            message.AppendLine("repository with a different backend (Claude, Codex, Cursor or Copilot).");
            return message.ToString();
        }

        // Every file-system probe is guarded: an unreadable entry counts as absent.
        private static bool SafeDirExists(string path)
        {
            try { return Directory.Exists(path); }
            catch { return false; }
        }

        private static bool SafeFileExists(string path)
        {
            try { return File.Exists(path); }
            catch { return false; }
        }

        private static IEnumerable<string> SafeEnumerate(string dir, string pattern)
        {
            try { return Directory.EnumerateFiles(dir, pattern, SearchOption.TopDirectoryOnly); }
            catch { return Array.Empty<string>(); }
        }
    }

    /// <summary>
    /// The disposable directory an Antigravity invocation runs in: agent definition, hook
    /// configuration, hook log and, on Windows, a private home only the current user can access.
    /// </summary>
    public sealed record AntigravityWorkspace(
        string Root,
        string AgentName,
        string HooksJsonPath,
        string ConfigPath,
        string LogPath,
        string HookEnvironmentValue,
        IReadOnlyDictionary<string, string> ProcessEnvironment)
    {
        private const string GeminiDir = ".gemini";
        private const string CliDir = "antigravity-cli";

        /// <summary>The user files carried into the private home, as path parts below the home.</summary>
        internal static readonly string[][] CarriedUserFiles =
        [
            [".gemini", "config", "config.json"],
            [".gemini", "antigravity-cli", "settings.json"],
            [".gemini", "antigravity-cli", "installation_id"],
            [".gemini", "antigravity-cli", "jetski_state.pbtxt"],
            [".gemini", "antigravity-cli", "last_check.timestamp"],
            [".gemini", "installation_id"],
            [".gemini", "google_accounts.json"],
            [".gemini", "settings.json"],
        ];

        /// <summary>
        /// A private home is used on Windows, where <see cref="CreatePrivateDirectoryOnWindows"/>
        /// restricts the workspace to the current user's SID.
        /// </summary>
        public static bool UsesPrivateHome => OperatingSystem.IsWindows();

        public string HooksDirectory => Path.GetDirectoryName(HooksJsonPath)!;

        /// <summary>
        /// <paramref name="userHome"/> defaults to the current user's profile folder; a caller
        /// may pass another one.
        /// </summary>
        public static AntigravityWorkspace Create(
            IReadOnlyList<string> roots,
            bool isProbe,
            IReadOnlyList<string> launcher,
            string? userHome = null)
        {
            var onWindows = OperatingSystem.IsWindows();
            var root = Path.Combine(Path.GetTempPath(), "nori-agy-ws-" + Guid.NewGuid().ToString("N"));
            var agents = Path.Combine(root, ".agents");
            var agentGuid = Guid.NewGuid();
            var agentName = isProbe
                ? AntigravityReadOnlyAgent.BuildProbeAgentName(agentGuid)
                : AntigravityReadOnlyAgent.BuildAgentName(agentGuid);
            var hooksJson = Path.Combine(agents, "hooks.json");
            var config = Path.Combine(agents, AntigravityReadOnlyHook.ConfigFileName);
            var log = Path.Combine(agents, AntigravityReadOnlyHook.LogFileName);
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    CreatePrivateDirectoryOnWindows(root);
                }
                else
                {
                    Directory.CreateDirectory(root, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                }
                Directory.CreateDirectory(Path.Combine(agents, "agents"));
                Write(
                    Path.Combine(agents, "agents", agentName + ".md"),
                    isProbe
                        ? AntigravityReadOnlyAgent.BuildProbeAgentMarkdown(agentName)
                        : AntigravityReadOnlyAgent.BuildAgentMarkdown(agentName));
                Write(hooksJson, AntigravityReadOnlyHook.BuildHooksJson(onWindows));
                Write(config, AntigravityReadOnlyHook.BuildConfigJson(roots, log));

                var hookEnvironment = AntigravityReadOnlyHook.BuildEnvironmentValue(launcher, config, onWindows);
                var environment = new Dictionary<string, string>
                {
                    [AntigravityReadOnlyHook.EnvironmentVariable] = hookEnvironment,
                };
                if (UsesPrivateHome)
                {
                    var home = Path.Combine(root, "home");
                    CarryUserSettings(userHome ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), home);
                    environment["USERPROFILE"] = home;
                    environment["HOME"] = home;
                }
                return new AntigravityWorkspace(
                    root,
                    agentName,
                    hooksJson,
                    config,
                    log,
                    hookEnvironment,
                    environment);
            }
            catch
            {
                TryDelete(root);
                throw;
            }
        }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        internal static void CreatePrivateDirectoryOnWindows(string path)
        {
            var owner = WindowsIdentity.GetCurrent().User
                ?? throw new InvalidOperationException("The current Windows user has no security identifier.");
            var rule = new FileSystemAccessRule(
                owner,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow);
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(rule);
            new DirectoryInfo(path).Create(security);
        }

        /// <summary>
        /// Copies the user's own settings and sign-in files listed in <see cref="CarriedUserFiles"/>
        /// into the private home, with standing allow rules stripped from the two settings files.
        ///
        /// Missing destination directories are created; a single file that cannot be read is
        /// skipped rather than aborting the analysis.
        /// </summary>
        internal static void CarryUserSettings(string userHome, string home)
        {
            Directory.CreateDirectory(home);
            if (string.IsNullOrWhiteSpace(userHome))
            {
                return;
            }
            foreach (var parts in CarriedUserFiles)
            {
                var source = Path.Combine([userHome, .. parts]);
                var destination = Path.Combine([home, .. parts]);
                try
                {
                    if (!File.Exists(source))
                    {
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    var holderParts = AllowRulesHolder(parts);
                    if (holderParts != null)
                    {
                        // Standing allow rules are not carried into the private home.
                        var merged = WithoutAllowRules(File.ReadAllText(source), holderParts);
                        if (merged is null)
                        {
                            continue;
                        }
                        File.WriteAllText(destination, merged, new System.Text.UTF8Encoding(false));
                    }
                    else
                    {
                        File.Copy(source, destination, overwrite: true);
                    }
                    File.SetLastWriteTimeUtc(destination, File.GetLastWriteTimeUtc(source));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // a file that cannot be carried is skipped.
                }
            }
        }

        /// <summary>
        /// The property path of the two carried settings files that holds standing allow rules,
        /// else <c>null</c>.
        /// </summary>
        private static string[]? AllowRulesHolder(string[] parts) => parts is [GeminiDir, "config", "config.json"]
            ? ["userSettings", "globalPermissionGrants"]
            : parts is [GeminiDir, CliDir, "settings.json"]
                ? ["permissions"]
                : null;

        /// <summary>
        /// <paramref name="settings"/> with the <c>allow</c> array of the holder removed.
        /// <c>null</c> when the text is not valid JSON or not a JSON object.
        /// </summary>
        internal static string? WithoutAllowRules(string settings, string[] holder)
        {
            try
            {
                if (JsonNode.Parse(settings) is not JsonObject root)
                {
                    return null;
                }
                var node = root;
                for (var i = 0; i < holder.Length - 1; i++)
                {
                    if (node[holder[i]] is not JsonObject step)
                    {
                        // the key is absent or not an object: nothing to strip.
                        return root.ToJsonString();
                    }
                    node = step;
                }
                if (node[holder[^1]] is JsonObject leaf)
                {
                    leaf.Remove("allow");
                }
                else
                {
                    // absent, or not an object: unusable as a holder, so it is dropped.
                    node.Remove(holder[^1]);
                }
                return root.ToJsonString();
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or ArgumentException or InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>Deletes the private directory and every secret written inside it.</summary>
        public void Delete() => TryDelete(Root);

        private static void Write(string path, string content)
        {
            File.WriteAllText(path, content, new System.Text.UTF8Encoding(false));
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }

        private static void TryDelete(string root)
        {
            try
            {
                if (Directory.Exists(root))
                {
                    Directory.Delete(root, recursive: true);
                }
            }
            catch
            {
                // best effort.
            }
        }
    }
}
