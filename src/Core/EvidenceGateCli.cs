using Calsatix.Nori.Cli.Generated;

namespace Calsatix.Nori.Cli.Core;

/// <summary>Result of the evidence gate for one Control.</summary>
/// <param name="Outcome">The three-way result of the evidence gate.</param>
/// <param name="MissingEvidence">Evidence keys required but not provided.</param>
/// <param name="Reason">Human-readable explanation (CLI-SPEC §4.13: always report which evidence is missing).</param>
/// <param name="Cause">
/// The specific sub-cause when the outcome is <see cref="ControlGateOutcome.InsufficientEvidence"/>.
/// A Control's scope can be narrowed in the catalog later than a project's profile was captured — the
/// case this exists for: the Article 50 transparency scope narrowed from the whole notion of
/// transparency to one of three named triggers. An "out of scope" reading of those projects would look
/// like a resolved decision; they have only been superseded (see ADR-013). Null at every other site.
/// </param>
public record ControlGateDecision(
    ControlGateOutcome Outcome,
    IReadOnlyList<string> MissingEvidence,
    string Reason,
    ControlGateReason? Cause = null);

/// <summary>
/// Pure, testable evidence gate (CLI-SPEC §4.5). Mirrors the rule semantics of
/// <c>core::engine::evaluate::evidence_gate</c>.
/// </summary>
public static class EvidenceGateCli
{
    /// <summary>
    /// Sentinel tag that satisfies applicability without being in activeTags. A catalog tag
    /// literally named "always" therefore applies everywhere.
    /// </summary>
    private const string AlwaysApplicable = "always";

    /// <summary>
    /// Applicability is DISJUNCTIVE: a Control applies if ANY of its tags is active. A Control
    /// scoped to [user_generated_content, ai_deployment] binds a chatbot serving synthetic media —
    /// requiring all tags to be active would leave it unassessable. (Empty list = always applies.)
    /// </summary>
    public static ControlGateDecision Decide(
        ICollection<string> applicability,
        ICollection<ResolvedEvidenceRequirementDto> requirements,
        IReadOnlySet<string> activeTags,
        IReadOnlySet<string> providedEvidence)
    {
        var applicabilityOrAlways = applicability is { Count: > 0 } ? applicability : (ICollection<string>) [AlwaysApplicable];

        if (!IsApplicable(applicability, activeTags))
        {
            // A narrowed Control that no current project tag satisfies — NOT a reader's judgment call.
            // The Article 50 transparency Control was narrowed from one catch-all scope ("transparency")
            // to three named triggers (control-catalog.md §Scope, per ADR-013), and an existing project's
            // profile predates that: it recorded "transparency" and has no machine-written answer to the
            // trigger questions. The mishandling this gate prevents would be one-directional and invisible
            // — trigger_q4 (integrated chatbot) never firing looks exactly like the project NOT being a
            // chatbot, and Nori would stay silent on the whole Control. Silence is not a precondition it
            // may rely on. This is a resolved decision (ADR-011 §6.1): named cause, corrective state,
            // and the profile is never rewritten to manufacture an answer.
            if (ScopeMigration.NeedsRetriage(applicabilityOrAlways, activeTags))
                return new ControlGateDecision(
                    ControlGateOutcome.InsufficientEvidence,
                    Array.Empty<string>(),
                    "This control's scope was narrowed to a specific Article 50 trigger, and this project's profile " +
                    "predates that change: it records the broad 'transparency' scope but no answer to the trigger " +
                    "questions. Nori will not read a missing answer as 'no', so the control is reported as not " +
                    "assessed. Re-run the classification triage to record the Article 50 trigger facts.",
                    ControlGateReason.RetriageRequired);

            // No Cause is set: a plain NotApplicable is a resolved scope answer, not a superseded
            // one.
            return new ControlGateDecision(
                ControlGateOutcome.NotApplicable,
                Array.Empty<string>(),
                $"Control applies to [{string.Join(", ", applicabilityOrAlways)}]; none of those are active for this project.");
        }

        var missing = new List<string>();
        // Obligation-aware since decision-record 0.8.2: a Control's requirement list is the UNION of
        // every Article it is anchored to, so an advisory duty (Art 4 AI literacy, Art 14 natural
        // persons), a prohibition that IS the finding (Art 5), or a deferred duty (Art 6(3)) must not
        // gate the anchor — otherwise Nori shows NOT EVALUATED above evidence it has just evaluated
        // INCONSISTENT. Only the hard duties of the target article gate.
        foreach (var req in requirements ?? Array.Empty<ResolvedEvidenceRequirementDto>())
        {
            // Advisory, prohibition and deferred obligations are skipped before any other check,
            // so they never appear in MissingEvidence.
            if (req.Obligation != EvidenceObligation.Required)
                continue;
            var key = req.Key;
            // A requirement with a null or empty key cannot be named to the user, so it is skipped
            // rather than reported.
            if (string.IsNullOrEmpty(key))
                continue;
            // A requirement with no tags of its own is in scope whenever the Control is. Otherwise
            // it is in scope if ANY of its tags is active, the same disjunctive rule as the
            // Control.
            var reqApplicability = req.Applicability is { Count: > 0 } ? req.Applicability : [AlwaysApplicable];
            if (!SatisfiesAny(reqApplicability, activeTags))
                continue;
            // Only requirements that need user provision can go missing. Evidence Nori produces
            // itself never gates here, even when absent from providedEvidence.
            if (!(req.RequiresUserProvision && !providedEvidence.Contains(key)))
                continue;
            // user-provided, nothing supplied
            missing.Add(key);
        }

        // Keys are not de-duplicated: two Required requirements sharing a key list that key twice.
        if (missing.Count > 0)
        {
            return new ControlGateDecision(
                ControlGateOutcome.InsufficientEvidence,
                missing,
                $"Required evidence not provided: {string.Join(", ", missing)}.",
                ControlGateReason.RequiredEvidenceMissing);
        }

        // Cause stays null; it is only set on InsufficientEvidence.
        return new ControlGateDecision(
            ControlGateOutcome.Evaluate,
            Array.Empty<string>(),
            "All required, in-scope evidence is available.");
    }

    /// <summary>
    /// Disjunctive: the item applies if ANY of its tags is active. An empty tag list means the
    /// item applies in every project ("always").
    /// </summary>
    public static bool IsApplicable(ICollection<string> applicability, IReadOnlySet<string> activeTags)
    {
        ICollection<string> tags = applicability is { Count: > 0 } ? applicability : [AlwaysApplicable];
        return SatisfiesAny(tags, activeTags);
    }

    /// <summary>
    /// Ordinal match on the sentinel, so a tag spelled "Always" needs an active tag. An empty
    /// sequence yields false, which is why callers swap empty lists for the sentinel first.
    /// </summary>
    private static bool SatisfiesAny(IEnumerable<string> tags, IReadOnlySet<string> activeTags) =>
        tags.Any(t => string.Equals(t, AlwaysApplicable, StringComparison.Ordinal) || activeTags.Contains(t));
}
