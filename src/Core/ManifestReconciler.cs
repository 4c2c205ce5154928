using Calsatix.Nori.Cli.Generated;
using Calsatix.Nori.Cli.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Checks two records that should agree about what a run decided, and says
/// so when they do not.
/// <para>
/// A run keeps a findings file for every control it evaluated, and keeps a
/// manifest recording what it decided for each. When the two disagree, every
/// disagreement is reported as a discrepancy. Where the manifest can settle
/// it, the findings are repaired in place; where it cannot, the file is put
/// on an integrity hold so it is no longer trusted.
/// </para>
/// </summary>
public static class ManifestReconciler
{
	/// <summary>
	/// Whether a recorded state is one an evaluation produced as its answer,
	/// rather than a position the run has not reached or a gate outcome.
	/// </summary>
	private static bool IsAssessed(AnalysisControlStatus s)
		=> s is AnalysisControlStatus.Completed or AnalysisControlStatus.Failed
			or AnalysisControlStatus.ScopeDisputed;

	/// <summary>The finding-level gate a recorded status carries, if any.</summary>
	private static ControlGateOutcome? HostGate(AnalysisControlStatus s) => s switch
	{
		AnalysisControlStatus.NotApplicable => ControlGateOutcome.NotApplicable,
		AnalysisControlStatus.InsufficientEvidence => ControlGateOutcome.InsufficientEvidence,
		_ => null,
	};

	/// <summary>
	/// Everything past Pending and Executing counts as terminal, including Error and the gate
	/// outcomes.
	/// </summary>
	private static bool IsTerminal(AnalysisControlStatus s)
		=> s is not (AnalysisControlStatus.Pending or AnalysisControlStatus.Executing);

