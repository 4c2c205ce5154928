using Calsatix.Nori.Cli.Models;

namespace Calsatix.Nori.Cli.Core.Classification;

/// <summary>
/// The outcome of validating a project's recorded scope.
/// </summary>
public enum ScopeValidity
{
    /// <summary>Nothing recorded contradicts the tag set.</summary>
    Ok,

    /// <summary>The record was made against a mapping that has since changed.</summary>
    StaleDefinitionVersion,

    /// <summary>The tag set resolves under no classification of this policy.</summary>
    UnreachableTags,

    /// <summary>
    /// The tag set differs from the set the recorded triage classification resolves to.
    /// </summary>
    TagsContradictTheRecord,

    /// <summary>A scope tag this policy does not define.</summary>
    UnknownTags
}

/// <summary>
/// The result of <see cref="ClassificationScopeValidator.Validate" />. Blocking is carried by
/// <see cref="Blocks" />.
/// </summary>
public record ScopeValidation(ScopeValidity Validity, string Reason)
{
    /// <summary>The validation that finds nothing to object to.</summary>
    public static readonly ScopeValidation Valid = new(ScopeValidity.Ok, string.Empty);

    /// <summary><see langword="true" /> when analysis must not run on these tags as given.</summary>
    public bool Blocks => Validity != ScopeValidity.Ok;
}

/// <summary>
/// AP-265 — holds a project's recorded scope to the classification that produced it.
/// </summary>
/// <remarks>
/// <list type="number">
///   <item>A triage record is checked against the mapping definition that produced its tags, and then
///   tag-for-tag: the set resolved from the recorded determinations must be the set analysis will run
///   on.</item>
///   <item>A Manual or Generated record asserts no determination; its tags must only be ones this policy
///   defines.</item>
///   <item>Without a usable record, the tag set must be one some classification of the policy can
///   produce.</item>
/// </list>
/// </remarks>
public static class ClassificationScopeValidator
{
    /// <returns>
    /// <see cref="ScopeValidation.Valid" /> when the policy has no CLI mapping (nothing to hold the tags to)
    /// or when nothing contradicts. Otherwise a blocking validation carrying the operator-facing reason.
    /// </returns>
    /// <param name="policyId">The policy the scope belongs to.</param>
    /// <param name="activeTags">
    /// The tags analysis is being asked to apply. Blank entries are dropped and the rest trimmed;
    /// <see langword="null" /> is treated as an empty set.
    /// </param>
    /// <param name="record">What the project's config.json recorded, or the error from reading it.</param>
    public static ScopeValidation Validate(
        Guid policyId,
        IReadOnlyCollection<string>? activeTags,
        ClassificationRecordResult? record)
    {
        // A policy without a CLI mapping is always Valid, whatever the record says, including an
        // Unreadable one.
        if (!CliClassificationRegistry.TryGet(policyId, out ICliClassificationDefinition definition))
            return ScopeValidation.Valid;

        // Entries are trimmed and blanks dropped, but duplicates stay. Matching is ordinal, so "A"
        // and "a" are different tags.
        List<string> tags = activeTags?.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).ToList()
                            ?? [];

        // Only a Recorded triage record is checked tag-for-tag. An Unreadable triage record falls
        // through to the reachability check.
        if (record is not null &&
            record.State == ClassificationRecordState.Recorded &&
            record.Record is { Source: ClassificationSource.Triage })
            return ValidateAgainstTriageRecord(definition, tags, record.Record);

        if (record is not null && record.State == ClassificationRecordState.Recorded && record.Record is not null)
        {
            // Manual/Generated: not checked tag-for-tag, but every tag must be one this policy defines.
            var unknown = tags.Where(t => !definition.ApplicabilityTagsInPlay.Contains(t, StringComparer.Ordinal)).ToList();
            // An empty tag set passes here, since it names no unknown tag.
            if (unknown.Count != 0)
                return new ScopeValidation(
                    ScopeValidity.UnknownTags,
                    $"This project's scope names {Describe(unknown)}, which this policy does not define. " +
                    "Re-select the project's applicability tags.");
            return ScopeValidation.Valid;
        }

        // No record, or an unreadable one: fall back to reachability alone.
        if (definition.IsProducibleTagSet(tags))
            return ScopeValidation.Valid;

        // This is reached with no record or an Unreadable one alike, so both are treated as an
        // unconfirmed scope.
        return new ScopeValidation(
            ScopeValidity.UnreachableTags,
            $"This project's scope is [{string.Join(", ", tags)}], which no classification of this policy " +
            "can produce. It was not written by a confirmed triage, so the controls it selects do not " +
            "correspond to any recorded decision. Re-run the guided triage and confirm a classification " +
            "before analysing.");
    }

    private static ScopeValidation ValidateAgainstTriageRecord(
        ICliClassificationDefinition definition, List<string> tags, ClassificationRecord record)
    {
        // The version is checked first and compared ordinally. Any difference in its text, even
        // case alone, is reported as stale rather than as a tag mismatch.
        if (!string.Equals(record.DefinitionVersion, definition.DefinitionVersion, StringComparison.Ordinal))
            return new ScopeValidation(
                ScopeValidity.StaleDefinitionVersion,
                $"This project's classification was confirmed against mapping '{record.DefinitionVersion}' " +
                $"and the current mapping is '{definition.DefinitionVersion}'. The obligations it selects " +
                "may have changed. Re-run the guided triage and re-confirm.");

        IReadOnlyList<string> resolved;
        try
        {
            // Any exception thrown while re-resolving the recorded outcomes, roles and triggers
            // under the current mapping is reported as a contradiction instead of escaping. Null
            // lists are passed as empty.
            var outcome = ClassificationOrchestrator.ParseFlagsStrict<CliRiskOutcome>(
                record.Outcomes ?? [], definition.KnownOutcomes, "outcome");
            var roles = ClassificationOrchestrator.ParseFlagsStrict<CliOperatorRole>(
                record.Roles ?? [], definition.KnownRoles, "role");
            resolved = definition.ResolveTags(outcome, roles, record.Triggers ?? []);
        }
        catch (Exception e)
        {
            return new ScopeValidation(
                ScopeValidity.TagsContradictTheRecord,
                "This project's recorded classification could not be re-resolved against the current " +
                $"mapping ({e.Message}). Re-run the guided triage and re-confirm.");
        }

        // Order and duplicates are ignored but case is not. Resolved [a, b] matches active [b, a,
        // a], while [A] does not match [a].
        if (SameSet(resolved, tags))
            return ScopeValidation.Valid;

        return new ScopeValidation(
            ScopeValidity.TagsContradictTheRecord,
            $"This project's scope is [{string.Join(", ", tags)}], but the classification recorded for it " +
            $"resolves to [{string.Join(", ", resolved)}]. The tags were changed after they were confirmed, " +
            "so the controls selected do not match the recorded decision. Re-run the guided triage and " +
            "re-confirm, or restore the recorded tags.");
    }

    /// <summary>
    /// Both sides are ordinal sets, so equality is by exact text.
    /// </summary>
    private static bool SameSet(IEnumerable<string> a, IEnumerable<string> b) =>
        new HashSet<string>(a, StringComparer.Ordinal).SetEquals(new HashSet<string>(b, StringComparer.Ordinal));

    /// <summary>Quotes each tag.</summary>
    private static string Describe(IReadOnlyList<string> tags) =>
        tags.Count == 1
            ? $"the tag '{tags[0]}'"
            : $"the tags {string.Join(", ", tags.Select(t => $"'{t}'"))}";
}
