using System.Security.Cryptography;
using System.Text;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// What the analysed source tree was, as something a later run can compare.
///
/// A finding is a verdict about a piece of code, so a result is only as good as
/// the code that was there. This digest records whether the tree was unchanged
/// between two analyses of it: it covers each reachable file's relative path,
/// size and last write time, which is what "the same source on disk" means
/// operationally.
///
/// It is not proof that a specific verdict was wrong—judging that needs the
/// file's bytes.
/// </summary>
public static class SourceTreeDigest
{
  /// <summary>
  /// Bounds the work on a tree that is not what it appears to be. A real project's
  /// reachable files are a few hundred to a few thousand; the ceiling answers for
  /// a root that turned out to be a whole filesystem.
  /// </summary>
  private const int FileLimit = 250_000;

  /// <summary>
  /// Directory names that are never walked: version control, editor state,
  /// dependency trees and tool caches.
  /// </summary>
  private static readonly HashSet<string> ExcludedDirectories = new(StringComparer.OrdinalIgnoreCase)
  {
    ".git", ".svn", ".hg", ".vs", ".vscode", ".idea", ".gradle", "node_modules", "venv", ".venv",
    "__pycache__", ".pytest_cache", ".mypy_cache", ".next", ".nuxt", ".svelte-kit", ".angular", ".turbo",
    ".parcel-cache", ".dart_tool", ".terraform", ".tox", ".nox",
  };

  /// <summary>
  /// How paths are compared: case-insensitively on Windows, exactly elsewhere.
  /// </summary>
  private static readonly StringComparison PathComparison =
      OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

  /// <summary>
  /// The digest, or an empty string when the tree cannot be read at all.
  ///
  /// Nori's own data directory is not walked when it lies inside the tree, so
  /// files it writes while the run waits do not change the identity of what was
  /// analysed.
  /// </summary>
  public static string Compute(string root, string? dataDirectory = null) =>
      ComputeDetailed(root, dataDirectory).Digest;

  /// <summary>
  /// The root a project's tree is digested from, configured or the
  /// working directory. Kept here because the rule is shared between the
  /// code that writes records and the commands that check a run later: a run
  /// analysed the working directory when the project names no path.
  /// </summary>
  public static string ResolveRoot(string? configuredRoot) =>
      !string.IsNullOrWhiteSpace(configuredRoot)
          ? configuredRoot
          : Environment.CurrentDirectory;