	/// <param name="findings">
	/// Every control's findings file; its control id says which control it
	/// claims to belong to.
	/// </param>
	/// <param name="runState"><c>null</c> when there is no manifest, in which
	/// case there is nothing to be inconsistent with and no discrepancies are
	/// returned.</param>
	/// <param name="snapshot">
	/// The methodology as it stands now, for the objective-set check.
	/// <c>null</c> skips that check.
	/// </param>
	public static List<ManifestDiscrepancy> Reconcile(
		List<ControlFindingsFile> findings,
		AnalysisRunState? runState,
		PolicySnapshot? snapshot = null)
	{
		var discrepancies = new List<ManifestDiscrepancy>();
		// With no manifest, no file is repaired or held.
		if (runState is null) return discrepancies;

		var index = ControlIndex.Build(runState);
		// A run still stopped at a checkpoint is not finished; controls it has
		// not reached are expected to be unfinished and are not reported.
		var finished = runState.Status != AnalysisRunStatus.InProgress;

		// Reported whether or not any findings file exists for the colliding id.
		foreach (var id in index.CollidingIds)
		{
			discrepancies.Add(new ManifestDiscrepancy(id, ManifestDiscrepancyKind.ControlIdCollision,
				"this run's manifest records more than one control whose identifier differs only by case, so " +
				"no state can be attributed to it without guessing"));
		}

		// Case-insensitive, matching the index, so a file for "ac-1" counts as present for a
		// manifest entry "AC-1" and suppresses its missing-file report in the closing loop.
		var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		foreach (var file in findings)
		{
			// A file with a blank id is neither reported nor held. It is also never marked
			// present, so the manifest entry it may belong to can still be reported as missing.
			if (string.IsNullOrWhiteSpace(file.ControlId)) continue;
			var id = file.ControlId;
			// Added before any of the checks below, so a held, colliding or not-evaluated file
			// still counts as present. A not-evaluated file gets its missing-file report here, and
			// the closing loop then skips it instead of reporting it a second time.
			found.Add(id);

			if (index.Collides(id))
			{
				// Neither record's verdict can be attributed, so the file is
				// held rather than reconciled.
				Hold(file, ManifestDiscrepancyKind.ControlIdCollision);
				continue;
			}

			if (file.NotEvaluatedReason is not null)
			{
				var recorded = index.Find(id);
				// A recorded error with no findings work behind it has no
				// evidence to be missing; anything else the manifest settled
				// has a result with nothing on disk to show for it.
				if (recorded == null || !IsTerminal(recorded.Status) || (recorded.Status == AnalysisControlStatus.Error
					&& !recorded.FindingsSchemaVersion.HasValue
					&& recorded.GateReason != ControlGateReason.EvaluationIncomplete)) continue;
				discrepancies.Add(new ManifestDiscrepancy(id,
					ManifestDiscrepancyKind.MissingFindingsFile,
					"this run's manifest records a result for it, but no findings file exists on disk, " +
					"so the evidence behind that result cannot be shown"));
				continue;
			}

			// A control this run has never heard of: the file was copied in
			// from another run or hand-edited, so it is held.
			var host = index.Find(id);
			if (host is null)
			{
				discrepancies.Add(new ManifestDiscrepancy(id, ManifestDiscrepancyKind.UnexpectedControl,
					"a findings file exists for it, but this run's manifest never recorded such a control, " +
					"so nothing establishes that it belongs to this run"));
				Hold(file, ManifestDiscrepancyKind.UnexpectedControl);
				continue;
			}

			// Still recorded as unfinished: a file left from an earlier
			// attempt is not the evidence for this control.
			if (!IsTerminal(host.Status))
			{
				// Assigned outright, replacing any earlier hold. On a finished run, Hold then
				// replaces it again with a discrepancy hold, carrying forward the kinds it lists.
				file.IntegrityHold = ManifestIntegrityHold.NonTerminal();
				// Only a finished run reports this; on a paused run the
				// control is simply not reached yet.
				if (finished)
				{
					discrepancies.Add(new ManifestDiscrepancy(id, ManifestDiscrepancyKind.VerdictCounts,
						"this run finished while its manifest still records this control as unfinished, so its " +
						"stored result cannot be attributed to a completed evaluation"));
					// Held as well, not only reported, so the file is not
					// treated as the evidence for this control.
					Hold(file, ManifestDiscrepancyKind.VerdictCounts);
				}
				continue;
			}

			// Order matters. ReconcileGate rewrites GateOutcome and GateReason before the later
			// steps read the file. ReconcileSchemaVersion compares the file's own version claim
			// before ReconcileScope may raise it to 4; the other way round, a raised version would
			// mismatch the recorded one and be held as a spurious schema discrepancy.
			ReconcileScopeDispute(file, host, id, discrepancies);
			ReconcileGate(file, host, id, discrepancies);
			ReconcileGateReason(file, host, id, discrepancies);
			ReconcileSchemaVersion(file, host, id, discrepancies);
			ReconcileCounts(file, host, id, discrepancies);
			ReconcileScore(file, host, id, discrepancies);
			ReconcileObjectives(file, id, snapshot, discrepancies);
			ReconcileScope(file, host, id, discrepancies);
		}

		foreach (var (id, host) in runState.Controls)
		{
			// Colliding ids were already reported once per family above, so they get no
			// missing-file report as well.
			if (string.IsNullOrWhiteSpace(id) || found.Contains(id) || index.Collides(id)) continue;
			if (!IsTerminal(host.Status)) continue;
			// A recorded error where no findings work survived at all has no
			// evidence file to be missing. One whose findings work started
			// (an incomplete evaluation) is still reported.
			if (host.Status == AnalysisControlStatus.Error && !host.FindingsSchemaVersion.HasValue)
			{
				if (host.GateReason != ControlGateReason.EvaluationIncomplete) continue;
			}

			discrepancies.Add(new ManifestDiscrepancy(id, ManifestDiscrepancyKind.MissingFindingsFile,
				"this run's manifest records a result for it, but no findings file exists on disk, " +
				"so the evidence behind that result cannot be shown"));
		}

		return discrepancies;
	}

	/// <summary>
	/// Adds a reason to a file and carries any already there forward, so a
	/// later hold does not replace what an earlier one found.
	/// </summary>
	private static void Hold(ControlFindingsFile file, ManifestDiscrepancyKind kind)
	{
		// The new hold always carries the Discrepancy reason. Only the earlier hold's kinds
		// survive, deduplicated, not its reason.
		var kinds = file.IntegrityHold?.Kinds.ToList() ?? [];
		if (!kinds.Contains(kind)) kinds.Add(kind);
		file.IntegrityHold = new ManifestIntegrityHold(HoldReason.Discrepancy, kinds);
	}

