/*
 * Reads a project's config JSON and sorts its project.classification entry into absent, usable or
 * unusable, returning the state with a reason. Read(path) loads the file's bytes and passes them
 * to Read(bytes). That overload parses the JSON, walks root, then project, then classification,
 * and hands a non-empty object to Validate. Validate checks the fields every record shares: schema
 * version, source, policy id, UTC timestamp and tags. It builds a ClassificationRecord and then
 * dispatches on source to a per-source check that fills in or forbids the remaining fields.
 * Failures come back as an Unreadable result carrying the message, and the helpers share only
 * read-only static arrays.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Calsatix.Nori.Cli.Models;

namespace Calsatix.Nori.Cli.Core.Classification;

/// <summary>
/// The result of reading a recorded classification out of <c>.nori/config.json</c>. Keys are read one by
/// one, and unknown keys are ignored rather than rejected, so an extra field does not deny a read.
/// </summary>
public sealed record ClassificationRecordResult(
    ClassificationRecordState State,
    ClassificationRecord? Record,
    string Reason)
{
    /// <summary><see langword="true" /> when there is a record to validate against.</summary>
    public bool IsRecorded => State == ClassificationRecordState.Recorded;
}

/// <summary>
/// Callers branch on these three states; only Recorded comes with a non-null Record.
/// </summary>
public enum ClassificationRecordState
{
    /// <summary>
    /// Absent, or an empty object. Not a malfunction — the profile predates AP-262 or was configured
    /// without a classification.
    /// </summary>
    NotRecorded,

    /// <summary>A record this build can read and stand behind.</summary>
    Recorded,

    /// <summary>
    /// Present but not something this build can stand behind: unreadable JSON, a source this build has
    /// never heard of, a schema it does not recognise, or a record that is missing or has mangled the
    /// fields it needs.
    /// </summary>
    Unreadable
}

/// <summary>
/// AP-265 — reads the recorded classification context back out of <c>.nori/config.json</c>.
/// </summary>
/// <remarks>
/// Every key is read by name; unknown keys are ignored, not rejected. Nothing is inferred from an
/// absence — when a record cannot be trusted the answer is
/// <see cref="ClassificationRecordState.Unreadable" />, never "no classification".
/// </remarks>
public static class ClassificationRecordReader
{
    /// <summary>The only schema this build reads.</summary>
    public const int SupportedSchemaVersion = 1;

    /// <summary>
    /// Fields that only a triage-sourced record carries. A <see cref="ClassificationSource.Manual" /> or
    /// <see cref="ClassificationSource.Generated" /> record carrying any of them is rejected.
    /// </summary>
    private static readonly string[] TriageOnlyFields =
    [
        "definitionVersion", "sessionId", "summary", "outcomes", "roles",
        "triggers", "rationale", "confidence", "exclusionBasis"
    ];

    /// <summary>
    /// The file-based entry point; it turns a missing or inaccessible file into an Unreadable
    /// result instead of throwing.
    /// </summary>
    public static ClassificationRecordResult Read(string configJsonPath)
    {
        try
        {
            // A missing file counts as Unreadable, not NotRecorded, because the caller named a
            // path that should exist.
            if (!File.Exists(configJsonPath))
                return Unreadable($"config.json was not found at '{configJsonPath}'.");
            return Read(File.ReadAllBytes(configJsonPath));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Only I/O, permission and unsupported-path errors are caught here; any other
            // exception propagates to the caller.
            return Unreadable($"config.json could not be read: {e.Message}");
        }
    }

    /// <summary>
    /// Performs the parse and the structural walk. Absence at any level down to classification
    /// gives NotRecorded; a wrong shape gives Unreadable.
    /// </summary>
    public static ClassificationRecordResult Read(ReadOnlySpan<byte> configJson)
    {
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(configJson.ToArray());
        }
        catch (JsonException e)
        {
            return Unreadable($"config.json is not valid JSON: {e.Message}");
        }

        try
        {
            if (root is not JsonObject rootObject)
                return Unreadable("config.json is not a JSON object.");
            // A missing project key, or a project that is not an object, gives NotRecorded rather
            // than Unreadable.
            if (rootObject["project"] is not JsonObject project)
                return NotRecorded();
            // Both a missing key and an explicit JSON null count as not recorded.
            if (!project.TryGetPropertyValue("classification", out JsonNode? classificationNode) ||
                classificationNode is null)
                return NotRecorded();
            if (classificationNode is not JsonObject classification)
                return Unreadable("project.classification is present but is not a JSON object.");
            // An empty object {} is treated like an absent one, so it is never validated.
            if (classification.Count == 0)
                return NotRecorded();

            return Validate(classification);
        }
        catch (Exception e)
        {
            // Any exception thrown while validating is reported as Unreadable with its message
            // instead of escaping.
            return Unreadable($"project.classification could not be interpreted: {e.Message}");
        }
    }

    /// <summary>
    /// Checks the fields shared by all sources in a fixed order and stops at the first failure.
    /// Only a record that passes every shared check reaches the source-specific validator.
    /// </summary>
    private static ClassificationRecordResult Validate(JsonObject obj)
    {
        // The value must be a JSON number that fits in an int; a quoted "1" is a string and is
        // rejected.
        if (obj["schemaVersion"] is not JsonValue svValue || !svValue.TryGetValue<int>(out int schemaVersion))
            return Unreadable(
                "project.classification has no integer schemaVersion; it was hand-written or truncated and " +
                "will not be interpreted.");
        if (schemaVersion != SupportedSchemaVersion)
            return Unreadable(
                $"project.classification declares schemaVersion {schemaVersion}; this build reads " +
                $"{SupportedSchemaVersion}. A newer record may rely on fields whose absence changes " +
                "meaning, so it is not guessed at.");

        string? sourceText = ReadString(obj, "source");
        // The match is ordinal and case-sensitive, so "Triage" or " triage" is rejected. An absent
        // or non-string source reads as null and shows as "(absent)".
        if (sourceText is not ("triage" or "manual" or "generated"))
            return Unreadable(
                $"project.classification has an unrecognised source '{sourceText ?? "(absent)"}'.");
        ClassificationSource source = sourceText switch
        {
            "triage" => ClassificationSource.Triage,
            "manual" => ClassificationSource.Manual,
            _ => ClassificationSource.Generated
        };

        string? policyIdText = ReadString(obj, "policyId");
        // The value must be a string that Guid.TryParse accepts; a bare number or an object reads
        // as null and fails.
        if (policyIdText is null || !Guid.TryParse(policyIdText, out Guid policyId))
            return Unreadable("project.classification has no valid policyId.");

        string? recordedUtc = ReadString(obj, "recordedUtc");
        // The untrimmed original string is stored; the trim happens only inside the check.
        if (recordedUtc is null || !IsUtcQualified(recordedUtc))
            return Unreadable("project.classification has no usable UTC recordedUtc timestamp.");

        // Absence returns true with null tags, so the null test is what rejects a missing array;
        // its error text is then "is absent.". An empty array passes.
        if (!TryReadStringArray(obj, "applicabilityTags", out List<string>? tags, out string? tagsError) ||
            tags is null)
            return Unreadable($"project.classification.applicabilityTags {tagsError}");

        var record = new ClassificationRecord
        {
            SchemaVersion = schemaVersion,
            Source = source,
            PolicyId = policyId,
            RecordedUtc = recordedUtc,
            ApplicabilityTags = tags
        };

        // Each per-source validator receives the partly filled record and either completes it or
        // rejects the whole read.
        return source switch
        {
            ClassificationSource.Triage => ValidateTriage(obj, record),
            ClassificationSource.Manual => ValidateManual(obj, record),
            ClassificationSource.Generated => ValidateGenerated(obj, record),
            _ => Unreadable($"project.classification has an unhandled source '{source}'.")
        };
    }

    /// <summary>
    /// A triage record must carry non-blank definitionVersion, sessionId and summary, non-empty
    /// outcomes, present roles and triggers, a cited rationale and a self-asserted confirmedBy.
    /// exclusionBasis and confidence are optional.
    /// </summary>
    private static ClassificationRecordResult ValidateTriage(JsonObject obj, ClassificationRecord record)
    {
        record.DefinitionVersion = ReadString(obj, "definitionVersion");
        if (string.IsNullOrWhiteSpace(record.DefinitionVersion))
            return Unreadable(
                "a triage record has no definitionVersion, so the mapping that produced its tags cannot be " +
                "identified.");

        record.SessionId = ReadString(obj, "sessionId");
        if (string.IsNullOrWhiteSpace(record.SessionId))
            return Unreadable("a triage record has no sessionId.");

        // exclusionBasis is copied as read. A missing or non-string value simply leaves it null.
        record.ExclusionBasis = ReadString(obj, "exclusionBasis");

        record.Summary = ReadString(obj, "summary");
        if (string.IsNullOrWhiteSpace(record.Summary))
            return Unreadable("a triage record has no summary.");

        if (!TryReadStringArray(obj, "outcomes", out List<string>? outcomes, out string? outcomesError))
            return Unreadable($"a triage record's outcomes {outcomesError}");
        // An absent outcomes array gets past TryReadStringArray as a success with null values, so
        // this check rejects both the absent and the empty case.
        if (outcomes is null || outcomes.Count == 0)
            return Unreadable(
                "a triage record has no outcomes. An empty outcome set would read as a classification that " +
                "determined nothing, which is indistinguishable from a legitimate OutOfScope determination.");
        record.Outcomes = outcomes;

        // Unlike outcomes, roles and triggers may be empty arrays; only absence or malformed
        // content is rejected.
        if (!TryReadStringArray(obj, "roles", out List<string>? roles, out string? rolesError) || roles is null)
            return Unreadable($"a triage record's roles {rolesError ?? "is absent"}");
        record.Roles = roles;

        if (!TryReadStringArray(obj, "triggers", out List<string>? triggers, out string? triggersError) ||
            triggers is null)
            return Unreadable($"a triage record's triggers {triggersError ?? "is absent"}");
        record.Triggers = triggers;

        // Confidence is checked only when the key holds a non-null value. A non-string value reads
        // as null, fails the match, and is reported as "(non-string)".
        if (obj.TryGetPropertyValue("confidence", out JsonNode? confidenceNode) && confidenceNode is not null)
        {
            string? confidence = ReadString(obj, "confidence");
            // Matching is case-sensitive, so "high" is rejected.
            if (confidence is not ("Low" or "Medium" or "High"))
                return Unreadable(
                    $"a triage record has an unrecognised confidence '{confidence ?? "(non-string)"}'.");
            record.Confidence = confidence;
        }

        if (!TryReadRationale(obj, out List<ClassificationRationaleEntry>? rationale, out string? rationaleError))
            return Unreadable($"a triage record's rationale {rationaleError}");
        record.Rationale = rationale;

        if (!TryReadActor(obj, out ClassificationActor? actor, out string? actorError))
            return Unreadable($"a triage record's confirmedBy {actorError}");
        record.ConfirmedBy = actor;

        return new ClassificationRecordResult(ClassificationRecordState.Recorded, record, string.Empty);
    }

    /// <summary>
    /// A manual record needs a valid confirmedBy and must not contain any triage-only key.
    /// </summary>
    private static ClassificationRecordResult ValidateManual(JsonObject obj, ClassificationRecord record)
    {
        // ContainsKey is true even for a key whose value is null, so "confidence": null alone
        // rejects a manual record.
        var present = TriageOnlyFields.Where(obj.ContainsKey).ToList();
        if (present.Count > 0)
            return Unreadable(
                $"a manual record carries triage-only field(s) [{string.Join(", ", present)}]. A hand-picked " +
                "profile asserts no outcomes, roles or reasoning, so these keys must be omitted entirely " +
                "rather than written as empty values.");

        if (!TryReadActor(obj, out ClassificationActor? actor, out string? actorError))
            return Unreadable($"a manual record's confirmedBy {actorError}");
        record.ConfirmedBy = actor;

        return new ClassificationRecordResult(ClassificationRecordState.Recorded, record, string.Empty);
    }

    /// <summary>
    /// A generated record must carry neither triage-only keys nor confirmedBy, so its ConfirmedBy
    /// stays null.
    /// </summary>
    private static ClassificationRecordResult ValidateGenerated(JsonObject obj, ClassificationRecord record)
    {
        var present = TriageOnlyFields.Where(obj.ContainsKey).ToList();
        if (present.Count > 0)
            return Unreadable(
                $"a generated record carries triage-only field(s) [{string.Join(", ", present)}].");
        if (obj.ContainsKey("confirmedBy"))
            return Unreadable(
                "a generated record carries confirmedBy, but nobody confirmed it — a batch tool materialised " +
                "it. An actor here would read as a human confirmation.");
        return new ClassificationRecordResult(ClassificationRecordState.Recorded, record, string.Empty);
    }

    /// <summary>
    /// An instant carrying <c>Z</c> or <c>+00:00</c> and parseable back into one.
    /// </summary>
    private static bool IsUtcQualified(string value)
    {
        // Surrounding whitespace is tolerated for the check. A value ending in "+01:00" or with no
        // offset fails at the suffix test before any parsing.
        string normalised = value.Trim();
        if (!normalised.EndsWith("Z", StringComparison.Ordinal) &&
            !normalised.EndsWith("+00:00", StringComparison.Ordinal))
            return false;
        // The suffix test only looks at the ending; this exact parse also requires the date-time
        // shape before it, including the optional fractional seconds.
        return DateTimeOffset.TryParseExact(
            normalised,
            RoundTripFormats,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind,
            out _);
    }

    /// <summary>
    /// Every format pins the offset text literally, so only Z and +00:00 forms can parse.
    /// </summary>
    private static readonly string[] RoundTripFormats =
    [
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'",
        "yyyy-MM-dd'T'HH:mm:ss'Z'",
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'+00:00'",
        "yyyy-MM-dd'T'HH:mm:ss'+00:00'",
    ];

    /// <summary>A string property, or <see langword="null" /> when it is absent or not a string.</summary>
    private static string? ReadString(JsonObject obj, string name)
    {
        // A number, boolean, array or object under the name yields null, the same as an absent
        // key.
        if (obj.TryGetPropertyValue(name, out JsonNode? node) &&
            node is JsonValue value &&
            value.TryGetValue<string>(out string? text))
            return text;
        return null;
    }

    /// <summary>
    /// A JSON array of strings. An absent array is still a success, so <paramref name="values" /> is
    /// <see langword="null" /> there and the caller decides whether absence is legitimate.
    /// </summary>
    private static bool TryReadStringArray(JsonObject obj, string name, out List<string>? values, out string? error)
    {
        values = null;
        error = null;

        // Absence is reported as a success with null values and an error text, so each caller
        // decides whether a missing array is allowed.
        if (!obj.TryGetPropertyValue(name, out JsonNode? node) || node is null)
        {
            error = "is absent.";
            return true;
        }

        if (node is not JsonArray array)
        {
            error = "is present but is not a JSON array.";
            return false;
        }

        var parsed = new List<string>(array.Count);
        // A single non-string or blank element rejects the whole array, and values stays null on
        // failure.
        foreach (JsonNode? element in array)
        {
            if (element is not JsonValue value || !value.TryGetValue<string>(out string? text))
            {
                error = "contains an element that is not a string.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(text))
            {
                error = "contains a blank element.";
                return false;
            }

            // Accepted elements are kept untrimmed and in their original order.
            parsed.Add(text);
        }

        values = parsed;
        return true;
    }

    /// <summary>
    /// Unlike the string-array reader, a missing or empty rationale is a failure here. Every entry
    /// needs non-blank step, determination and explanation, and at least one entry needs a
    /// non-blank article.
    /// </summary>
    private static bool TryReadRationale(
        JsonObject obj, out List<ClassificationRationaleEntry>? rationale, out string? error)
    {
        rationale = null;
        error = null;

        if (!obj.TryGetPropertyValue("rationale", out JsonNode? node) || node is null)
        {
            error = "is absent.";
            return false;
        }

        if (node is not JsonArray array)
        {
            error = "is present but is not a JSON array.";
            return false;
        }

        if (array.Count == 0)
        {
            error = "is empty; a triage record must record the decision path behind it.";
            return false;
        }

        var entries = new List<ClassificationRationaleEntry>(array.Count);
        foreach (JsonNode? element in array)
        {
            if (element is not JsonObject entry)
            {
                error = "contains an element that is not an object.";
                return false;
            }

            string? step = ReadString(entry, "step");
            string? determination = ReadString(entry, "determination");
            string? explanation = ReadString(entry, "explanation");
            if (string.IsNullOrWhiteSpace(step) ||
                string.IsNullOrWhiteSpace(determination) ||
                string.IsNullOrWhiteSpace(explanation))
            {
                error = "contains an entry with a blank step, determination or explanation.";
                return false;
            }

            // An article is optional per entry, and an explicit null is allowed; any other
            // non-string value is rejected.
            if (entry.TryGetPropertyValue("article", out JsonNode? articleNode) && articleNode is not null &&
                !(articleNode is JsonValue articleValue && articleValue.TryGetValue<string>(out _)))
            {
                error = "contains an entry whose article is not a string.";
                return false;
            }

            entries.Add(new ClassificationRationaleEntry
            {
                Step = step,
                Article = ReadString(entry, "article"),
                Determination = determination,
                Explanation = explanation
            });
        }

        // A record whose every step lacks an Article has lost the link to the legal text.
        if (!entries.Any(e => !string.IsNullOrWhiteSpace(e.Article)))
        {
            error = "carries no article citation on any step, so the determination cannot be traced to the " +
                    "regulation.";
            return false;
        }

        rationale = entries;
        return true;
    }

    /// <summary>
    /// Requires a confirmedBy object with non-blank osUser and machine and a boolean selfAsserted
    /// of true. accountId, name and email are optional and become null when absent or non-string.
    /// </summary>
    private static bool TryReadActor(JsonObject obj, out ClassificationActor? actor, out string? error)
    {
        actor = null;
        error = null;

        if (!obj.TryGetPropertyValue("confirmedBy", out JsonNode? node) || node is null)
        {
            error = "is absent.";
            return false;
        }
        if (node is not JsonObject entry)
        {
            error = "is present but is not a JSON object.";
            return false;
        }

        string? osUser = ReadString(entry, "osUser");
        string? machine = ReadString(entry, "machine");
        if (string.IsNullOrWhiteSpace(osUser) || string.IsNullOrWhiteSpace(machine))
        {
            error = "has no osUser/machine. Those are the floor of local provenance and are always available.";
            return false;
        }

        // A string "true", a number or false all fail. Only the JSON literal true is accepted,
        // which is why SelfAsserted is set to true below without copying the value.
        if (entry["selfAsserted"] is not JsonValue selfAssertedValue ||
            !selfAssertedValue.TryGetValue<bool>(out bool selfAsserted) ||
            !selfAsserted)
        {
            error = "does not carry selfAsserted: true.";
            return false;
        }

        actor = new ClassificationActor
        {
            OsUser = osUser,
            Machine = machine,
            AccountId = ReadString(entry, "accountId"),
            Name = ReadString(entry, "name"),
            Email = ReadString(entry, "email"),
            SelfAsserted = true
        };
        return true;
    }

    /// <summary>
    /// The single not-recorded result, shared by every absence path in Read.
    /// </summary>
    private static ClassificationRecordResult NotRecorded() => new(
        ClassificationRecordState.NotRecorded,
        null,
        "No recorded risk classification: this project's profile predates AP-262 or was configured without one.");

    /// <summary>
    /// Every rejection funnels through here, so Record is null whenever the state is Unreadable.
    /// </summary>
    private static ClassificationRecordResult Unreadable(string reason) => new(
        ClassificationRecordState.Unreadable,
        null,
        reason);
}
