using System.IO;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Establishes whether the tree a run analysed is one a defect can be traced back to.
///
/// <para>A widely-seen Standard Health report opened — truthfully, but uselessly — with
/// "0 `package.json` manifest(s) found." The condition is real: the configured
/// repository root pointed at a path that did not exist, so every finding produced against it
/// was ungrounded. But the report stated the symptom and not the circumstance, and so gave
/// the person reading it nothing to act on.</para>
///
/// <para>This is observation, not inference: every check reads the filesystem and nothing
/// else. The output is written to the same end as dependency drift or a stale native build
/// — a judgement that cannot be turned into a non-compliance Central view is reported as a
/// judgement, and kept where it cannot be mistaken for one.</para>
/// </summary>
public static class RepositoryPreflight
{
    /// <summary>
    /// Manifests considered in priority order. A single project rarely uses more than one,
    /// so the first match is both allocation-free and sufficient; the order roughly follows
    /// the ecosystems most commonly found in first-party source.
    /// </summary>
    private static readonly string[] Manifests =
    [
        "package.json", "pyproject.toml", "setup.py", "requirements.txt",
        "go.mod", "Cargo.toml", "pom.xml", "build.gradle", "build.gradle.kts",
        "Gemfile", "composer.json", "CMakeLists.txt", "Makefile",
        "*.sln", "*.slnx", "*.csproj", "*.fsproj", "mix.exs", "Package.swift", "pubspec.yaml",
    ];

    /// <summary>In the product's own vocabulary for a code repository.</summary>
    private const string RepositoryRootCheck = "Repository root";

    /// <summary>
    /// Runs every check, in the order a person reads them. A check that could not complete
    /// returns <see cref="PreflightOutcome.Unavailable"/> rather than throwing — a permissions
    /// problem on the tree must not turn a standard that can still be judged into one that
    /// cannot be rendered.
    /// </summary>
    public static List<PreflightCheck> Run(string? projectRootPath, string? gitCommit)
    {
        // The root check is always first, because the condition below reads checks[0].
        var checks = new List<PreflightCheck> { CheckRootResolves(projectRootPath) };

        // The content checks are meaningless against a root that does not resolve, and would
        // only repeat the one finding the reader needs to see first. Provenance is always reported.
        if (checks[0].Outcome == PreflightOutcome.Ok)
        {
            // The null-forgiving operator holds here: Ok is only returned for a root that is
            // non-blank and exists.
            checks.Add(CheckNotEmpty(projectRootPath!));
            checks.Add(CheckManifest(projectRootPath!));
        }

        // Runs even when the root failed, with a possibly null root, so the report always carries
        // a provenance line.
        checks.Add(CheckProvenance(projectRootPath, gitCommit));

        return checks;
    }

    // The wording below is a sentence about the standard's `context`, which is meant to be
    // read unchanged by a reviewer who did not operate the run. A bare exception message
    // ("Could not find file …") tells neither person why the run produced what it produced,
    // so every failure path passes through Describe.
    private static string Describe(Exception ex)
    {
        // Arm order matters: DirectoryNotFoundException derives from IOException, so it must come
        // before the IOException arm to get its own wording.
        return ex switch
        {
            UnauthorizedAccessException => "Access was denied while inspecting the analysed tree.",
            DirectoryNotFoundException => "A directory expected under the analysed tree was not found.",
            IOException => "The analysed tree could not be read (an I/O error occurred).",
            _ => $"The analysed tree could not be inspected ({ex.GetType().Name}).",
        };
    }

    private static PreflightCheck CheckRootResolves(string? root)
    {
        // A whitespace-only root is treated the same as a missing one.
        if (string.IsNullOrWhiteSpace(root))
        {
            return new PreflightCheck(RepositoryRootCheck, PreflightOutcome.Unavailable,
                "No project root was recorded for this run, so the analysed tree could not be inspected.");
        }

        // Separators are trimmed before taking the name: for `/work/app/` GetFileName alone yields
        // an empty string, after trimming `app`. A root of `/` still yields an empty name.
        try
        {
            // Only the final component is shown — the full path is operator detail, and one
            // that does not survive being moved between machines.
            return Directory.Exists(root)
                ? new PreflightCheck(RepositoryRootCheck, PreflightOutcome.Ok,
                    $"Resolved to `{Path.GetFileName(root.TrimEnd('/', '\\'))}`.")
                : new PreflightCheck(RepositoryRootCheck, PreflightOutcome.Invalid,
                    "The recorded project root does not exist.");
        }
        catch (Exception ex)
        {
            // Any failure here is Unavailable, never Invalid, because the root's existence was not
            // established either way.
            return new PreflightCheck(RepositoryRootCheck, PreflightOutcome.Unavailable, Describe(ex));
        }
    }