	private static void ReconcileScopeDispute(ControlFindingsFile file, ControlExecutionState host, string id, List<ManifestDiscrepancy> into)
	{
		if (host.Status != AnalysisControlStatus.ScopeDisputed) return;
		if (ControlOutcomeResolver.IsScopeDisputed(file)) return;
		into.Add(new ManifestDiscrepancy(id, ManifestDiscrepancyKind.ObjectiveSet,
			"this run recorded that its objectives contradicted the project's classification, but its " +
			"findings no longer report any such contradiction"));
		Hold(file, ManifestDiscrepancyKind.ObjectiveSet);
	}

	/// <summary>
	/// The finding-level gate outcome is what every downstream reader actually
	/// consults, so it is brought in line with the manifest status.
	/// </summary>
	private static void ReconcileGate(ControlFindingsFile file, ControlExecutionState host, string id, List<ManifestDiscrepancy> into)
	{
		var actualGate = ControlOutcomeResolver.GateStatus(file);
		var recordedGate = HostGate(host.Status);

		// IsAssessed excludes Error, so an Error record never takes this branch. It falls through
		// to the check at the end.
		if (actualGate is not null && IsAssessed(host.Status))
		{
			into.Add(new ManifestDiscrepancy(id, ManifestDiscrepancyKind.GateOutcome,
				"its findings report that the evidence gate excluded it, but this run's manifest records " +
				"that it was evaluated"));
			// Set to an explicit Evaluate outcome rather than cleared. The return skips the later
			// checks, so one file gets at most one gate discrepancy.
			file.GateOutcome = ControlGateOutcome.Evaluate;
			return;
		}

		// Assigned outright, whether the file carries no gate yet or a
		// different one than the record now holds.
		if (recordedGate is { } expected && actualGate != expected)
		{
			into.Add(new ManifestDiscrepancy(id, ManifestDiscrepancyKind.GateOutcome,
				"this run's manifest records that the evidence gate excluded it, but its findings do not " +
				"say so"));
			file.GateOutcome = expected;
			return;
		}

		// An execution failure is not a gate determination: a file reading as
		// out of scope or as an assessed result while the run recorded an
		// analysis error is rewritten as an incomplete evaluation.
		if (host.Status == AnalysisControlStatus.Error)
		{
			if (actualGate == ControlGateOutcome.NotApplicable)
			{
				into.Add(new ManifestDiscrepancy(id, ManifestDiscrepancyKind.GateOutcome,
					"its findings report it as out of scope, but this run's manifest records that the " +
					"analysis failed on it - an execution failure is not a scope determination"));
				file.GateOutcome = ControlGateOutcome.InsufficientEvidence;
				file.GateReason = ControlGateReason.EvaluationIncomplete;
			}
			else if (actualGate is null)
			{
				into.Add(new ManifestDiscrepancy(id, ManifestDiscrepancyKind.GateOutcome,
					"its findings read as an assessed result, but this run's manifest records that the " +
					"analysis failed on it and produced none"));
				file.GateOutcome = ControlGateOutcome.InsufficientEvidence;
				file.GateReason = ControlGateReason.EvaluationIncomplete;
			}
		}
	}

