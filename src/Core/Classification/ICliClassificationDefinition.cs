using System;
using System.Collections.Generic;
using System.Linq;
using Calsatix.Nori.Cli.Core.Agents;
using Calsatix.Nori.Cli.Models;

namespace Calsatix.Nori.Cli.Core.Classification;

/// <summary>
/// Regulation-specific intelligence nori.cli uses to TURN an operator's classification answers into the
/// applicability tags the corpus gates on. The resulting tags are handed on as an opaque string set.
/// </summary>
public interface ICliClassificationDefinition
{
    string DefinitionVersion { get; }

    /// <summary>
    /// Per-regulation ENUM VOCABULARY: the outcome names this regulation uses. Deliberately the same shape as
    /// <see cref="ApplicabilityTagsInPlay"/> and <see cref="TriggerFactsInPlay"/> — one definition owns its own
    /// vocabulary.
    /// </summary>
    IReadOnlyList<string> KnownOutcomes { get; }

    /// <summary>Companion to <see cref="KnownOutcomes"/> for <see cref="CliOperatorRole"/>.</summary>
    IReadOnlyList<string> KnownRoles { get; }

    /// <summary>
    /// The trigger-fact ids this definition's resolver CONSUMES (and Triage may accept in its results).
    /// </summary>
    IReadOnlyList<string> TriggerFactsInPlay { get; }

    IReadOnlyList<string> ApplicabilityTagsInPlay { get; }

    /// <summary>
    /// Resolve classification ANSWERS (outcome bits + role bits + the ids of any corroborable trigger facts that
    /// were established) into the applicability tags the corpus's gates compare against. Throws
    /// <see cref="ArgumentException"/> on an unrecognised trigger id.
    /// </summary>
    IReadOnlyList<string> ResolveTags(
        CliRiskOutcome outcomes,
        CliOperatorRole roles,
        IReadOnlyCollection<string> confirmedTriggers);

    /// <summary>
    /// Is <paramref name="tags"/> the tag set some classification DOES produce? Compares (trimmed, without blanks
    /// or duplicates, exact case) against <see cref="ResolveTags"/> for every combination of outcomes, roles and
    /// trigger facts.
    /// </summary>
    bool IsProducibleTagSet(IReadOnlyCollection<string> tags)
    {
        // With no match, the search runs 2^8 outcome × 2^7 role × 2^5 fact subsets, which is
        // 1,048,576 ResolveTags calls.
        var wanted = Canonicalize(tags);

        // Every outcome, role and trigger-fact combination is enumerated.
        foreach (var outcomeSubset in Subsets(Enum.GetValues<CliRiskOutcome>()))
        foreach (var roleSubset in Subsets(Enum.GetValues<CliOperatorRole>()))
        foreach (var factSubset in TriggerSubsets())
        {
            var o = outcomeSubset.Aggregate(CliRiskOutcome.None, (acc, x) => acc | x);
            var r = roleSubset.Aggregate(CliOperatorRole.None, (acc, x) => acc | x);

            // The facts come from TriggerFactsInPlay, so ResolveTags never throws on them here. An
            // empty or all-blank input matches the empty result for None.
            if (Canonicalize(ResolveTags(o, r, factSubset)) == wanted) return true;
        }

        return false;
    }

    /// <summary>
    /// Blanks are dropped, then entries are trimmed, de-duplicated and sorted ordinally. For
    /// example, [" b", "a", "a", ""] becomes "a\nb".
    /// </summary>
    private static string Canonicalize(IEnumerable<string> tags) =>
        // EXACT CASE: nothing reads tags case-insensitively against their emission.
        string.Join(
            "\n",
            tags
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Select(t => t.Trim())
                .Distinct(StringComparer.Ordinal)
                .OrderBy(t => t, StringComparer.Ordinal));

    private static IEnumerable<T[]> Subsets<T>(T[] all) where T : struct, Enum
    {
        // Zero is excluded so None never appears as a subset member. The int mask limits this to
        // fewer than 31 members.
        var bits = all.Where(v => Convert.ToInt64(v) != 0).ToArray();
        for (var mask = 0; mask < (1 << bits.Length); mask++)
            yield return Enumerable.Range(0, bits.Length).Where(i => (mask & (1 << i)) != 0).Select(i => bits[i]).ToArray();
    }

    /// <summary>
    /// Every subset of the individual trigger facts.
    /// </summary>
    private IEnumerable<string[]> TriggerSubsets()
    {
        var facts = TriggerFactsInPlay.ToArray();
        // Same int-mask enumeration as Subsets, indexed by list position, so reordering the facts
        // does not change the result.
        for (var mask = 0; mask < (1 << facts.Length); mask++)
            yield return Enumerable.Range(0, facts.Length)
                .Where(i => (mask & (1 << i)) != 0).Select(i => facts[i]).ToArray();
    }
}
