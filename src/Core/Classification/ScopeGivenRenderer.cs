using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Calsatix.Nori.Cli.Models;

namespace Calsatix.Nori.Cli.Core.Classification;

/// <summary>
/// Renders a confirmed <see cref="ClassificationRecord"/> as the GIVEN text passed into ANALYSE steps.
///
/// Deterministic: equal records produce equal bytes, so the SHA-256 fingerprint is stable across rebuilds.
/// Word choice here is a hashed output — treat it like the prompt constants themselves.
/// </summary>
public static class ScopeGivenRenderer
{
    /// <summary>
    /// This sentinel can never equal a real fingerprint, because those always begin with "sha256:".
    /// </summary>
    public const string NoScopeFingerprint = "none";

    public static string? Render(
        ClassificationRecord record,
        IReadOnlyCollection<string> activeTags,
        ICliClassificationDefinition definition)
    {
        // Null yields null, which Fingerprint maps to the sentinel.
        if (record is null) return null;

        var sb = new StringBuilder();
        // The fingerprint is taken over exactly these bytes (Fingerprint below), so this envelope is hashed too.
        sb.AppendLine("<recorded_scope_determination>");
        sb.AppendLine("GIVEN — this is the host's recorded scope determination for this project. It is an");
        sb.AppendLine("INPUT, not a question, and it is not part of the repository you are analysing.");
        sb.AppendLine();

        // Values outside the definition's vocabulary are silently dropped. If nothing remains, the
        // line is omitted entirely.
        AppendList(sb, "Recorded outcome(s)", Known(record.Outcomes, definition.KnownOutcomes));
        AppendList(sb, "Operator role(s)", Known(record.Roles, definition.KnownRoles));
        AppendList(sb, "Confirmed trigger facts", Known(record.Triggers, definition.TriggerFactsInPlay));

        // An unrecognised or null basis omits this line rather than printing a raw value.
        var exclusionGround = DescribeExclusionBasis(record.ExclusionBasis);
        if (exclusionGround != null)
        {
            sb.AppendLine($"- Scope-exclusion ground: {exclusionGround}");
        }

        // The filter is ordinal and case-sensitive. A re-cased tag can pass TagSetsMatch yet be
        // dropped here.
        var tags = Known(activeTags?.ToList(), definition.ApplicabilityTagsInPlay);
        AppendList(sb, "Applicability tags in force", tags);
        sb.AppendLine($"- Basis of record: {DescribeSource(record.Source)}");
        sb.AppendLine();

        // This appears only when at least one active tag survives the vocabulary filter.
        if (tags is { Count: > 0 })
        {
            sb.AppendLine($"This control is active because the applicability tag(s) {Quote(tags)} are in force.");
            sb.AppendLine();
        }

        sb.AppendLine("HOW TO USE IT:");
        sb.AppendLine("1. Do NOT re-derive whether this regulation reaches this project. That question is");
        sb.AppendLine("   settled above.");
        sb.AppendLine("2. Assess each objective on the assumption that the recorded scope holds.");
        sb.AppendLine("3. An objective may honestly have no subject here — no operators, no affected persons —");
        sb.AppendLine("   while the regulation still reaches the project. Record that in `scope.duty`, and");
        sb.AppendLine("   leave `scope.recordedScopeRelation` as \"Agrees\". It is not a disagreement.");
        sb.AppendLine("4. Only if you conclude the regulation does not reach this project AT ALL, contrary to");
        sb.AppendLine("   the record, set `scope.recordedScopeRelation` to \"Disputes\". Then still assess the");
        sb.AppendLine("   objective and report what you found — the dispute is recorded for a human to");
        sb.AppendLine("   re-triage, and is never applied on your authority.");
        sb.AppendLine("</recorded_scope_determination>");

        // AppendLine emits Environment.NewLine. Normalising to "\n" keeps the hashed bytes
        // identical on Windows and Unix.
        return sb.ToString().Replace("\r\n", "\n");
    }

    /// <summary>SHA-256 of the UTF-8 bytes of the rendered GIVEN. Sentinel when there is nothing to inject, so
    /// "no scope record" and "an unknowable fingerprint" both key the cache the same way.</summary>
    public static string Fingerprint(string? renderedGiven)
    {
        // Both null and empty map to the sentinel.
        if (string.IsNullOrEmpty(renderedGiven)) return NoScopeFingerprint;

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(renderedGiven));
        // The result is "sha256:" followed by 64 lowercase hex characters.
        return "sha256:" + Convert.ToHexStringLower(bytes);
    }

    /// <summary>
    /// Records written before this fingerprint existed carry an empty string where a current
    /// scope-bearing record carries <c>sha256:…</c>. That empty value matches only an UNSCOPED execution —
    /// i.e. it means exactly the sentinel.
    /// </summary>
    public static bool FingerprintMatches(string? cached, string current)
    {
        // An exact ordinal match wins first. Otherwise a blank cached value matches only the
        // sentinel: "" against "none" is true, and "" against "sha256:…" is false.
        if (string.Equals(cached, current, StringComparison.Ordinal)) return true;
        return string.IsNullOrWhiteSpace(cached) && string.Equals(current, NoScopeFingerprint, StringComparison.Ordinal);
    }

    /// <summary>
    /// Keeps only the values in the definition's vocabulary (ordinal, case-preserving), in their recorded order.
    /// </summary>
    private static List<string>? Known(List<string>? values, IReadOnlyList<string> vocabulary) => values?
        .Where(v => vocabulary.Contains(v, StringComparer.Ordinal))
        .ToList();

    private static void AppendList(StringBuilder sb, string label, List<string>? values)
    {
        // Null and empty lists write nothing, not even the label.
        if (values is not { Count: > 0 }) return;
        sb.AppendLine($"- {label}: {Quote(values)}");
    }

    private static string Quote(IEnumerable<string> values) =>
        string.Join(", ", values.Select(v => "`" + v + "`"));

    /// <summary>
    /// An undefined enum value falls through to "unrecorded."
    /// </summary>
    private static string DescribeSource(ClassificationSource source) => source switch
    {
        ClassificationSource.Triage => "triage — a person confirmed this classification.",
        ClassificationSource.Manual => "manual — a person hand-picked these tags.",
        ClassificationSource.Generated => "generated — a batch tool materialised this profile; nobody confirmed it.",
        _ => "unrecorded."
    };

    /// <summary>
    /// Matching is exact and case-sensitive. Null or unknown returns null, which suppresses the
    /// line.
    /// </summary>
    private static string? DescribeExclusionBasis(string? basis) => basis switch
    {
        "NotAnAiSystem" => "Not an AI system (Art 3(1))",
        "DefenceOrNationalSecurity" => "Military, defence or national security (Art 2(3))",
        "ScientificResearchOnly" => "Scientific research and development only (Art 2(6))",
        "PreMarketResearchTestingDevelopment" => "Pre-market research, testing or development (Art 2(8))",
        "PersonalNonProfessional" => "Purely personal, non-professional use (Art 2(10))",
        "FreeAndOpenSource" => "Free and open-source licence (Art 2(12))",
        _ => null
    };
}