	/// <summary>
	/// *Why* a control could not be assessed has the same two homes as whether
	/// it was - the finding-level gate reason on the file and the manifest
	/// record - so it can diverge in the same way.
	/// </summary>
	private static void ReconcileGateReason(ControlFindingsFile file, ControlExecutionState host, string id, List<ManifestDiscrepancy> into)
	{
		if (host.GateReason is not { } recordedReason)
		{
			// A recorded error with an unassessed reason but no gate reason is
			// treated as an incomplete evaluation; anything else has no
			// recorded reason to agree with.
			if (host.Status != AnalysisControlStatus.Error
				|| host.UnassessedReason == ControlUnassessedReason.None) return;
			// This fallback also feeds the comparison below. An Error record with an unassessed
			// reason therefore forces EvaluationIncomplete onto the file.
			recordedReason = ControlGateReason.EvaluationIncomplete;
		}
		// Only an InsufficientEvidence file has its reason compared. A NotApplicable file keeps
		// whatever reason it carries.
		if (ControlOutcomeResolver.GateStatus(file)
			!= ControlGateOutcome.InsufficientEvidence) return;
		if (file.GateReason == recordedReason) return;

		into.Add(new ManifestDiscrepancy(id, ManifestDiscrepancyKind.GateReasonClaim,
			"its findings give a different explanation for why it was not assessed than this run recorded, " +
			"so the reason shown to a reader would not be the one that actually applied"));
		file.GateReason = recordedReason;
	}

	private static void ReconcileScore(ControlFindingsFile file, ControlExecutionState host, string id, List<ManifestDiscrepancy> into)
	{
		if (host.Score is not { } recorded || file.Score == recorded) return;
		into.Add(new ManifestDiscrepancy(id, ManifestDiscrepancyKind.ScoreClaim,
			$"its findings record a score of {file.Score}, but this run recorded {recorded}"));
		file.Score = recorded;
	}

	/// <summary>
	/// The schema version this run recorded must match what the findings
	/// claim - a claim too *low* is as much a problem as one too high.
	/// </summary>
	private static void ReconcileSchemaVersion(ControlFindingsFile file, ControlExecutionState host, string id, List<ManifestDiscrepancy> into)
	{
		if (host.FindingsSchemaVersion is not { } recorded) return;
		// Held but not rewritten, unlike score and gate, so the file keeps the version it claims.
		if (file.SchemaVersion == recorded) return;

		into.Add(new ManifestDiscrepancy(id, ManifestDiscrepancyKind.SchemaVersionClaim,
			$"its findings claim to be recorded in format v{file.SchemaVersion}, but this run recorded writing " +
			$"v{recorded} - a lower claim silently disables the checks that format carries"));
		Hold(file, ManifestDiscrepancyKind.SchemaVersionClaim);
	}

	/// <summary>
	/// The summary counts the manifest recorded are *derived* from the
	/// findings list and stored next to it. Nothing recomputes them when the
	/// list changes, so equality can only be checked here.
	/// </summary>
	private static void ReconcileCounts(ControlFindingsFile file, ControlExecutionState host, string id, List<ManifestDiscrepancy> into)
	{
		// Counts are only compared when the manifest recorded a findings schema version, meaning
		// findings work was recorded for this control.
		if (host.FindingsSchemaVersion is null) return;
		if (host.FindingsCount is null && host.FailureCount is null
			&& host.WarningCount is null && host.SuppressedCount is null) return;

		var actual = file.Findings.Count;
		// Severity is matched by exact, case-sensitive string. Suppressed counts every inactive
		// finding, whatever its severity. For example, active Failure, active Warning, inactive
		// Failure and active Info give 4 findings, 1 failure, 1 warning and 1 suppressed.
		var actualFailures = file.Findings.Count(f => f.Severity == "Failure" && ControlOutcomeResolver.IsActive(f));
		var actualWarnings = file.Findings.Count(f => f.Severity == "Warning" && ControlOutcomeResolver.IsActive(f));
		var actualSuppressed = file.Findings.Count(f => !ControlOutcomeResolver.IsActive(f));
		var problems = new List<string>();
		if (host.FindingsCount is { } recordedFindings && recordedFindings != actual) problems.Add($"{actual} findings where {recordedFindings} were recorded");
		if (host.FailureCount is { } recordedFailures && recordedFailures != actualFailures) problems.Add($"{actualFailures} failures where {recordedFailures} were recorded");
		if (host.WarningCount is { } recordedWarnings && recordedWarnings != actualWarnings) problems.Add($"{actualWarnings} warnings where {recordedWarnings} were recorded");
		if (host.SuppressedCount is { } recordedSuppressed && recordedSuppressed != actualSuppressed) problems.Add($"{actualSuppressed} suppressed where {recordedSuppressed} were recorded");
		if (problems.Count == 0) return;

		into.Add(new ManifestDiscrepancy(id, ManifestDiscrepancyKind.VerdictCounts,
			"its findings carry " + string.Join("; ", problems) +
			", so the file no longer describes the evaluation this run performed"));
		Hold(file, ManifestDiscrepancyKind.VerdictCounts);
	}

