using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Calsatix.Nori.Cli.Models;

namespace Calsatix.Nori.Cli.Core.Classification;

/// <summary>
/// Confirms a triage-proposed classification and writes it to configuration.
///
/// This is a separate code path from <see cref="ClassificationOrchestrator" />,
/// and its separation is the whole point. The agent can <i>set</i> a
/// <see cref="ClassificationProposal" /> — it is a frozen payload carried on a
/// turn — but this service refuses to turn that proposal into a recorded
/// classification without an explicit confirmation, matched against the
/// persisted session and attributed to an accountable identity.
///
/// That boundary is what makes the record signed off rather than inferred. A
/// triage proposal is not a recorded classification; this service is the thing
/// that promotes one into a recorded determination, and it can only do so
/// through a path the model never reaches.
/// </summary>
public class ClassificationConfirmService
{
    private readonly Func<DateTimeOffset> _clock;
    private readonly Func<(string OsUser, string Machine)> _localIdentity;

    /// <summary>
    /// Both default to the real UTC clock and the process environment. Passing either one replaces
    /// it, so the timestamp and attribution can be fixed by the caller.
    /// </summary>
    public ClassificationConfirmService(
        Func<DateTimeOffset>? clock = null,
        Func<(string OsUser, string Machine)>? localIdentity = null)
    {
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _localIdentity = localIdentity ?? (() => (Environment.UserName, Environment.MachineName));
    }

