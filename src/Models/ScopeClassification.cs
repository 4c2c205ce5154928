using Calsatix.Nori.Cli.Core;

namespace Calsatix.Nori.Cli.Models
{
    /// <summary>
    /// One rationale entry of a caller-proposed classification
    /// (constitution §13.4).
    /// </summary>
    public class ClassificationRationaleLine
    {
        public string Step { get; set; } = string.Empty;

        public string Determination { get; set; } = string.Empty;

        public string Explanation { get; set; } = string.Empty;

        public string? Article { get; set; }
    }

    /// <summary>
    /// Caller-proposed classification (constitution §13.4). The caller NEVER writes the
    /// stored classification record; the harness writes it via classification.resolve after
    /// the human confirms.
    /// </summary>
    public class ClassificationProposal
    {
        public List<string> Outcomes { get; set; } = new();

        public List<string> Roles { get; set; } = new();

        public string? ExclusionBasis { get; set; }

        public List<string> Triggers { get; set; } = new();

        public List<ClassificationRationaleLine> Rationale { get; set; } = new();

        /// <summary>
        /// If the caller leaves Confidence out of the JSON, this initializer stays in place and the
        /// proposal reads as "Medium".
        /// </summary>
        public string Confidence { get; set; } = "Medium";

        public string Summary { get; set; } = string.Empty;
    }

    /// <summary>
    /// Proposal is nullable, so a turn can return a message without offering a proposal. Code that
    /// reads it must handle null.
    /// </summary>
    public class ClassificationTurnResult
    {
        public ClassificationTurnKind Kind { get; set; }

        public string Message { get; set; } = string.Empty;

        public ClassificationProposal? Proposal { get; set; }
    }

    public class ClassificationSession
    {
        /// <summary>
        /// Nullable, so a session file written without this field loads with null instead of
        /// failing.
        /// </summary>
        public int? SchemaVersion { get; set; }

        public Guid PolicyId { get; set; }

        public string SessionId { get; set; } = string.Empty;

        /// <summary>
        /// Kept as text and never parsed on load, so its format is whatever the writer chose.
        /// </summary>
        public string? UpdatedUtc { get; set; }

        public List<ClassificationChatMessage> Transcript { get; set; } = new();

        /// <summary>
        /// Last successful proposal, cached so a "confirm" turn can resolve it
        /// without a second provider round-trip.
        /// </summary>
        public ClassificationProposal? LatestProposal { get; set; }

        public string? LatestProposalUtc { get; set; }

        /// <summary>Definition names the cached proposal's vocabulary resolved
        /// to as applicability tags.</summary>
        public List<string>? LatestResolvedTags { get; set; }

        /// <summary>If the last proposal's Outcome/Role/ExclusionBasis vocabulary
        /// could not be resolved against this policy, the reason — recorded here
        /// so a later confirm can surface it rather than resolving as if nothing
        /// were wrong.</summary>
        public string? LatestResolveError { get; set; }

        /// <summary>The definition_version the cached proposal's
        /// LatestResolvedTags were captured under — the read-contract version
        /// active when that proposal was made.</summary>
        public string? LatestProposalDefinitionVersion { get; set; }
    }

    /// <summary>
    /// One rationale entry as recorded on the classification record. Distinct
    /// from <see cref="ClassificationRationaleLine"/> (the caller's proposal
    /// shape, constitution §13.4).
    /// </summary>
    public class ClassificationRationaleEntry
    {
        public string Step { get; set; } = string.Empty;

        public string Determination { get; set; } = string.Empty;

        public string Explanation { get; set; } = string.Empty;

        public string? Article { get; set; }
    }

    /// <summary>
    /// Who confirmed the classification. OsUser and Machine are the OS-reported
    /// values — present on every run. AccountId/Name/Email are nullable because
    /// they are populated from a caller assertion that the CLI cannot itself
    /// verify (no authentication exists on this surface, constitution.md §11.1),
    /// and SelfAsserted records that fact explicitly so the record cannot be
    /// mistaken for one the CLI observed.
    /// </summary>
    public class ClassificationActor
    {
        public string? AccountId { get; set; }

        public string? Name { get; set; }

        public string? Email { get; set; }

        public string OsUser { get; set; } = string.Empty;

        public string Machine { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to true, so a record built without setting it is marked as asserted rather than
        /// observed.
        /// </summary>
        public bool SelfAsserted { get; set; } = true;
    }

    /// <summary>
    /// Durable classification artifact (constitution §13.5). Valid runs cannot
    /// proceed without a ClassificationRecord; the harness rejects unresolved
    /// or error-sourced classifications at run start. ApplicabilityTags is the
    /// confirmed tag set — the single key control applicability is derived from
    /// at run time, never from Outcomes/Roles or a separately stored list.
    /// </summary>
    public class ClassificationRecord
    {
        /// <summary>
        /// Not nullable, so a record that lacks this field loads with 0.
        /// </summary>
        public int SchemaVersion { get; set; }

        public ClassificationSource Source { get; set; }

        public Guid PolicyId { get; set; }

        public string? DefinitionVersion { get; set; }

        public string? SessionId { get; set; }

        public List<string>? Outcomes { get; set; }

        public List<string>? Roles { get; set; }

        /// <summary>
        /// Not null by default, unlike Outcomes and Roles. When the field is missing from JSON this
        /// stays an empty list, which means no tags rather than null. An explicit JSON null would
        /// still set it to null.
        /// </summary>
        public List<string> ApplicabilityTags { get; set; } = new();

        public string? ExclusionBasis { get; set; }

        public List<string>? Triggers { get; set; }

        public string? Confidence { get; set; }

        public string? Summary { get; set; }

        public List<ClassificationRationaleEntry>? Rationale { get; set; }

        public ClassificationActor? ConfirmedBy { get; set; }

        public string RecordedUtc { get; set; } = string.Empty;
    }

    /// <summary>
    /// On-disk shape of <c>wiki/_doc_index.json</c>, so agents can call
    /// <c>get_document_index</c> instead of listing the directory and relying
    /// on filename semantics (constitution §19.6.4).
    /// </summary>
    public class DocIndexManifest
    {
        /// <summary>
        /// A manifest without a Version field loads as "1.0".
        /// </summary>
        public string Version { get; set; } = "1.0";

        public List<DocIndexEntry> Documents { get; set; } = new();
    }
}