    private static PreflightCheck CheckNotEmpty(string root)
    {
        try
        {
            // Any stops at the first entry that is not `.git`. Hidden files count as content, so a
            // tree holding only `.gitignore` is not empty. The `.git` match ignores case.
            bool hasContent = Directory.EnumerateFileSystemEntries(root)
                .Any(e => !Path.GetFileName(e).Equals(".git", StringComparison.OrdinalIgnoreCase));

            return hasContent
                ? new PreflightCheck("Repository contents", PreflightOutcome.Ok, "The tree contains files.")
                : new PreflightCheck("Repository contents", PreflightOutcome.Invalid,
                    "The analysed tree is empty apart from git metadata — every finding produced against " +
                    "it is ungrounded. This usually means a failed or partial checkout.");
        }
        catch (Exception ex)
        {
            return new PreflightCheck("Repository contents", PreflightOutcome.Unavailable, Describe(ex));
        }
    }

    private static PreflightCheck CheckManifest(string root)
    {
        try
        {
            // The first manifest in array order wins. With both package.json and pyproject.toml
            // present, only package.json is reported.
            foreach (var m in Manifests)
            {
                // Wildcard entries need enumeration, and only the top level is searched. Among
                // several matching `*.csproj` files, the one named depends on filesystem
                // enumeration order.
                string? hit = m.Contains('*')
                    ? Directory.EnumerateFiles(root, m, SearchOption.TopDirectoryOnly).FirstOrDefault()
                    : File.Exists(Path.Combine(root, m)) ? Path.Combine(root, m) : null;

                if (hit != null)
                {
                    return new PreflightCheck("Project manifest", PreflightOutcome.Ok,
                        $"Found `{Path.GetFileName(hit)}`.");
                }
            }

            // Unavailable rather than Invalid, because a tree without a manifest is not treated as
            // defective.
            return new PreflightCheck("Project manifest", PreflightOutcome.Unavailable,
                "No recognised project manifest at the top level. This is not itself a defect — the tree " +
                "may be a monorepo, a documentation set, or a source export — but it means nori could not " +
                "confirm what kind of project was analysed.");
        }
        catch (Exception ex)
        {
            return new PreflightCheck("Project manifest", PreflightOutcome.Unavailable, Describe(ex));
        }
    }

    /// <summary>
    /// Source provenance is consulted last and read only from the `.git` directory — never by
    /// invoking git, which may be absent or behind a hook that runs arbitrary commands.
    ///
    /// <para><c>unknown</c> is what the run records both when the tree is not a git checkout
    /// and when the commit could not be captured; these are different conditions and read as
    /// such. A source export is never invalid — many highly-controlled environments cannot
    /// carry version-control metadata in.</para>
    /// </summary>
    private static PreflightCheck CheckProvenance(string? root, string? gitCommit)
    {
        // Only the literal `unknown` (any case) and blank values count as no commit. Any other
        // string is reported verbatim as the revision.
        if (!string.IsNullOrWhiteSpace(gitCommit) &&
            !string.Equals(gitCommit, "unknown", StringComparison.OrdinalIgnoreCase))
        {
            return new PreflightCheck("Source provenance", PreflightOutcome.Ok,
                $"Recorded at `{gitCommit}`.");
        }

        if (!IsInsideGitRepository(root))
        {
            return new PreflightCheck("Source provenance", PreflightOutcome.Unavailable,
                "The analysed tree is not a git checkout, so no revision can be recorded. This is expected " +
                "for a source export or an air-gapped deployment and is reported as unversioned source, " +
                "not as a defect.");
        }

        // Invalid only when a repository was found but no commit was recorded.
        return new PreflightCheck("Source provenance", PreflightOutcome.Invalid,
            "The analysed tree is a git repository but its commit could not be captured, so these findings " +
            "cannot be tied to a specific revision.");
    }

    private static bool IsInsideGitRepository(string? root)
    {
        // With no root, provenance falls through to the "not a git checkout" wording.
        if (string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        try
        {
            // `.git` may be a directory or, in a worktree/submodule, a file — both count.
            var dir = new DirectoryInfo(Path.GetFullPath(root));
            // Walks up to the filesystem root, so an analysed subdirectory of a checkout still
            // counts as inside it. The loop ends when Parent is null.
            while (dir != null)
            {
                var dotGit = Path.Combine(dir.FullName, ".git");
                if (Directory.Exists(dotGit) || File.Exists(dotGit))
                {
                    return true;
                }
                dir = dir.Parent;
            }
        }
        catch
        {
            // Indeterminate — leave the caller's wording intact rather than asserting certainty
            // in either direction from a failed probe.
        }

        // A failed probe also lands here, so CheckProvenance reports it as a non-git tree
        // (Unavailable).
        return false;
    }
}
