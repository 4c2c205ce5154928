using System;
using System.Collections.Generic;
using System.Linq;
using Calsatix.Nori.Cli.Models;

namespace Calsatix.Nori.Cli.Core.Classification;

/// <summary>
/// Decides whether a confirmed <see cref="ClassificationRecord"/> may be handed to ANALYSE steps as a fully-given
/// premise, and produces the byte-exact text folded into that step's prompt.
/// </summary>
public static class ScopeGivenEligibility
{
    /// <summary>
    /// Identical sets, ignoring order, DUPLICATES and case.
    ///
    /// Not <c>SequenceEqual</c>: the eligibility invariant is "same typed facts", never
    /// "same list layout", and a hand-edited record legitimately repeats, reorders or re-cases a tag.
    /// </summary>
    public static bool TagSetsMatch(IEnumerable<string> a, IEnumerable<string> b)
    {
        // Null counts as an empty set, so null against an empty list matches. For example,
        // ["Gpai","gpai"] matches ["GPAI"].
        var left = new HashSet<string>(a ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var right = new HashSet<string>(b ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        return left.SetEquals(right);
    }

    /// <summary>
    /// Checks run in order: unreadable (null counts as unreadable), then not recorded, then
    /// eligibility. Every non-eligible result carries a null Given and the sentinel fingerprint, so
    /// it keys the cache like an unscoped run.
    /// </summary>
    public static Result Resolve(ExecutorConfig config, ClassificationRecordResult recordResult)
    {
        if (recordResult is null || recordResult.State == ClassificationRecordState.Unreadable)
        {
            return new Result(ScopeGivenAvailability.Unreadable, null, ScopeGivenRenderer.NoScopeFingerprint);
        }

        if (recordResult.State != ClassificationRecordState.Recorded || recordResult.Record is null)
        {
            return new Result(ScopeGivenAvailability.NotRecorded, null, ScopeGivenRenderer.NoScopeFingerprint);
        }

        // TryGet is called before the && chain so that it always runs. The null-forgiving use of
        // definition below relies on eligible implying registered.
        var registered = CliClassificationRegistry.TryGet(config.Project.PolicyId, out var definition);
        var eligible = config.Analysis.InjectRecordedScope
            && registered
            && recordResult.Record.PolicyId == config.Project.PolicyId
            && TagSetsMatch(recordResult.Record.ApplicabilityTags, config.Project.ApplicabilityTags);

        if (!eligible)
        {
            return new Result(ScopeGivenAvailability.Ineligible, null, ScopeGivenRenderer.NoScopeFingerprint);
        }

        var given = ScopeGivenRenderer.Render(recordResult.Record, config.Project.ApplicabilityTags, definition!);
        return new Result(ScopeGivenAvailability.Eligible, given, ScopeGivenRenderer.Fingerprint(given));
    }

    public sealed record Result(ScopeGivenAvailability State, string? Given, string Fingerprint);
}