    /// <summary>
    /// Writes the proposal in <paramref name="dataDirectory" />'s triage session
    /// to <paramref name="configJsonPath" /> as a confirmed classification.
    /// </summary>
    public ConfirmClassificationResult Confirm(
        string configJsonPath,
        string dataDirectory,
        ConfirmClassificationExecutionScope scope)
    {
        // 1. Snapshot. Every check and the write run against these exact bytes.
        byte[] snapshot;
        // Nothing has been written at this point, so a read failure leaves the project untouched.
        try
        {
            snapshot = File.ReadAllBytes(configJsonPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Fail(
                ConfirmClassificationCode.ConfigWriteFailed,
                $"config.json could not be read at '{configJsonPath}': {ex.Message}");
        }

        // Kept for step 8, which rejects the write unless the file still hashes to this value.
        var snapshotHash = Hash(snapshot);

        // Read from the snapshot bytes, not the file. Only an unreadable record blocks here; a
        // readable existing record goes on to be replaced in step 9.
        var existing = ClassificationRecordReader.Read(snapshot);
        if (existing.State == ClassificationRecordState.Unreadable)
        {
            return Fail(
                ConfirmClassificationCode.ExistingRecordUnreadable,
                "This project already has a classification record that cannot be read, so it will not " +
                $"be overwritten: {existing.Reason} Repair or remove project.classification by hand first.");
        }

        // 2. The proposal. It is read from the same data directory the turn that
        //    produced it wrote to, and from nowhere else.
        var session = ClassificationOrchestrator.ReadSession(dataDirectory);
        if (session is null)
        {
            return Fail(ConfirmClassificationCode.NoUsableSession,
                "No triage session was found. Run a triage turn before confirming.");
        }

        // An ordinal comparison, so ids differing only in case are treated as different sessions.
        if (!string.Equals(session.SessionId, scope.SessionId, StringComparison.Ordinal))
        {
            return Fail(
                ConfirmClassificationCode.NoUsableSession,
                $"The persisted triage session '{session.SessionId}' is not the one being confirmed " +
                $"('{scope.SessionId}').");
        }

        // A missing or non-GUID policyId is reported as a policy mismatch, since there is nothing
        // to match the session against.
        if (!TryReadPolicyId(snapshot, out var configPolicyId))
        {
            return Fail(ConfirmClassificationCode.PolicyMismatch,
                "config.json has no valid project.policyId.");
        }

        if (configPolicyId != session.PolicyId)
        {
            return Fail(
                ConfirmClassificationCode.PolicyMismatch,
                $"The triage session was run against policy {session.PolicyId} but this project is " +
                $"configured for {configPolicyId}.");
        }

        // A session without a schema version carries no proposal. Declining to
        // confirm is what stops an old transcript quietly becoming a
        // classification.
        if (session.SchemaVersion is null)
        {
            return Fail(ConfirmClassificationCode.NoUsableSession,
                "The triage session predates this feature and carries no proposal. Run a triage turn first.");
        }

        // Requires an exact match. Sessions from both older and newer schema versions are refused.
        if (session.SchemaVersion != ClassificationOrchestrator.ClassificationSessionSchemaVersion)
        {
            return Fail(ConfirmClassificationCode.NoUsableSession,
                $"The triage session declares schema version {session.SchemaVersion}; this build " +
                $"understands {ClassificationOrchestrator.ClassificationSessionSchemaVersion}.");
        }

        if (session.LatestProposal is null)
        {
            return Fail(ConfirmClassificationCode.NoUsableSession,
                "The triage has not proposed a classification yet.");
        }

        // A proposal whose facts could not be resolved has no tags, so confirming
        // would record an empty applicable set — which is what silently switches
        // every trigger transform off.
        if (!string.IsNullOrEmpty(session.LatestResolveError))
        {
            return Fail(ConfirmClassificationCode.UnknownTriggerFact,
                "The proposed classification could not be resolved to applicability tags: " +
                session.LatestResolveError);
        }

        // Only null is refused here. An empty tag list passes and is compared against the
        // re-resolved tags in step 6.
        if (session.LatestResolvedTags is null)
        {
            return Fail(ConfirmClassificationCode.NoUsableSession,
                "The proposed classification has no resolved tags. Run another triage turn.");
        }

        // 3. The same local mapping the triage resolved with.
        if (!CliClassificationRegistry.TryGet(configPolicyId, out var definition))
        {
            return Fail(ConfirmClassificationCode.NoLocalDefinition,
                $"Policy {configPolicyId} has no local classification resolver in this build.");
        }

        // A proposal made before the mapping changed is misleading no matter how
        // consistent it is with itself: switching on the wrong tags, or off the
        // right ones, is a build of the wrong dossier. So a version mismatch is a
        // refusal, not a warning — and it is checked before the payload itself
        // is validated.
        if (!string.Equals(session.LatestProposalDefinitionVersion, definition.DefinitionVersion, StringComparison.Ordinal))
        {
            return Fail(ConfirmClassificationCode.StaleProposal,
                $"The classification mapping changed since this proposal was made (previewed under " +
                $"'{session.LatestProposalDefinitionVersion}', now '{definition.DefinitionVersion}'). " +
                $"Run another triage turn so the tags you approve are the tags recorded.");
        }

        // 4. Validate the frozen payload field by field. The payload came through
        //    the model and may not carry what it appears to say.
        var proposal = session.LatestProposal;
        // This checks presence and shape only. The tokens themselves are parsed against the
        // vocabulary just below.
        var payloadError = ValidateProposal(session);
        if (payloadError is not null)
        {
            return Fail(ConfirmClassificationCode.UnparseableClassification, payloadError);
        }

        CliRiskOutcome outcomes;
        CliOperatorRole roles;
        try
        {
            // Strict parsing throws ArgumentException on any token outside the definition's known
            // outcomes or roles.
            outcomes = ClassificationOrchestrator.ParseFlagsStrict<CliRiskOutcome>(
                proposal.Outcomes, definition.KnownOutcomes, "outcome");
            roles = ClassificationOrchestrator.ParseFlagsStrict<CliOperatorRole>(
                proposal.Roles, definition.KnownRoles, "role");
        }
        catch (ArgumentException ex)
        {
            // A partially understood outcome set is not recorded.
            return Fail(ConfirmClassificationCode.UnparseableClassification,
                ex.Message + " The classification was not recorded — a partially understood outcome set " +
                "would produce a record that looks fully determined while missing a duty.");
        }

        if (outcomes == CliRiskOutcome.None)
        {
            // An empty outcome set would be recorded as a classification that
            // determined nothing.
            return Fail(ConfirmClassificationCode.UnparseableClassification,
                "The proposal resolved to no recognised outcomes. An empty outcome set would be recorded " +
                "as a classification that determined nothing, which is indistinguishable from a " +
                "legitimate out-of-scope determination.");
        }

        // OutOfScope must stand alone. For example, OutOfScope|HighRisk is refused, while
        // OutOfScope on its own proceeds.
        if (outcomes.HasFlag(CliRiskOutcome.OutOfScope) && outcomes != CliRiskOutcome.OutOfScope)
        {
            return Fail(ConfirmClassificationCode.UnparseableClassification,
                "The proposal combines OutOfScope with other outcomes (" + outcomes + "). Out of scope ends " +
                "the decision path, so this is a malformed proposal - confirming it would resolve to no " +
                "applicable controls and silently drop the duties the other outcomes imply. Run another " +
                "triage turn.");
        }

        // High-risk needs a role — whether the deployer is a provider or a
        // deployer decides which obligations apply, and 89 versus 15 controls is
        // not a default that can be picked.
        var isHighRisk = outcomes.HasFlag(CliRiskOutcome.HighRisk) || outcomes.HasFlag(CliRiskOutcome.HighRiskDerogated);
        if (isHighRisk && roles == CliOperatorRole.None)
        {
            return Fail(ConfirmClassificationCode.OperatorRoleRequired,
                "The proposal is high-risk but names no operator role. Whether you are the provider or " +
                "the deployer decides which obligations apply — the provider set is 89 controls and the " +
                "deployer set is 15 — so it cannot be recorded as unknown. Run another triage turn and " +
                "state the role.");
        }

        // OutOfScope is the determination that the Act does not apply at all,
        // and it switches off every applicability-tagged transform. Recording it
        // without a ground dismisses the entire dossier without saying why, so
        // the ground is required — and a ground without OutOfScope is refused.
        var outOfScope = outcomes.HasFlag(CliRiskOutcome.OutOfScope);
        // The basis is trimmed first, so a whitespace-only basis counts as no basis.
        var basis = proposal.ExclusionBasis?.Trim();
        var hasBasis = !string.IsNullOrEmpty(basis);

        if (outOfScope && !hasBasis)
        {
            return Fail(ConfirmClassificationCode.ScopeExclusionBasisRequired,
                "The proposal is out of scope but names no legal ground. That determination switches off " +
                "every mandatory obligation, so it cannot be recorded as an unexplained bit — Article 2 " +
                "has six distinct exclusions and the dossier has to say which one it relies on. Run " +
                "another triage turn and establish the basis.");
        }

        if (hasBasis && !outOfScope)
        {
            return Fail(ConfirmClassificationCode.ScopeExclusionBasisRequired,
                $"The proposal names the scope-exclusion basis '{basis}' but its outcomes are " +
                $"'{string.Join(", ", proposal.Outcomes)}', which are IN scope. A system cannot be both " +
                "excluded from the Act and classified under it. Re-run the triage.");
        }

        // The basis is parsed strictly, by exact member name, for the same reason
        // the outcome and role tokens are: a near-miss must not mint a
        // plausible-looking legal ground.
        if (hasBasis)
        {
            // Enum.TryParse also accepts numeric strings such as "3" and comma-separated lists of
            // names. The ordinal GetNames check ensures the text is exactly one member name, and
            // None is refused explicitly.
            if (!Enum.TryParse<CliScopeExclusionBasis>(basis, ignoreCase: false, out var parsed)
                || parsed == CliScopeExclusionBasis.None
                || !Enum.GetNames<CliScopeExclusionBasis>().Contains(basis, StringComparer.Ordinal))
            {
                return Fail(ConfirmClassificationCode.UnknownExclusionBasis,
                    $"'{basis}' is not a recognised Article 2/3 exclusion ground. Known grounds: " +
                    $"{string.Join(", ", Enum.GetNames<CliScopeExclusionBasis>().Where(n => n != nameof(CliScopeExclusionBasis.None)))}. " +
                    "Parsed strictly by exact member name, for the same reason the outcome and role tokens " +
                    "are: a near-miss must not mint a plausible-looking legal basis.");
            }
        }

        // 5. Triage confidence would otherwise be a warning an operator can read
        //    past, leaving a low-confidence proposal recorded as a confident dossier.
        if (string.Equals(proposal.Confidence?.Trim(), "Low", StringComparison.OrdinalIgnoreCase))
        {
            return Fail(ConfirmClassificationCode.ConfidenceTooLow,
                "The triage reported LOW confidence in this classification. It decides which obligations " +
                "apply — including, for a minimal-risk or out-of-scope determination, that almost none " +
                "do — so it cannot be recorded until the triage can state it with confidence. Answer the " +
                "outstanding questions and run another turn.");
        }

        // 6. Re-resolve now. The triage resolved the same proposal already; doing
        //    it again here means the tags written below are computed at the
        //    moment of confirmation, not copied out of the session.
        var proposedTriggers = (proposal.Triggers ?? [])
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();

        List<string> resolvedTags;
        try
        {
            // Sorted ordinally so the comparison below ignores ordering. An ArgumentException from
            // ResolveTags is reported as an unknown trigger fact.
            resolvedTags = definition.ResolveTags(outcomes, roles, proposedTriggers)
                .OrderBy(t => t, StringComparer.Ordinal)
                .ToList();
        }
        catch (ArgumentException ex)
        {
            return Fail(ConfirmClassificationCode.UnknownTriggerFact, ex.Message);
        }

        // The tags the dossier will be built on must be the tags the operator
        // was shown. Confirming a pair that disagree is not something to correct
        // silently in either direction.
        var previewedTags = session.LatestResolvedTags
            .OrderBy(t => t, StringComparer.Ordinal)
            .ToList();

        if (!resolvedTags.SequenceEqual(previewedTags, StringComparer.Ordinal))
        {
            return Fail(
                ConfirmClassificationCode.StaleProposal,
                $"The applicability tags resolved now differ from those shown when the proposal was made " +
                $"(previewed [{string.Join(", ", previewedTags)}], now [{string.Join(", ", resolvedTags)}]). " +
                $"Run another triage turn.");
        }

        // 7. Build the record. Provenance is required — a recorded classification
        //    with no attributable confirmer is an anonymous one.
        ClassificationRecord record;
        try
        {
            // BuildRecord throws InvalidOperationException only when the local user or machine
            // name is blank.
            record = BuildRecord(configPolicyId, definition, proposal, resolvedTags, scope.Actor, session.SessionId);
        }
        catch (InvalidOperationException ex)
        {
            return Fail(ConfirmClassificationCode.ProvenanceUnavailable, ex.Message);
        }

        // 8. Race check: config.json must be byte-for-byte what was snapshotted.
        //    An atomic replacement on top of a concurrent edit is a silent loss of
        //    someone else's work.
        try
        {
            // The hash is compared with SHA-256 of the current bytes, so any change at all counts,
            // including whitespace.
            if (!Hash(File.ReadAllBytes(configJsonPath)).AsSpan().SequenceEqual(snapshotHash))
            {
                return Fail(
                    ConfirmClassificationCode.ConfigChangedUnderUs,
                    "config.json changed while the classification was being confirmed; nothing was written. " +
                    "Close other windows editing this project and try again.");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Fail(ConfirmClassificationCode.ConfigWriteFailed,
                "config.json could not be re-read before writing: " + ex.Message);
        }

        // 9. Write. Re-serialise the snapshot with the new keys set and replace
        //    atomically; nothing else in the file is touched.
        try
        {
            // The patch is applied to the snapshot bytes rather than a fresh read; the hash check
            // has just shown the two are equal.
            var updated = PatchConfig(snapshot, record, resolvedTags);
            WriteAtomically(configJsonPath, updated);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return Fail(ConfirmClassificationCode.ConfigWriteFailed,
                "The classification record could not be written: " + ex.Message);
        }

        // 10. Verify before declaring success. A replace that landed but could not
        //     be read back is reported as such — a blind retry could then clobber a
        //     record that actually committed.
        try
        {
            // Reads back from disk through the same reader used for existing records. Matches then
            // compares both records by their serialised form.
            var reread = ClassificationRecordReader.Read(configJsonPath);
            if (!reread.IsRecorded || !Matches(reread.Record!, record))
            {
                // The record is returned even though unverified, so the caller can compare it
                // against what is on disk.
                return new ConfirmClassificationResult(
                    ConfirmClassificationCode.WrittenButUnverified,
                    "The classification record was written but could not be verified afterwards. It may have " +
                    "committed — re-read config.json before retrying, because a blind retry would overwrite " +
                    "a record that did land.",
                    record);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new ConfirmClassificationResult(
                ConfirmClassificationCode.WrittenButUnverified,
                "The classification record was written but verification failed: " + ex.Message,
                record);
        }

        return new ConfirmClassificationResult(
            ConfirmClassificationCode.Success, "Classification confirmed.", record);
    }

    private ClassificationRecord BuildRecord(
        Guid policyId,
        ICliClassificationDefinition definition,
        ClassificationProposal proposal,
        List<string> tags,
        ConfirmingActorInput? actor,
        string? sessionId)
    {
        // Attribution is resolved at build time. An empty or whitespace user or machine name
        // aborts before anything is written.
        var (osUser, machine) = _localIdentity();
        if (string.IsNullOrWhiteSpace(osUser) || string.IsNullOrWhiteSpace(machine))
        {
            throw new InvalidOperationException(
                "The local OS user or machine name could not be determined, so the confirmation could not " +
                "be attributed. Nothing was written — a record without provenance is not an audit record.");
        }

        var confidence = proposal.Confidence?.Trim();
        // Maps confidence to a canonical spelling. For example, "high " becomes "High", and any
        // unrecognised value becomes null. Low cannot reach here because step 5 refused it.
        var canonicalConfidence = string.Equals(confidence, "Low", StringComparison.OrdinalIgnoreCase)
            ? "Low"
            : string.Equals(confidence, "Medium", StringComparison.OrdinalIgnoreCase)
                ? "Medium"
                : string.Equals(confidence, "High", StringComparison.OrdinalIgnoreCase)
                    ? "High"
                    : null;

        // The timestamp uses the round-trip "O" format on a UTC DateTime, so it ends in "Z".
        // Triggers are normalised exactly as in step 6. Blank actor fields become null so that
        // ToJson omits them.
        return new ClassificationRecord
        {
            SchemaVersion = ClassificationRecordReader.SupportedSchemaVersion,
            Source = ClassificationSource.Triage,
            PolicyId = policyId,
            RecordedUtc = _clock().UtcDateTime.ToString("O"),
            ApplicabilityTags = tags,
            DefinitionVersion = definition.DefinitionVersion,
            SessionId = sessionId,
            Outcomes = NormaliseNames(proposal.Outcomes, definition.KnownOutcomes),
            Roles = NormaliseNames(proposal.Roles, definition.KnownRoles),
            Triggers = (proposal.Triggers ?? [])
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Select(t => t.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToList(),
            Confidence = canonicalConfidence,
            ExclusionBasis = string.IsNullOrWhiteSpace(proposal.ExclusionBasis) ? null : proposal.ExclusionBasis.Trim(),
            Summary = proposal.Summary,
            Rationale = (proposal.Rationale ?? [])
                .Select(r => new ClassificationRationaleEntry
                {
                    Step = r.Step,
                    Article = r.Article,
                    Determination = r.Determination,
                    Explanation = r.Explanation
                })
                .ToList(),
            ConfirmedBy = new ClassificationActor
            {
                OsUser = osUser,
                Machine = machine,
                AccountId = string.IsNullOrWhiteSpace(actor?.AccountId) ? null : actor!.AccountId,
                Name = string.IsNullOrWhiteSpace(actor?.Name) ? null : actor!.Name,
                Email = string.IsNullOrWhiteSpace(actor?.Email) ? null : actor!.Email,
                SelfAsserted = true
            }
        };
    }

    /// <summary>
    /// Maps model-supplied outcome/role tokens to the vocabulary's canonical
    /// names, dropping anything the vocabulary does not contain. Only reached
    /// when the tokens have already round-tripped cleanly, so nothing is
    /// silently lost here.
    /// </summary>
    private static List<string> NormaliseNames(List<string>? raw, IReadOnlyList<string> vocabulary)
    {
        // Tokens are matched exactly after trimming, so "highrisk" is dropped when the vocabulary
        // holds "HighRisk". Repeated tokens collapse to one.
        return (raw ?? [])
            .Select(n => vocabulary.FirstOrDefault(v => string.Equals(v, n?.Trim(), StringComparison.Ordinal)))
            .Where(n => n is not null)
            .Select(n => n!)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    private static string? ValidateProposal(ClassificationSession session)
    {
        var p = session.LatestProposal;
        // The timestamp must parse under the invariant culture, so it does not depend on the
        // machine's locale.
        if (string.IsNullOrWhiteSpace(session.LatestProposalUtc)
            || !DateTimeOffset.TryParse(session.LatestProposalUtc, System.Globalization.CultureInfo.InvariantCulture, out _))
        {
            return "The persisted proposal has no usable timestamp.";
        }

        if (string.IsNullOrWhiteSpace(p.Summary))
        {
            return "The persisted proposal has no summary.";
        }

        if (p.Outcomes is null || p.Outcomes.Count == 0)
        {
            return "The persisted proposal names no outcomes.";
        }

        if (p.Rationale is null || p.Rationale.Count == 0)
        {
            return "The persisted proposal has no rationale, so the decision path behind it cannot be recorded.";
        }

        // A null entry is refused here just as a blank field is.
        if (p.Rationale.Any(r => r is null || string.IsNullOrWhiteSpace(r.Step)
            || string.IsNullOrWhiteSpace(r.Determination) || string.IsNullOrWhiteSpace(r.Explanation)))
        {
            return "The persisted proposal has a rationale entry with a blank step, determination or explanation.";
        }

        // At least one step must cite an article. A rationale with no citation
        // tells an operator *what* it decided and nothing about *why*, and a
        // classification that cannot be traced to the regulation is not an
        // audit record of one.
        if (!p.Rationale.Any(r => !string.IsNullOrWhiteSpace(r.Article)))
        {
            return "The persisted proposal cites no article on any rationale step, so the determination " +
                   "could not be traced to the regulation.";
        }

        return null;
    }

    /// <summary>
    /// Serialises a record for config.json's project.classification.
    ///
    /// Internal rather than private because the set of JSON field names this writes
    /// is one half of a contract whose other half is
    /// <see cref="ClassificationRecordReader" />, which reads a record back out of
    /// this format.
    /// </summary>
    internal static JsonObject ToJson(ClassificationRecord r)
    {
        // Source is written in lower case, so Triage becomes "triage".
        var obj = new JsonObject
        {
            ["schemaVersion"] = r.SchemaVersion,
            ["source"] = r.Source.ToString().ToLowerInvariant(),
            ["policyId"] = r.PolicyId.ToString(),
            ["recordedUtc"] = r.RecordedUtc,
            ["applicabilityTags"] = new JsonArray(r.ApplicabilityTags.Select(t => (JsonNode)JsonValue.Create(t)!).ToArray())
        };

        // The decision-path fields are only meaningful for a triage-recorded
        // determination; a record from any other source carries tags alone.
        if (r.Source == ClassificationSource.Triage)
        {
            obj["definitionVersion"] = r.DefinitionVersion;
            obj["sessionId"] = r.SessionId;
            obj["outcomes"] = new JsonArray((r.Outcomes ?? []).Select(o => (JsonNode)JsonValue.Create(o)!).ToArray());
            obj["roles"] = new JsonArray((r.Roles ?? []).Select(o => (JsonNode)JsonValue.Create(o)!).ToArray());
            obj["triggers"] = new JsonArray((r.Triggers ?? []).Select(o => (JsonNode)JsonValue.Create(o)!).ToArray());
            // A null confidence or basis is written as an explicit JSON null, not omitted.
            obj["confidence"] = r.Confidence is null ? null : JsonValue.Create(r.Confidence);
            obj["exclusionBasis"] = r.ExclusionBasis is null ? null : JsonValue.Create(r.ExclusionBasis);
            obj["summary"] = r.Summary;

            obj["rationale"] = new JsonArray((r.Rationale ?? []).Select(e => (JsonNode)new JsonObject
            {
                ["step"] = e.Step,
                ["article"] = e.Article,
                ["determination"] = e.Determination,
                ["explanation"] = e.Explanation
            }).ToArray());
        }

        if (r.ConfirmedBy is not null)
        {
            // selfAsserted is always written as true, whatever the record's own value is.
            var confirmation = new JsonObject
            {
                ["osUser"] = r.ConfirmedBy.OsUser,
                ["machine"] = r.ConfirmedBy.Machine,
                ["selfAsserted"] = true
            };
            // Optional actor fields are omitted when null, so an absent key means the value was
            // not supplied.
            if (r.ConfirmedBy.AccountId is not null)
            {
                confirmation["accountId"] = r.ConfirmedBy.AccountId;
            }

            if (r.ConfirmedBy.Name is not null)
            {
                confirmation["name"] = r.ConfirmedBy.Name;
            }

            if (r.ConfirmedBy.Email is not null)
            {
                confirmation["email"] = r.ConfirmedBy.Email;
            }

            obj["confirmedBy"] = confirmation;
        }

        return obj;
    }

    /// <summary>
    /// A string form of a record, for comparing the value written with the value
    /// read back. Built on top of <see cref="ToJson" />, so no second definition
    /// of "the record's content" exists for the two to drift apart.
    /// </summary>
    internal static string Canonical(ClassificationRecord r)
    {
        // JsonObject keeps insertion order and ToJson always inserts in the same order. Two
        // records with equal content therefore produce identical strings.
        return ToJson(r).ToJsonString();
    }

    private static bool Matches(ClassificationRecord actual, ClassificationRecord expected)
    {
        return string.Equals(Canonical(actual), Canonical(expected), StringComparison.Ordinal);
    }

    private static byte[] PatchConfig(byte[] snapshot, ClassificationRecord record, List<string> tags)
    {
        // A root that is not an object throws JsonException, which step 9 reports as a write
        // failure.
        var root = JsonNode.Parse(snapshot) as JsonObject
                   ?? throw new JsonException("config.json is not a JSON object.");

        // TryReadPolicyId has already required project to be an object, so this branch only
        // creates it when that is no longer true.
        var project = root["project"] as JsonObject;
        if (project is null)
        {
            project = new JsonObject();
            root["project"] = project;
        }

        // The top-level tags mirror the record's tags, so both places in the file carry the same
        // list.
        project["applicabilityTags"] = new JsonArray(tags.Select(t => (JsonNode)JsonValue.Create(t)!).ToArray());
        project["profileConfigured"] = true;
        project["classification"] = ToJson(record);

        // Indented output. Every key not set above keeps its position and value from the snapshot.
        var options = new JsonSerializerOptions { WriteIndented = true };
        return System.Text.Encoding.UTF8.GetBytes(root.ToJsonString(options));
    }

    private static void WriteAtomically(string path, byte[] content)
    {
        var dir = Path.GetDirectoryName(path)!;
        // The temp file sits in the target's directory so the move stays on one volume. The random
        // name keeps concurrent confirmations from sharing a temp file.
        var temp = Path.Combine(dir, $"config.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllBytes(temp, content);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp path no longer exists, so this only cleans up after
            // a failed write or move.
            if (File.Exists(temp))
            {
                try
                {
                    File.Delete(temp);
                }
                catch
                {
                    // Best effort only; a leftover temp file is harmless.
                }
            }
        }
    }

    private static bool TryReadPolicyId(byte[] snapshot, out Guid policyId)
    {
        policyId = Guid.Empty;
        try
        {
            // A missing or non-object project yields false rather than an exception.
            if (JsonNode.Parse(snapshot) is not JsonObject root || root["project"] is not JsonObject project)
            {
                return false;
            }

            // GetValue<string?> throws InvalidOperationException when policyId is not a JSON
            // string, for example a number. That is caught below and returns false.
            return Guid.TryParse(project["policyId"]?.GetValue<string?>(), out policyId);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return false;
        }
    }

    private static byte[] Hash(byte[] content) => SHA256.HashData(content);

    /// <summary>
    /// Failure results never carry a record.
    /// </summary>
    private static ConfirmClassificationResult Fail(ConfirmClassificationCode code, string message)
    {
        return new ConfirmClassificationResult(code, message, null);
    }
}
