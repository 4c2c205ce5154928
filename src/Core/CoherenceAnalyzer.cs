using Calsatix.Nori.Cli.Models;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Assesses whether a run's output can be trusted enough to act on, and does so from evidence the
/// analysis pipeline does not produce.
/// </summary>
/// <remarks>
/// This layer looks at agreement between controls, at whether the repository the run was asked
/// to examine is the one that was examined, and at whether the recorded outcome of a run could
/// have produced what it claims.
///
/// <para>
/// The output is a release-readiness judgement: Blocked, Draft, or Released. It is advisory and
/// host-rendered, and not a pipeline gate.
/// </para>
/// </remarks>
public static class CoherenceAnalyzer
{
    /// <summary>
    /// Assesses a run's trustworthiness.
    /// </summary>
    /// <param name="findings">
    /// Every control's findings file, including executed-but-unassessed records. A file claims a
    /// settled assessment only when its <see cref="ControlFindingsFile.NotEvaluatedReason"/> is
    /// null.
    /// </param>
    /// <param name="runState">
    /// The run's recorded outcome. Null when the run's state file is missing or unreadable — which
    /// is not evidence the run completed, so it is recorded as an advisory limitation rather than
    /// read as a pass.
    /// </param>
    /// <param name="coverage">The run's coverage figures.</param>
    /// <param name="projectRootPath">The analyzed repository's root.</param>
    /// <param name="evaluatedAt">When this assessment is made. Caller-supplied so tests are deterministic.</param>
    /// <param name="policyRecordIntact">
    /// Whether the run's policy record verified against its manifest. False when the record is
    /// absent or has been altered — the control definitions described here then cannot be confirmed
    /// to be the ones that were evaluated.
    /// </param>
    /// <param name="manifestDiscrepancies">
    /// Each control whose findings file does not match what this run recorded about it, judged
    /// against the manifest.
    /// </param>
    /// <param name="headScopeMismatch">
    /// The controls whose findings file came from a different classification than the one now
    /// recorded for the project.
    /// </param>
    public static CoherenceReport Analyze(
        List<ControlFindingsFile> findings,
        AnalysisRunState? runState,
        RunCoverage coverage,
        string projectRootPath,
        DateTimeOffset evaluatedAt,
        bool policyRecordIntact = true,
        IReadOnlyList<ManifestDiscrepancy>? manifestDiscrepancies = null,
        IReadOnlyList<string>? headScopeMismatch = null)
    {
        // Blockers and advisories accumulate through the checks below. The state is derived from
        // them last.
        var report = new CoherenceReport { EvaluatedAt = evaluatedAt };

        // The preflight checks the worktree against the resolved commit. Invalid outcomes block,
        // Unavailable ones advise, and any other outcome adds nothing.
        report.Preflight = RepositoryPreflight.Run(
            projectRootPath,
            ResolveGitCommit(runState, findings));

        foreach (var check in report.Preflight)
        {
            if (check.Outcome == PreflightOutcome.Invalid)
                report.Blockers.Add($"{check.Name}: {check.Detail}");
            else if (check.Outcome == PreflightOutcome.Unavailable)
                report.Advisories.Add($"{check.Name}: {check.Detail}");
        }

        // Each issue list is built separately. The file and scope lists cap themselves at 20,
        // while the integrity and head-scope lists are not capped.
        report.Issues = FindContradictions(findings, projectRootPath)
            .Concat(FindScopeContradictions(findings))
            .Concat(ToIntegrityIssues(manifestDiscrepancies ?? Array.Empty<ManifestDiscrepancy>()))
            .Concat(ToHeadScopeIssues(headScopeMismatch ?? Array.Empty<string>()))
            .ToList();

        // Host-validated issues block. Issues that rest on the model's own output only advise.
        foreach (var issue in report.Issues)
        {
            if (issue.HostValidated)
                report.Blockers.Add(issue.Summary);
            else
                report.Advisories.Add(issue.Summary);
        }

        // Every status other than Completed blocks. Statuses other than Failed and Error are
        // worded as still in progress.
        if (runState is not null && runState.Status != AnalysisRunStatus.Completed)
        {
            report.Blockers.Add(runState.Status switch
            {
                AnalysisRunStatus.Failed => "The analysis run failed.",
                AnalysisRunStatus.Error => "The analysis run ended in an error state.",
                _ => "The analysis run never completed — it is still recorded as in progress, " +
                     "so nothing in this document is a settled result.",
            });
        }

        // A missing run state also skips the status check above and the snapshot check below.
        if (runState is null)
        {
            // A missing run state is treated as a limitation, not as success: nothing guarantees the
            // run finished, so this run cannot be called released.
            report.Advisories.Add(
                "This report was generated without a run manifest, so nori cannot confirm that every " +
                "control it set out to evaluate produced a result. Its coverage figures are unverified.");
        }

        // An absent or unreadable policy record is treated as a limitation, not as success: the
        // control definitions cannot then be confirmed to be the ones that were evaluated.
        if (!policyRecordIntact)
        {
            // Because of the else, the missing-snapshot advisory is considered only when the
            // policy record is intact.
            report.Blockers.Add(
                "The policy record for this run is missing or failed its integrity check, so the " +
                "control definitions described here cannot be confirmed to be the ones that were " +
                "evaluated.");
        }
        else if (runState is not null && string.IsNullOrEmpty(runState.PolicySnapshotSha256))
        {
            report.Advisories.Add(
                "This run recorded no policy snapshot, so control definitions were reconstructed " +
                "from the live policy service and may not match what was evaluated.");
        }

        if (coverage.ExecutionErrorCount > 0)
            report.Blockers.Add(
                $"{coverage.ExecutionErrorCount} control(s) failed to execute and were never assessed.");

        // Held controls count here, so a run that held every control is not blocked by this check.
        // Instead it gets one of the advisories below. Only 0 evaluated, 0 scope-held and 0
        // integrity-held blocks.
        if (coverage.EvaluatedCount + coverage.ScopeHeldCount + coverage.IntegrityHeldCount == 0)
            report.Blockers.Add("No control was evaluated, so this document asserts nothing about compliance.");

        // The held-back advisories appear only when nothing was evaluated. Alongside evaluated
        // controls, held ones are not mentioned here.
        if (coverage.EvaluatedCount == 0 && coverage.ScopeHeldCount > 0)
        {
            report.Advisories.Add(
                $"{coverage.ScopeHeldCount} control(s) in this run were held back because their objectives " +
                "dispute this project's recorded classification. Nothing here is a settled result " +
                "until the classification is re-confirmed.");
        }

        if (coverage.EvaluatedCount == 0 && coverage.IntegrityHeldCount > 0)
        {
            report.Advisories.Add(
                $"{coverage.IntegrityHeldCount} control(s) in this run were held back because their stored " +
                "results do not match what this run recorded. Nothing here is a settled result " +
                "until the analysis is re-run.");
        }

        // With zero evaluated, the blocker and held-back notes above already describe the gap, so
        // this advisory needs at least one evaluated control.
        if (!coverage.IsComplete && coverage.EvaluatedCount > 0)
        {
            report.Advisories.Add(
                $"{coverage.UnassessableCount} applicable control(s) could not be assessed.");
        }

        if (coverage.NotApplicableRateIsAnomalous)
        {
            report.Advisories.Add(
                $"{coverage.NotApplicableCount} of {coverage.RequestedCount} controls were gated as not applicable — " +
                "verify the risk classification before relying on the applicable-coverage figure.");
        }

        // This must stay after every addition, or late blockers and advisories would not affect
        // the state.
        report.State = DeriveState(report);
        return report;
    }

