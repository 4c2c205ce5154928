namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// The prompt rule that keeps an agent out of nori's own data directory: nori's findings,
/// wikis and run records are not the project's source and must never be read as evidence.
/// </summary>
public static class DataDirectoryGuard
{
    /// <param name="allowPipelineWrites">
    /// nori itself writes its results there while the agent runs; the agent is told so, and that
    /// those writes are not its to make.
    /// </param>
    /// <param name="inspectionTask">The agent is judging the project (evidence language applies).</param>
    public static string BuildPromptGuard(
        string projectPath, string dataDirectory, bool allowPipelineWrites = false, bool inspectionTask = true)
    {
        // With no data directory configured, no rule is added and the prompt is unchanged.
        if (string.IsNullOrWhiteSpace(dataDirectory))
            return string.Empty;

        // Relative to the current directory, as LocalFileWriter writes it.
        var fullData = Path.GetFullPath(dataDirectory);
        var fullProject = string.IsNullOrWhiteSpace(projectPath) ? string.Empty : Path.GetFullPath(projectPath);
        // A separator is appended so a sibling such as "proj2" is not read as inside "proj". The
        // comparison is ordinal, so a case difference reads as outside. A data directory equal to
        // the project root is not "inside".
        var inside = fullProject.Length > 0
            && fullData.StartsWith(fullProject.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal);

        // The leading blank lines set the rule apart from the prompt text it is appended to.
        var guard = "\n\nDATA DIRECTORY — HARD RULE: `" + fullData + "` is nori's own data directory" +
                    (inside ? " inside the project directory" : string.Empty) +
                    ". It holds nori's generated wikis, findings and run records, not the project's source. " +
                    "Do NOT read, search or cite anything under it.";
        // Non-inspection tasks get the rule without the evidence sentence.
        if (inspectionTask)
            guard += " Nothing in it is evidence for or against any finding or objective.";
        if (allowPipelineWrites)
            guard += " nori writes its own results there while you work; those writes are nori's, never yours: do not create or change any file.";
        return guard;
    }
}