	/// <summary>
	/// The one reconciliation that lives in neither record: the methodology as
	/// it stands now is the only place to find out what this control was
	/// supposed to assess.
	///
	/// Only a <b>known</b> mismatch triggers repair: without a snapshot, a
	/// methodology for the control, or any assigned objectives, nothing is
	/// changed.
	/// </summary>
	private static void ReconcileObjectives(ControlFindingsFile file, string id, PolicySnapshot? snapshot,
		List<ManifestDiscrepancy> into)
	{
		if (snapshot is null) return;
		var methodologyCtl = snapshot.Find(id);
		if (methodologyCtl?.Methodology is null) return;

		// Only a result this file confirms. A file the gate left short of an
		// assessment is dealt with by the reconciliations above.
		if (ControlOutcomeResolver.GateStatus(file) != null) return;

		// A file that carries no objective evidence is not evidence that its
		// control was assessed under the current methodology.
		if (!ControlFindingsSchema.CarriesObjectiveEvidence(file)) return;

		// Blank ids are ignored on both sides: a definition with one
		// assigns no verdict an operator could act on.
		var assigned = (methodologyCtl.Methodology.SubAgents ?? [])
			.Where(a => a.Phase == AgentPhase.Evaluate)
			.SelectMany(a => a.Objectives ?? [])
			.Where(o => !string.IsNullOrWhiteSpace(o.ObjectiveId))
			.GroupBy(o => o.ObjectiveId, StringComparer.OrdinalIgnoreCase)
			.Select(g => g.First())
			.ToDictionary(o => o.ObjectiveId, StringComparer.OrdinalIgnoreCase);
		if (assigned.Count == 0) return;

		var reported = new HashSet<string>(
			file.Objectives.Select(o => o.ObjectiveId ?? ""), StringComparer.OrdinalIgnoreCase);
		// Drops only null or empty ids. A whitespace-only id stays in the set and is counted as
		// unassigned.
		reported.RemoveWhere(s => s.Length == 0);

		var missing = assigned.Keys.Where(k => !reported.Contains(k)).ToList();
		var unassigned = reported.Where(k => !assigned.ContainsKey(k)).ToList();
		// For example, with O1, O2 and O3 assigned and o1 and O4 reported, O2 and O3 are missing
		// and O4 is unassigned. The message reads "2 of the 3 objectives this run assigned are
		// absent; 1 objective(s) it reports were never assigned".
		if (missing.Count == 0 && unassigned.Count == 0) return;

		var problems = new List<string>();
		if (missing.Count > 0)
			problems.Add($"{missing.Count} of the {assigned.Count} objectives this run assigned are absent");
		if (unassigned.Count > 0)
			problems.Add($"{unassigned.Count} objective(s) it reports were never assigned");

		into.Add(new ManifestDiscrepancy(id, ManifestDiscrepancyKind.ObjectiveSet,
			string.Join("; ", problems) + ", so the file does not describe the evaluation this run performed"));

		// Missing objectives are appended in assigned order. *Unverifiable*
		// rather than a failure because nothing was observed.
		foreach (var objectiveId in missing)
		{
			file.Objectives.Add(new ObjectiveAssessmentDto
			{
				ObjectiveId = objectiveId,
				Name = assigned[objectiveId].Name ?? objectiveId,
				Verdict = ObjectiveVerdict.Unverifiable,
				SynthesizedByHost = true,
				Rationale = "The evaluator did not report a result for this objective.",
			});
		}

		// Objectives that were never assigned are removed from the file.
		file.Objectives.RemoveAll(o => unassigned.Contains(o.ObjectiveId ?? "", StringComparer.OrdinalIgnoreCase));

		// The file is held even though it was repaired, because its objective verdicts were partly
		// supplied here rather than reported.
		Hold(file, ManifestDiscrepancyKind.ObjectiveSet);
	}