    /// <summary>
    /// Maps blockers and advisories to a release state.
    /// </summary>
    /// <remarks>
    /// A three-valued machine state, not a legal classification.
    /// </remarks>
    public static ReleaseState DeriveState(CoherenceReport report)
    {
        // Any blocker means Blocked whatever the advisories say. Released requires both lists to
        // be empty.
        if (report.Blockers.Count > 0)
            return ReleaseState.Blocked;
        if (report.Advisories.Count > 0)
            return ReleaseState.Draft;
        return ReleaseState.Released;
    }

    /// <summary>
    /// The commit to verify against the worktree, taken from the run state's recorded commit or
    /// read back out of the findings files the run wrote.
    /// </summary>
    /// <remarks>
    /// A commit from the findings is used only when every file that records one agrees —
    /// disagreement means some controls were evaluated at a different commit than others, which
    /// no single value can describe.
    /// </remarks>
    static string? ResolveGitCommit(AnalysisRunState? runState, List<ControlFindingsFile> findings)
    {
        // The run state's commit takes precedence over anything in the findings.
        if (!string.IsNullOrWhiteSpace(runState?.GitCommit))
            return runState.GitCommit;

        // Two distinct values are enough to tell agreement from disagreement. Case is ignored, so
        // {a1, A1, blank} gives a1 while {a1, b2} gives null.
        var fromFindings = (findings ?? new List<ControlFindingsFile>())
            .Select(f => f.GitCommit)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(2)
            .ToList();

        return fromFindings.Count == 1 ? fromFindings[0] : null;
    }