  /// <summary>
  /// Every failure path returns an empty Digest. Root is the resolved path once resolution got that
  /// far, and FileCount is how many entries were collected before the walk stopped.
  /// </summary>
  public static SourceTreeDigestResult ComputeDetailed(string root, string? dataDirectory = null)
  {
    if (string.IsNullOrWhiteSpace(root))
      return new SourceTreeDigestResult(string.Empty, string.Empty, 0);

    // Starts empty so the catch can still return a Root when Path.GetFullPath itself throws.
    var fullRoot = string.Empty;
    var entries = new List<string>();

    try
    {
      fullRoot = Path.GetFullPath(root);
      if (!Directory.Exists(fullRoot))
        return new SourceTreeDigestResult(string.Empty, fullRoot, 0);

      // Nori's own state, as configured, excluded only when it lies inside the tree.
      string? excludedData = null;
      if (!string.IsNullOrWhiteSpace(dataDirectory))
      {
        // A relative data directory is taken against the tree root, not the working directory:
        // ".nori-data" with root "/src/app" becomes "/src/app/.nori-data".
        var fullData = Path.IsPathRooted(dataDirectory)
            ? Path.GetFullPath(dataDirectory)
            : Path.GetFullPath(Path.Combine(fullRoot, dataDirectory));
        // The tree itself is not excluded: a data directory that is the root
        // must not stop the root being digested at all.
        if (IsStrictlyUnder(fullData, fullRoot))
          excludedData = Path.TrimEndingDirectorySeparator(fullData);
      }

      // A walk cut off at the file limit gives no digest, because a digest of part of the tree
      // would not identify it. The count still shows how far the walk got.
      if (!Collect(new DirectoryInfo(fullRoot), fullRoot, entries, excludedData))
        return new SourceTreeDigestResult(string.Empty, fullRoot, entries.Count);

      // A tree with nothing readable is not a tree that was analysed. An empty
      // string already means "unknown" to every consumer, which cannot be
      // mistaken for a tree whose code changed.
      if (entries.Count == 0)
        return new SourceTreeDigestResult(string.Empty, fullRoot, 0);

      // Enumeration order is not fixed by the filesystem. The ordinal sort makes the same tree
      // give the same text, and so the same hash, on every run and machine.
      entries.Sort(StringComparer.Ordinal);
      using var sha = SHA256.Create();
      // Entries are joined by '\n' and their fields by '\0', which cannot occur in a path. The
      // result is 64 lowercase hex characters, and Matches ignores case anyway.
      var digest = Convert.ToHexString(
          sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join('\n', entries)))).ToLowerInvariant();
      return new SourceTreeDigestResult(digest, fullRoot, entries.Count);
    }
    catch
    {
      // The absence of a digest must not fail a run: it is evidence *about* the
      // run, and a run that could not complete one is still worth reading.
      return new SourceTreeDigestResult(string.Empty, fullRoot, 0);
    }
  }

  /// <summary>
  /// The appended separator keeps "/src/app2" from counting as under "/src/app". The root is never
  /// strictly under itself.
  /// </summary>
  private static bool IsStrictlyUnder(string candidate, string root)
  {
    var prefix = root.EndsWith(Path.DirectorySeparatorChar) || root.EndsWith(Path.AltDirectorySeparatorChar)
        ? root
        : root + Path.DirectorySeparatorChar;
    return candidate.StartsWith(prefix, PathComparison);
  }

  /// <summary>
  /// Whether two recorded digests are both known and the same.
  /// </summary>
  public static bool Matches(string? a, string? b) =>
      !string.IsNullOrWhiteSpace(a)
      && !string.IsNullOrWhiteSpace(b)
      && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// <see cref="ExcludedDirectories"/> answers for names that mean the same thing
  /// almost anywhere. Build output directories are not that: <c>bin</c> and
  /// <c>obj</c> hold no source when a build tool made them, and a .NET build
  /// rewrites files inside <c>obj</c> per platform—but a repository may also keep
  /// its source in a directory of that name. So the name alone does not decide,
  /// and what it is a build artifact of is read from the files next to it.
  /// </summary>
  private static readonly Dictionary<string, string[]> GeneratedDirectories =
      new(StringComparer.FromComparison(PathComparison))
      {
        // The .NET toolchain: the name is sound once a project or solution
        // file sits beside it.
        ["bin"] = [".csproj", ".fsproj", ".vbproj", ".sln", ".slnx"],
        ["obj"] = [".csproj", ".fsproj", ".vbproj", ".sln", ".slnx"],
        // Maven, Cargo and sbt build into target; Gradle builds into build.
        ["target"] = ["pom.xml", "Cargo.toml", "build.sbt"],
        ["build"] = ["build.gradle", "build.gradle.kts", "settings.gradle", "settings.gradle.kts"],
      };

  /// <summary>
  /// True when the directory is one a build tool generates inside the tree: its
  /// own name, with a project or build file beside it.
  /// </summary>
  private static bool IsGeneratedOutput(string name, HashSet<string> siblingMarkers) =>
      GeneratedDirectories.TryGetValue(name, out var markers)
      && markers.Any(siblingMarkers.Contains);

  /// <summary>
  /// Adds an entry for every regular file under <paramref name="dir"/>, and
  /// returns false once the file limit is reached.
  /// </summary>
  private static bool Collect(
      DirectoryInfo dir,
      string root,
      List<string> entries,
      string? excludedData)
  {
    // A build artifact is recognised by what it is built from, so the
    // directory's file names and extensions are gathered as it is walked.
    var siblingMarkers = new HashSet<string>(StringComparer.FromComparison(PathComparison));

    // All files are enumerated before any subdirectory, so every sibling marker is known before
    // IsGeneratedOutput judges a subdirectory.
    foreach (var file in dir.EnumerateFiles())
    {
      siblingMarkers.Add(file.Name);
      if (file.Extension.Length > 0) siblingMarkers.Add(file.Extension);

      // The limit is checked before adding, so entries never exceeds FileLimit. A tree of exactly
      // FileLimit files still digests.
      if (entries.Count >= FileLimit)
        return false;

      // Links are skipped here and for directories below. A link cannot pull in files from outside
      // the tree or make the walk loop.
      if (file.LinkTarget is not null)
        continue;

      // Separators are normalised to '/' so an entry's path text does not depend on the platform's
      // separator.
      var relative = Path.GetRelativePath(root, file.FullName).Replace('\\', '/');
      // UTC ticks, so a change of local time zone does not change the digest.
      entries.Add($"{relative}\0{file.Length}\0{file.LastWriteTimeUtc.Ticks}");
    }

    foreach (var sub in dir.EnumerateDirectories())
    {
      if (sub.LinkTarget is not null
          || ExcludedDirectories.Contains(sub.Name)
          || IsGeneratedOutput(sub.Name, siblingMarkers))
        continue;

      // Only the root's own workspace directories are skipped. Excluding
      // `.nori` anywhere else would carve a user's own directory of that name
      // out of every digest.
      if (dir.FullName.Equals(root, PathComparison) && sub.Name.StartsWith(".nori", StringComparison.OrdinalIgnoreCase))
        continue;

      // Compared with the trimmed form, because DirectoryInfo.FullName of a subdirectory carries
      // no trailing separator.
      if (excludedData is not null && sub.FullName.Equals(excludedData, PathComparison))
        continue;

      if (!Collect(sub, root, entries, excludedData))
        return false;
    }

    return true;
  }
}

public sealed record SourceTreeDigestResult(string Digest, string Root, int FileCount);