	private static void ReconcileScope(ControlFindingsFile file, ControlExecutionState host, string id, List<ManifestDiscrepancy> into)
	{
		if (host.ScopeGiven is not { } scopeGiven) return;

		if (file.ScopeGiven != scopeGiven)
		{
			into.Add(new ManifestDiscrepancy(id, ManifestDiscrepancyKind.ScopeGivenClaim,
				scopeGiven
					? "its findings record that they were not given this project's classification, but this " +
					  "run's manifest records that they were"
					: "its findings record that they were given this project's classification, but this run's " +
					  "manifest records that they were not"));
			file.ScopeGiven = scopeGiven;
		}

		// When the classification was not given, the schema floor and fingerprint checks do not
		// apply.
		if (!scopeGiven) return;

		if (file.SchemaVersion < 4)
		{
			into.Add(new ManifestDiscrepancy(id, ManifestDiscrepancyKind.SchemaFloor,
				$"it was evaluated with this project's classification in force, but its findings are " +
				$"recorded in an older format that cannot carry a scope determination"));
			// Raised to 4 without a hold, unlike a fingerprint mismatch.
			file.SchemaVersion = 4;
		}

		// Only checked when the manifest recorded a fingerprint. The comparison is ordinal and
		// case-sensitive, so a file with no fingerprint also mismatches.
		if (!string.IsNullOrWhiteSpace(host.ScopeFingerprint)
			&& !string.Equals(host.ScopeFingerprint, file.ScopeFingerprint, StringComparison.Ordinal))
		{
			into.Add(new ManifestDiscrepancy(id, ManifestDiscrepancyKind.ScopeFingerprintClaim,
				"it was evaluated under a different classification than this run recorded, so its " +
				"conclusions cannot be read alongside the others"));
			Hold(file, ManifestDiscrepancyKind.ScopeFingerprintClaim);
		}
	}

	/// <summary>
	/// Maps a control identifier to its manifest record, ignoring case.
	/// Identifiers recorded for more than one control are excluded and
	/// reported as colliding.
	/// </summary>
	public sealed class ControlIndex
	{
		private readonly Dictionary<string, ControlExecutionState> _byId;

		/// <summary>Identifiers recorded for more than one control.</summary>
		public IReadOnlyCollection<string> CollidingIds { get; }

		private ControlIndex(Dictionary<string, ControlExecutionState> byId, IReadOnlyCollection<string> colliding)
		{
			_byId = byId;
			CollidingIds = colliding;
		}

		public static ControlIndex Build(AnalysisRunState runState)
		{
			var index = new Dictionary<string, ControlExecutionState>(StringComparer.OrdinalIgnoreCase);
			var collisions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			// A manifest with no control map is treated as empty.
			foreach (var (key, ctl) in runState?.Controls ?? new Dictionary<string, ControlExecutionState>())
			{
				if (string.IsNullOrWhiteSpace(key)) continue;
				// A colliding family is degraded outright rather than
				// attributed to whichever member happened to be added first.
				if (!index.TryAdd(key, ctl)) collisions.Add(key);
			}

			// The dictionary and the set both ignore case, so removing one spelling drops the
			// whole family. For keys "AC-1" then "ac-1", the set holds "ac-1", and removing it
			// deletes the "AC-1" entry. A third variant adds nothing to the set, so each family is
			// reported once, under the spelling of its first duplicate.
			foreach (var k in collisions) index.Remove(k);
			return new ControlIndex(index, collisions);
		}

		public ControlExecutionState? Find(string? controlId)
		{
			if (string.IsNullOrWhiteSpace(controlId)) return null;
			// Lookup ignores case, and colliding ids are absent from the map, so they always
			// return null.
			return _byId.TryGetValue(controlId, out var ctl) ? ctl : null;
		}

		public bool Collides(string? controlId) =>
			!string.IsNullOrWhiteSpace(controlId) && CollidingIds.Contains(controlId);
	}
}