    /// <summary>
    /// Resolves a cited file to a project-relative, separator-normalized form so the same file
    /// cited two ways collapses to one key.
    /// </summary>
    static string Canonicalize(string file, string projectRootPath)
    {
        // Backslashes become forward slashes first, so 'src\a.cs' and 'src/a.cs' meet even when
        // there is no usable root.
        var normalized = file.Replace('\\', '/').Trim();

        if (string.IsNullOrWhiteSpace(projectRootPath) || !Directory.Exists(projectRootPath))
            return normalized;

        try
        {
            // Relative citations resolve against the root. The appended separator stops root
            // '/proj' from matching '/project/x'. The prefix test ignores case on every OS.
            var root = Path.GetFullPath(projectRootPath);
            var full = Path.IsPathRooted(file)
                ? Path.GetFullPath(file)
                : Path.GetFullPath(Path.Combine(root, file));

            var rootWithSep = root.EndsWith('/') || root.EndsWith('\\')
                ? root
                : root + Path.DirectorySeparatorChar;

            if (full.Equals(root, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
            {
                // TrimStart covers roots with and without a trailing separator. For example, root
                // 'C:\proj' and file 'C:/proj/src/a.cs' give 'src/a.cs', and the root itself gives
                // ''. Paths outside the root keep the slash-normalized raw form.
                normalized = full.Substring(root.Length)
                    .TrimStart('/', '\\')
                    .Replace('\\', '/');
            }
        }
        catch
        {
            // An unparseable path keeps its raw form rather than aborting the assessment.
        }

        return normalized;
    }

    /// <summary>
    /// First two underscore-separated segments of a control identifier — the regulatory article the
    /// control derives from, which is what sub-assessments of one article share.
    /// </summary>
    internal static string ArticleStem(string controlId)
    {
        // Null reads as empty. For example, 'art_9_2_b' gives 'art_9', empty segments are dropped
        // so 'art__9_x' also gives 'art_9', and an id with fewer than two segments is returned
        // whole, trimmed.
        var id = (controlId ?? string.Empty).Trim();
        var segs = id.Split('_', StringSplitOptions.RemoveEmptyEntries);
        return segs.Length >= 2 ? $"{segs[0]}_{segs[1]}" : id;
    }

    static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    static bool ScopeIsAssessable(ControlFindingsFile f)
    {
        // Only a schema with the scope fields carries a scope determination at all.
        if (!ControlFindingsSchema.CarriesObjectiveScope(f)) return false;

        // A file that never evaluated (execution error, invalid output) makes no determination.
        if (f.NotEvaluatedReason != null) return false;

        // A gated control never ran the model, so it has no determination either.
        if (ControlOutcomeResolver.GateStatus(f).HasValue) return false;

        // ScopeGiven is nullable, and only an explicit true makes a file assessable.
        return f.ScopeGiven == true;
    }

    /// <summary>
    /// A current-state report describes the project's recorded determination, so a control whose
    /// findings came from another one is reported as an advisory.
    /// </summary>
    static List<CoherenceIssue> ToHeadScopeIssues(IReadOnlyList<string> controls)
    {
        // An empty list adds nothing. Otherwise one advisory covers every listed control.
        if (controls.Count == 0)
            return new List<CoherenceIssue>();

        return new()
        {
            new CoherenceIssue(
                Kind: "HeadScopeProvenance",
                Summary: $"{controls.Count} control(s) in this current-state report were evaluated under a " +
                         "different classification than the one now recorded for this project, so this " +
                         "document describes a determination its findings were not produced under. Re-run " +
                         "the analysis to bring them into line.",
                HostValidated: false,
                Controls: controls),
        };
    }

    /// <summary>
    /// Converts manifest discrepancies into host-validated issues.
    ///
    /// <para>
    /// Scope-snapshot discrepancies are kept distinct from other manifest discrepancies, so the
    /// two kinds of failure can be told apart.
    /// </para>
    /// </summary>
    static List<CoherenceIssue> ToIntegrityIssues(IReadOnlyList<ManifestDiscrepancy> discrepancies)
        => discrepancies
            .Select(d =>
            {
                // Fingerprint, scope-given and schema-floor discrepancies are reported as snapshot
                // integrity. Every integrity issue is host-validated, so each one blocks.
                var kind = d.Kind is ManifestDiscrepancyKind.ScopeFingerprintClaim
                                  or ManifestDiscrepancyKind.ScopeGivenClaim
                                  or ManifestDiscrepancyKind.SchemaFloor
                    ? "ScopeSnapshotIntegrity"
                    : "ManifestIntegrity";

                // The id is sanitized before it goes into the code span, while Controls keeps the
                // raw id.
                return new CoherenceIssue(
                    Kind: kind,
                    Summary: $"`{FindingLocationNormalizer.SanitizeFreeText(d.ControlId)}`: {d.Detail}. The findings " +
                             "file does not describe the evaluation this run performed.",
                    HostValidated: true,
                    Controls: new[] { d.ControlId });
            })
            .ToList();

    static List<CoherenceIssue> FindScopeContradictions(List<ControlFindingsFile> findings)
    {
        var issues = new List<CoherenceIssue>();

        // Only assessable files take part in the self and stem checks. When there are none, the
        // mixed-provenance check below is skipped too, even though it reads a wider set.
        var assessed = findings.Where(ScopeIsAssessable).ToList();
        if (assessed.Count == 0)
            return issues;

        // One control contradicting itself. A control is one regulatory determination, so an
        // objective cannot both accept and dispute the target. This check counts objectives rather
        // than acting on the control's settled verdict.
        foreach (var f in assessed)
        {
            // For example, 2 agreeing and 1 disputing objective in one control make one
            // self-contradiction.
            var agree = CountObjectives(f, RecordedScopeRelation.Agrees);
            var dispute = CountObjectives(f, RecordedScopeRelation.Disputes);
            if (agree > 0 && dispute > 0)
            {
                issues.Add(new CoherenceIssue(
                    Kind: "ScopeSelfContradiction",
                    Summary:
                        $"`{FindingLocationNormalizer.SanitizeFreeText(f.ControlId)}` reaches opposite conclusions " +
                        $"about whether this project is within the regulation's scope: {agree} objective(s) " +
                        $"accept the recorded classification while {dispute} dispute it. Both cannot be true " +
                        "of the same project.",
                    HostValidated: false,
                    Controls: new[] { f.ControlId }));
            }
        }

        // This set is wider than 'assessed': any evaluated, ungated file counts, whatever its
        // schema or ScopeGiven.
        var evaluated = findings
            .Where(f => f.NotEvaluatedReason == null && ControlOutcomeResolver.GateStatus(f) == null)
            .ToList();

        // Every blank fingerprint maps to one NUL-prefixed marker, which a real fingerprint is not
        // expected to equal. So {f1, f1, blank} counts as two determinations.
        var fingerprints = evaluated
            .Select(f => string.IsNullOrWhiteSpace(f.ScopeFingerprint) ? "\0unknown" : f.ScopeFingerprint!)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        if (fingerprints.Count > 1)
        {
            issues.Add(new CoherenceIssue(
                Kind: "MixedScopeProvenance",
                Summary:
                    $"This report combines controls evaluated under {fingerprints.Count} different scope " +
                    "determinations. Their conclusions are not directly comparable, and controls from " +
                    "different determinations are not checked against each other for contradictions.",
                HostValidated: false,
                Controls: evaluated.Select(f => f.ControlId).Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList()));
        }

        // Across controls: controls that share an article stem interpret the same regulatory text,
        // so one cannot conclude the regulation reaches the project while another concludes it does
        // not. Scoped to one determination's fingerprint — controls are compared only against ones
        // built on the same scope facts.
        foreach (var byFingerprint in assessed
                     .Where(f => !string.IsNullOrWhiteSpace(f.ScopeFingerprint))
                     .GroupBy(f => f.ScopeFingerprint!, StringComparer.Ordinal))
        foreach (var byStem in byFingerprint
                     .GroupBy(f => ArticleStem(f.ControlId), StringComparer.OrdinalIgnoreCase))
        {
            var agreeing = byStem.Where(f => CountObjectives(f, RecordedScopeRelation.Agrees) > 0).ToList();
            var disputing = byStem.Where(f => CountObjectives(f, RecordedScopeRelation.Disputes) > 0).ToList();

            // The stem needs an agreeing and a disputing control with different ids. A control
            // that contradicts only itself is already reported above.
            if (agreeing.SelectMany(a => disputing.Where(d =>
                    !string.Equals(a.ControlId, d.ControlId, PathComparison))).Count() == 0)
                continue;

            // Every agreeing and disputing control in the stem is named, not just one pair.
            var conflicting = agreeing.Concat(disputing).Select(f => f.ControlId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();

            issues.Add(new CoherenceIssue(
                Kind: "ScopeStemContradiction",
                Summary:
                    $"{string.Join(" and ", conflicting.Select(c => $"`{FindingLocationNormalizer.SanitizeFreeText(c)}`"))} " +
                    $"are derived from the same article (`{FindingLocationNormalizer.SanitizeFreeText(byStem.Key)}`) " +
                    "but disagree about whether the regulation reaches this project. One of them is wrong, " +
                    "and the assessment cannot say which.",
                HostValidated: false,
                Controls: conflicting));
        }

        // Unreported objectives are counted per assessed file. When every assessed control has at
        // least one, the message points at the model rather than at individual controls.
        var unreported = assessed
            .Select(f => new { File = f, Unreported = f.Objectives.Count(IsScopeUnreported) })
            .Where(x => x.Unreported > 0)
            .ToList();

        if (unreported.Count > 0)
        {
            var controls = unreported.Select(x => x.File.ControlId).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
            var missing = unreported.Sum(x => x.Unreported);
            var all = controls.Count == assessed.Count;

            issues.Add(new CoherenceIssue(
                Kind: "ScopeNotReported",
                Summary: all
                    ? $"No control in this run returned a complete scope determination ({missing} objective(s) " +
                      "across all " + controls.Count + " assessed control(s)). The analysis model does not " +
                      "appear to support the scope contract, so this report cannot show whether its " +
                      "controls agree about the project's scope."
                    : $"{missing} objective(s) across {controls.Count} control(s) did not return a complete " +
                      "scope determination, so this report cannot confirm those controls agree with the " +
                      "recorded classification.",
                HostValidated: false,
                Controls: controls));
        }

        // Issues involving more controls come first, and ties keep their insertion order.
        var ordered = issues.OrderByDescending(i => i.Controls.Count).ToList();

        // This integrity section carries other cross-finding checks (contradictions, manifest
        // integrity) that must stay visible regardless of cap, so the per-category noise cap
        // applies to the scope-determination flood alone — not to the whole issues list.
        const int scopeIssueCap = 20;
        if (ordered.Count <= scopeIssueCap) return ordered;

        // Past the cap, 19 issues are kept plus a note, so the list stays at 20. For example, 25
        // issues give 19 plus a note of 6 more. The note names no controls and always comes last.
        var capped = ordered.Take(scopeIssueCap - 1).ToList();
        capped.Add(new CoherenceIssue(
            Kind: "ScopeIssuesTruncated",
            Summary: $"{ordered.Count - capped.Count} further scope inconsistency/inconsistencies are not " +
                     "listed here. This integrity section is capped, so it is not a complete inventory of them.",
            HostValidated: false,
            Controls: Array.Empty<string>()));
        return capped;
    }

    /// <summary>
    /// Counts objectives recording the given relation to the recorded classification.
    /// </summary>
    internal static int CountObjectives(ControlFindingsFile f, RecordedScopeRelation relation)
        => f.Objectives.Count(o => o.Scope?.RecordedScopeRelation == relation);

    /// <summary>
    /// Any one gap marks the objective as unreported: no scope, NotStated relation or duty, a blank
    /// basis, or no stated citation.
    /// </summary>
    static bool IsScopeUnreported(ObjectiveAssessmentDto objective)
    {
        var scope = objective.Scope;
        return scope is null
            || scope.RecordedScopeRelation == RecordedScopeRelation.NotStated
            || scope.Duty == ObjectiveDutyApplicability.NotStated
            || string.IsNullOrWhiteSpace(scope.Basis)
            || !scope.CitationStated;
    }

    /// <summary>
    /// Finds findings that cite the same file both as a missing artifact and at specific lines.
    /// Returns a bounded number of issues ranked by breadth.
    /// </summary>
    static List<CoherenceIssue> FindContradictions(List<ControlFindingsFile> findings, string projectRootPath)
    {
        // Only active findings that cite a file are compared.
        var all = findings
            .SelectMany(c => c.Findings
                .Where(ControlOutcomeResolver.IsActive)
                .Where(f => !string.IsNullOrWhiteSpace(f.File))
                .Select(f => (ControlId: c.ControlId, Finding: f)))
            .ToList();

        // Canonicalize each cited file to a project-relative, separator-normalized path before
        // grouping. Otherwise the same file cited two ways — a repo-root-relative path
        // ("src/auth/login.cs") versus an absolute path with "/" separators ("C:/proj/src/auth/login.cs")
        // or backslashes on a Unix run — lands in two different groups, so a real disagreement
        // about one file is silently reported as two unrelated files. A path that cannot be
        // resolved against the root keeps its raw form rather than guessing.
        var byFile = all
            .GroupBy(x => Canonicalize(x.Finding.File!, projectRootPath), PathComparer);

        var issues = new List<CoherenceIssue>();

        foreach (var group in byFile)
        {
            var absent = group.Where(x => x.Finding.EvidenceClass == FindingEvidenceClass.MissingArtifact).ToList();
            // A code finding counts only with a line above 0. A null or 0 line does not make it
            // specific.
            var specific = group.Where(x => x.Finding.EvidenceClass == FindingEvidenceClass.CodeFinding
                                         && x.Finding.Line is > 0).ToList();

            if (absent.Count > 0 && specific.Count > 0)
            {
                // Host-validated whenever the host could judge whether the cited path resolves.
                var resolves = FindingTaxonomy.PathResolves(group.Key, projectRootPath).HasValue;

                // The host can judge the path whether it resolves or not, and either answer makes
                // the issue host-validated and so a blocker.
                var involved = absent.Concat(specific)
                    .Select(x => x.ControlId)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                issues.Add(new CoherenceIssue(
                    Kind: "AbsentVersusCited",
                    Summary:
                        $"`{FindingLocationNormalizer.SanitizeFreeText(group.Key)}` is reported as a missing artifact " +
                        $"by {absent.Count} finding(s) while {specific.Count} other finding(s) cite specific " +
                        "lines inside it. Both cannot be true.",
                    HostValidated: resolves,
                    Controls: involved));
            }
        }

        // The 20 issues involving the most controls are kept, with ties in grouping order. Any
        // beyond that are dropped without a note.
        return issues
            .OrderByDescending(i => i.Controls.Count)
            .Take(20)
            .ToList();
    }
}
