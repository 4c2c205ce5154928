using Calsatix.Nori.Cli.Models;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Determines which units of work a resumed run still owes. Each returned ID gets
/// re-executed on resume.
/// </summary>
public static class ResumeCompleteness
{
    /// <summary>
    /// Requested control IDs whose recorded status is Error. Controls absent from the run
    /// state are not included.
    /// </summary>
    public static List<string> IncompleteControls(AnalysisRunState runState, IEnumerable<string> requested)
        => requested
            .Where(id => runState.Controls.TryGetValue(id, out var existing) &&
                         existing.Status == AnalysisControlStatus.Error)
            .ToList();

    /// <summary>
    /// Requested topic IDs whose recorded status is Failed. Topics absent from the run
    /// state are not included.
    /// </summary>
    public static List<string> IncompleteTopics(WikiRunState runState, IEnumerable<string> requested)
        => requested
            .Where(id => runState.Topics.TryGetValue(id, out var existing) &&
                         existing.Status == WikiTopicStatus.Failed)
            .ToList();

    /// <summary>
    /// Requested document IDs whose recorded status is Failed. IDs missing from Documents are
    /// skipped, so a document never started is not returned here. The order and any duplicates in
    /// requested are kept as given.
    /// </summary>
    public static List<string> IncompleteDocuments(DocIndexRunState runState, IEnumerable<string> requested)
        => requested
            .Where(id => runState.Documents.TryGetValue(id, out var existing) &&
                         existing.Status == DocStatus.Failed)
            .ToList();
}
