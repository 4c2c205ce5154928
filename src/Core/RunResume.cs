using Calsatix.Nori.Cli.Models;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// The rules behind resuming an analysis run, gathered in one place so every
/// invocation that continues a run applies the same rules.
///
/// Resume retires a whole class of bug: an interrupted run that kept the id it
/// was started with would otherwise be overwritten by the next run, wiping the
/// controls that had finished.
/// </summary>
public static class RunResume
{
  /// <summary>
  /// Whether finding this control's verdict still has to be paid for. A control
  /// is finished exactly when its verdict can be read back without running the
  /// host again. Everything else—never started, interrupted, or stopped with an
  /// error—is worked on again.
  /// </summary>
  public static bool NeedsEvaluation(AnalysisControlStatus status) =>
      status == AnalysisControlStatus.Pending ||
      status == AnalysisControlStatus.Executing ||
      status == AnalysisControlStatus.Error;

  /// <summary>
  /// Puts a finished run back into the state an interrupted one is in: the
  /// aggregate is no longer complete, so it has no result, no score and no
  /// coverage, while the controls it carried stay as they are—those that had
  /// already been assessed read back for free, and the rest are taken up where
  /// the run stopped.
  ///
  /// The git commit and branch, the model and the wiki mode are restamped with
  /// this invocation's values, and the resume is counted.
  /// </summary>
  public static void Reopen(
      AnalysisRunState prior,
      string gitCommit,
      string gitBranch,
      string model,
      string wikiMode,
      DateTimeOffset now)
  {
    // A reopened run reads as unfinished again. Any outcome, error or timestamp left from its last
    // pass would describe a run that is still being worked on.
    prior.Status = AnalysisRunStatus.InProgress;
    prior.ErrorMessage = null;
    prior.CompletedAt = null;
    prior.OverallScore = null;
    prior.PartialScore = null;
    prior.Coverage = null;
    // Cleared with the rest: an interruption's progress snapshot carries
    // whatever was true when it was taken, and a persisted true this run did
    // nothing to change would report the work as blocked on the very next poll.
    prior.WaitingForLimitReset = false;
    // The model and wiki mode are overwritten here, so ModelOrWikiModeChange has to run against
    // the prior values before Reopen is called. After it, they always match.
    prior.GitCommit = gitCommit;
    prior.GitBranch = gitBranch;
    prior.Model = model;
    prior.WikiMode = wikiMode;
    prior.ResumedAtUtc = now;
    // Each call counts one resume, so reopening the same state twice counts two.
    prior.ResumeCount++;
  }

  /// <summary>
  /// The control ordering a resumed run continues with, read back from what the
  /// run recorded rather than taken from this invocation's defaults: a status
  /// printed about a run must agree with the order it is doing its work in.
  ///
  /// A record that predates the field resumes in policy order, and one that
  /// carries a value this version no longer names resumes with the default
  /// ordering.
  /// </summary>
  public static ControlOrderingOptions RecordedOrdering(AnalysisRunState prior)
  {
    // A missing value means policy order with no priority categories. This is built explicitly
    // rather than taken from ControlOrderingOptions.Default.
    if (prior.ControlOrdering is null)
      return new ControlOrderingOptions(ControlOrderingMode.PolicyOrder, []);

    // A value this version no longer names—one written by a newer nori against
    // the same run directory, say—resumes in the default order rather than
    // failing the resume outright: finishing the run is the point.
    if (!Enum.TryParse(prior.ControlOrdering, out ControlOrderingMode mode)
        || !Enum.IsDefined(mode))
      return ControlOrderingOptions.Default;

    // Enum.TryParse alone also accepts a numeric string such as "7". Enum.IsDefined above rejects
    // one that names no member, so only a named mode reaches here. Missing categories become an
    // empty list.
    return new ControlOrderingOptions(
        mode, prior.PriorityCategories ?? []);
  }

  /// <summary>
  /// Turns a control back into one still to be worked on: its verdict is gone
  /// and it is pending again under the given control version.
  ///
  /// The tokens, cost, turns and estimates already spent on it are carried over,
  /// so what the run has spent on this control is not lost by rerunning it.
  /// </summary>
  public static ControlExecutionState ResetForRerun(
      ControlExecutionState prior,
      string controlVersion) => new()
      {
        Status = AnalysisControlStatus.Pending,
        ControlVersion = controlVersion,
        // Pending is not "never attempted" by its own definition: the shape is
        // also what any attempt the run died inside leaves behind.
        UnassessedReason = ControlUnassessedReason.NeverStarted,
        PromptTokens = prior.PromptTokens,
        CompletionTokens = prior.CompletionTokens,
        CacheReadTokens = prior.CacheReadTokens,
        CacheCreationTokens = prior.CacheCreationTokens,
        CostUsd = prior.CostUsd,
        NumTurns = prior.NumTurns,
        EstimatedPromptTokens = prior.EstimatedPromptTokens,
        EstimatedCompletionTokens = prior.EstimatedCompletionTokens,
      };

