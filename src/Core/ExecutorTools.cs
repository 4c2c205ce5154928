/*
 * Gives an agent four read-only tools over the local file system: reading a file, listing one
 * directory, finding files by name glob and searching file contents line by line. Each tool takes
 * an absolute path and returns a plain string. A missing path or a thrown exception comes back as
 * an error message instead of an exception. Finding and searching share EnumerateProjectFiles, a
 * stack-based walk that skips the names in ExcludedDirs, while listing applies that filter only to
 * immediate subdirectories. Each listing, find or search result is capped by a constant and ends
 * with a note asking the agent to narrow its request when the cap is hit.
 */
using System.ComponentModel;
using System.Text;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Executor tools for the agent to interact with the local directory.
/// </summary>
public static class ExecutorTools
{
    /// <summary>Directories that signal noise / vendored code — skipped during discovery and search.</summary>
    private static readonly HashSet<string> ExcludedDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".nori", "bin", "obj", "node_modules", ".vs", ".vscode", "dist", "build",
        "out", "target", ".idea", ".gradle"
    };

    /// <summary>Largest file we will read for content search (keeps search fast and bounded).</summary>
    private const long MaxSearchableFileBytes = 1_000_000; // 1 MB

    /// <summary>Cap on listed entries per directory.</summary>
    private const int MaxListEntries = 200;

    /// <summary>Cap on file-name find results.</summary>
    private const int MaxFindResults = 200;

    /// <summary>Cap on content-search matches.</summary>
    private const int MaxSearchMatches = 100;

    /// <summary>Cap on characters of a single matching line shown in a snippet.</summary>
    private const int MaxSnippetLength = 200;

    /// <summary>
    /// Returns the whole file as one string, without the size cap or binary check that SearchText
    /// applies.
    /// </summary>
    [Description("Reads the contents of a file to view its source code and surrounding context. It returns the raw file text. You MUST provide an absolute file path.")]
    public static string ViewFile([Description("The exact, absolute path to the file you want to read. Do not use relative paths.")] string absolutePath)
    {
        try
        {
            // The existence check gives a targeted message, while failures such as denied access
            // fall through to the catch below.
            if (!File.Exists(absolutePath))
            {
                return $"Error: File not found at '{absolutePath}'. Ensure you have the exact absolute path.";
            }
            
            return File.ReadAllText(absolutePath);
        }
        catch (Exception ex)
        {
            return $"Error reading file: {ex.Message}";
        }
    }

    [Description("Lists the immediate files and subdirectories of a directory so you can explore the project structure. Subdirectories are suffixed with '/'. Provide an absolute directory path.")]
    public static string ListDirectory([Description("The exact, absolute path of the directory to list. Do not use relative paths.")] string absolutePath)
    {
        try
        {
            if (!Directory.Exists(absolutePath))
            {
                return $"Error: Directory not found at '{absolutePath}'. Ensure you have the exact absolute path.";
            }

            // Subdirectories are listed first and files second, each group sorted
            // case-insensitively. Excluded names are hidden only among directories, so a file
            // named "build" would still appear.
            var dirs = Directory.EnumerateDirectories(absolutePath)
                .Where(d => !ExcludedDirs.Contains(Path.GetFileName(d)))
                .Select(d => Path.GetFileName(d) + "/")
                .OrderBy(d => d, StringComparer.OrdinalIgnoreCase);

            var files = Directory.EnumerateFiles(absolutePath)
                .Select(Path.GetFileName)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase);

            var entries = dirs.Concat(files!).ToList();

            // Also reached when every subdirectory is excluded and the directory has no files.
            if (entries.Count == 0)
            {
                return $"(empty directory: '{absolutePath}')";
            }

            // For example, 250 entries show the first 200 followed by "... (50 more entries
            // omitted; narrow your exploration)".
            var truncated = entries.Count > MaxListEntries;
            var shown = entries.Take(MaxListEntries);

            var sb = new StringBuilder();
            foreach (var e in shown)
            {
                sb.AppendLine(e);
            }

            if (truncated)
            {
                sb.AppendLine($"... ({entries.Count - MaxListEntries} more entries omitted; narrow your exploration)");
            }

            // TrimEnd drops the trailing newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }
        catch (Exception ex)
        {
            return $"Error listing directory: {ex.Message}";
        }
    }

    [Description("Recursively finds files by name within a directory tree. Use this to locate files when you don't know their exact path (e.g. '*.csproj', 'kc.*', '*export*'). Returns paths relative to the searched root.")]
    public static string FindFiles(
        [Description("The exact, absolute path of the directory to search under. Do not use relative paths.")] string rootPath,
        [Description("Filename glob pattern with * and ? wildcards, matched against the file name only (e.g. '*.sh', '*.cs', 'Dockerfile').")] string pattern)
    {
        try
        {
            if (!Directory.Exists(rootPath))
            {
                return $"Error: Directory not found at '{rootPath}'. Ensure you have the exact absolute path.";
            }

            // A blank pattern falls back to "*", so every file under the root matches.
            var glob = string.IsNullOrWhiteSpace(pattern) ? "*" : pattern;
            var matches = new List<string>();
            var truncated = false;

            foreach (var file in EnumerateProjectFiles(rootPath))
            {
                // The glob is tested against the file name only, never the relative path, and
                // ignores case.
                if (System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(glob, Path.GetFileName(file), ignoreCase: true))
                {
                    matches.Add(Path.GetRelativePath(rootPath, file));
                    // Matches are collected in walk order and only sorted afterwards. A truncated
                    // result is therefore the first 200 files the walk reached, not the
                    // alphabetically first 200.
                    if (matches.Count >= MaxFindResults)
                    {
                        truncated = true;
                        break;
                    }
                }
            }

            if (matches.Count == 0)
            {
                return $"No files matching '{glob}' under '{rootPath}'.";
            }

            // Sorting makes the output independent of the walk's stack order.
            matches.Sort(StringComparer.OrdinalIgnoreCase);

            var sb = new StringBuilder();
            foreach (var m in matches)
            {
                sb.AppendLine(m);
            }
            if (truncated)
            {
                sb.AppendLine($"... (stopped at {MaxFindResults} matches; refine the pattern)");
            }

            return sb.ToString().TrimEnd();
        }
        catch (Exception ex)
        {
            return $"Error finding files: {ex.Message}";
        }
    }

    [Description("Searches file contents for a text query (case-insensitive substring) across a directory tree, like grep. Returns matches as 'relativePath:line: snippet'. Use this to locate where a concept, symbol, command, or config lives in the source.")]
    public static string SearchText(
        [Description("The exact, absolute path of the directory to search under. Do not use relative paths.")] string rootPath,
        [Description("The text to search for (case-insensitive substring match).")] string query,
        [Description("Optional filename glob to limit which files are searched (e.g. '*.cs', '*.yaml'). Defaults to all text files.")] string filePattern = "*")
    {
        try
        {
            if (!Directory.Exists(rootPath))
            {
                return $"Error: Directory not found at '{rootPath}'. Ensure you have the exact absolute path.";
            }

            // An empty query would match every line of every file, so it is rejected before the
            // walk.
            if (string.IsNullOrEmpty(query))
            {
                return "Error: query must not be empty.";
            }

            var glob = string.IsNullOrWhiteSpace(filePattern) ? "*" : filePattern;
            var matches = new List<string>();
            var truncated = false;

            foreach (var file in EnumerateProjectFiles(rootPath))
            {
                // The inner break below only leaves the line loop of the current file. This check
                // at the next file is what stops the walk once the cap has been reached.
                if (matches.Count >= MaxSearchMatches)
                {
                    truncated = true;
                    break;
                }

                if (!System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(glob, Path.GetFileName(file), ignoreCase: true))
                {
                    continue;
                }

                FileInfo info;
                // A file whose FileInfo cannot be built is skipped rather than aborting the whole
                // search.
                try { info = new FileInfo(file); } catch { continue; }
                // Files over 1 MB are skipped, as are files LooksBinary flags. That includes files
                // it cannot open, because it reports those as binary.
                if (info.Length > MaxSearchableFileBytes || LooksBinary(file))
                {
                    continue;
                }

                string[] lines;
                // A read failure skips only this file, so one locked file does not end the search.
                try { lines = File.ReadAllLines(file); } catch { continue; }

                var rel = Path.GetRelativePath(rootPath, file);
                for (var i = 0; i < lines.Length; i++)
                {
                    if (lines[i].Contains(query, StringComparison.OrdinalIgnoreCase))
                    {
                        // For example, a 250-character trimmed line is cut to its first 200
                        // characters followed by "…".
                        var snippet = lines[i].Trim();
                        if (snippet.Length > MaxSnippetLength)
                        {
                            snippet = snippet[..MaxSnippetLength] + "…";
                        }
                        // The line number is shown 1-based, so index 0 prints as ":1:".
                        matches.Add($"{rel}:{i + 1}: {snippet}");
                        if (matches.Count >= MaxSearchMatches)
                        {
                            truncated = true;
                            break;
                        }
                    }
                }
            }

            if (matches.Count == 0)
            {
                return $"No matches for '{query}' under '{rootPath}'.";
            }

            var sb = new StringBuilder();
            foreach (var m in matches)
            {
                sb.AppendLine(m);
            }
            if (truncated)
            {
                sb.AppendLine($"... (stopped at {MaxSearchMatches} matches; narrow your query or filePattern)");
            }

            return sb.ToString().TrimEnd();
        }
        catch (Exception ex)
        {
            return $"Error searching text: {ex.Message}";
        }
    }

    /// <summary>
    /// Enumerates files under root, skipping excluded noise directories (and their contents).
    /// Lazy and memory-safe: traverses one directory at a time instead of materialising the
    /// whole tree, so large repositories do not spike memory.
    /// </summary>
    private static IEnumerable<string> EnumerateProjectFiles(string root)
    {
        // An explicit stack gives a depth-first walk without recursion, so deep trees cannot
        // overflow the call stack. The last subdirectory pushed is visited first.
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            IEnumerable<string> subDirs;
            // If the enumeration call fails, the directory is treated as having no subdirectories
            // and the walk continues.
            try { subDirs = Directory.EnumerateDirectories(dir); } catch { subDirs = Enumerable.Empty<string>(); }
            foreach (var sub in subDirs)
            {
                // Exclusion is by directory name at any depth. The root itself is never checked,
                // so searching inside a "bin" folder still works.
                if (!ExcludedDirs.Contains(Path.GetFileName(sub)))
                {
                    stack.Push(sub);
                }
            }

            IEnumerable<string> files;
            // A directory whose file enumeration call fails contributes no files, but its
            // already-pushed subdirectories are still walked.
            try { files = Directory.EnumerateFiles(dir); } catch { files = Enumerable.Empty<string>(); }
            foreach (var file in files)
            {
                // Because files are yielded lazily, a caller that breaks out of its loop stops the
                // walk there.
                yield return file;
            }
        }
    }

    /// <summary>Cheap binary heuristic: a NUL byte in the first chunk means binary.</summary>
    private static bool LooksBinary(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // Only the first 8192 bytes are inspected, so a NUL byte later in the file goes
            // unnoticed.
            var buffer = new byte[8192];
            var read = stream.Read(buffer, 0, buffer.Length);
            for (var i = 0; i < read; i++)
            {
                if (buffer[i] == 0)
                {
                    return true;
                }
            }
            return false;
        }
        catch
        {
            // Files that cannot be opened count as binary, which makes SearchText skip them.
            return true;
        }
    }
}