  /// <summary>
  /// The reason a resume would change what the run means, or <c>null</c> when it
  /// would not. A run is a frozen comparison point: model and wiki mode are part
  /// of what lets it be one, and a finding credited to a model that did not
  /// produce it is a finding in name only.
  /// </summary>
  public static string? ModelOrWikiModeChange(
      AnalysisRunState prior,
      string model,
      string wikiMode)
  {
    // A blank recorded model skips the check, so a record without one resumes under any model.
    // Otherwise "Sonnet" and "sonnet" count as the same model.
    if (!string.IsNullOrWhiteSpace(prior.Model)
        && !string.Equals(prior.Model, model, StringComparison.OrdinalIgnoreCase))
      return $"This run was started with the model {prior.Model} and the project now uses {model}, so it was not " +
             "resumed: its earlier results would be credited to a model that did not produce them. Switch the " +
             "project back to that model to resume it, or start a new run.";

    // This is reached only when the model matched, so at most one reason is ever returned, and a
    // model change is reported first.
    if (!string.IsNullOrWhiteSpace(prior.WikiMode)
        && !string.Equals(prior.WikiMode, wikiMode, StringComparison.OrdinalIgnoreCase))
      return $"This run was started with the wiki mode {prior.WikiMode} and the project now uses {wikiMode}, so it " +
             "was not resumed: its earlier results were reached with a different wiki. Switch the setting back to " +
             "resume it, or start a new run.";

    return null;
  }

  /// <summary>
  /// The controls a run requested or recorded that the project's policy no
  /// longer declares, without duplicates and in order, compared case-insensitively.
  /// </summary>
  public static List<string> ControlsNoLongerDeclared(
      AnalysisRunState prior,
      IEnumerable<string> declaredControlIds)
  {
    // Blank declared ids are dropped, and membership ignores case.
    var declared = new HashSet<string>(
        declaredControlIds.Where(id => !string.IsNullOrWhiteSpace(id)),
        StringComparer.OrdinalIgnoreCase);

    // Requested ids and recorded control keys are both checked. Distinct keeps the first spelling
    // met, so "AC-1" and "ac-1" appear once, and the sort makes the list stable between calls.
    return [.. prior.RequestedControlIds.Concat(prior.Controls.Keys)
        .Where(id => !string.IsNullOrWhiteSpace(id) && !declared.Contains(id))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)];
  }

  /// <summary>
  /// The part of such a refusal that names the controls—shared by the error and
  /// the confirmation, so the operator reads the same sentence in both.
  /// </summary>
  public static string DescribeControlsNoLongerDeclared(
      IReadOnlyList<string> controlIds)
  {
    // At most five ids are named. With seven ids the text reads "a, b, c, d, e and 2 more".
    var listed = string.Join(", ", controlIds.Take(5))
        + (controlIds.Count > 5 ? $" and {controlIds.Count - 5} more" : "");

    return $"The project's policy no longer contains {listed}, which this run includes, so it was not resumed: it " +
           "could not be finished against the policy it was started with. Its results so far stay as they are; start " +
           "a new run to analyse the policy as it is now.";
  }

  /// <summary>
  /// The outcome of a control that has already been scored, as the report reads
  /// it: its score, its gate, how many active failures and warnings it holds,
  /// how many scope disputes were raised, and the findings. The reading is
  /// reconstituted from what is on disk rather than taken from a fresh evaluation.
  /// </summary>
  public static ControlVerdict VerdictFromSnapshot(ControlFindingsFile snapshot) => new()
  {
        Score = snapshot.Score,
        GateOutcome = ControlOutcomeResolver.GateStatus(snapshot),
        GateReason = ControlOutcomeResolver.GateReason(snapshot),
        FailureCount = snapshot.Findings.Count(f =>
            ControlOutcomeResolver.IsActive(f) && f.Severity == "Failure"),
        WarningCount = snapshot.Findings.Count(f =>
            ControlOutcomeResolver.IsActive(f) && f.Severity == "Warning"),
        ScopeDisputeCount = ControlOutcomeResolver.ScopeDisputeCount(snapshot),
        Findings = snapshot.Findings,
        MarkdownContent = snapshot.MarkdownReport,
        // Carried over rather than re-derived on every later write.
        NarrativeIsHostAuthored = snapshot.NarrativeIsHostAuthored,
    };
}
