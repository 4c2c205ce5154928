/*
 * Provides System.Text.Json converters that read the enum fields of a finding without throwing,
 * plus a converter for the scope object that uses two of them. Each enum reader accepts a member
 * name, matched case-insensitively, or an integer, and keeps the result only if it is a defined
 * member. Anything else, including null and arrays or objects, returns a fixed fallback value.
 * Writing always emits the member name. ObjectiveScopeDtoConverter walks the scope object one
 * property at a time, delegating duty and recordedScopeRelation to shared converter instances, and
 * writes it back with camel-case names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Calsatix.Nori.Cli.Generated;

namespace Calsatix.Nori.Cli.Models;

// evidenceClass is read tolerantly: unknown, numeric-out-of-range or absent values map to Unknown,
// so the finding is preserved rather than failing the whole read.
public sealed class TolerantEvidenceClassConverter : JsonConverter<FindingEvidenceClass>
{
    public override FindingEvidenceClass Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
            {
                var raw = reader.GetString();
                // TryParse alone would also accept a numeric string such as "99" and produce an
                // undefined value; the IsDefined check turns that into Unknown.
                return Enum.TryParse<FindingEvidenceClass>(raw, ignoreCase: true, out var parsed) && Enum.IsDefined(typeof(FindingEvidenceClass), parsed) ? parsed : FindingEvidenceClass.Unknown;
            }
            case JsonTokenType.Number:
                // TryGetInt32 fails on fractions or out-of-range numbers such as 3.5, which fall
                // back to Unknown just like an undefined integer.
                return reader.TryGetInt32(out var number) && Enum.IsDefined(typeof(FindingEvidenceClass), number) ? (FindingEvidenceClass)number : FindingEvidenceClass.Unknown;
            case JsonTokenType.Null:
                return FindingEvidenceClass.Unknown;
            default:
                // Skip consumes a whole array or object, leaving the reader on its closing token
                // as the serializer expects after a converter returns.
                reader.Skip();
                return FindingEvidenceClass.Unknown;
        }
    }

    public override void Write(Utf8JsonWriter writer, FindingEvidenceClass value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}

// Unknown strings, numbers and absent values fold to Unverifiable rather than throwing, so a single
// odd cell never erases otherwise-good findings.
public sealed class TolerantObjectiveVerdictConverter : JsonConverter<ObjectiveVerdict>
{
    /// <summary>
    /// Same rules as the evidence-class reader, with Unverifiable as the fallback for every
    /// unreadable input.
    /// </summary>
    public override ObjectiveVerdict Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
            {
                var raw = reader.GetString();
                return Enum.TryParse<ObjectiveVerdict>(raw, ignoreCase: true, out var parsed) && Enum.IsDefined(typeof(ObjectiveVerdict), parsed) ? parsed : ObjectiveVerdict.Unverifiable;
            }
            case JsonTokenType.Number:
                return reader.TryGetInt32(out var number) && Enum.IsDefined(typeof(ObjectiveVerdict), number) ? (ObjectiveVerdict)number : ObjectiveVerdict.Unverifiable;
            case JsonTokenType.Null:
                return ObjectiveVerdict.Unverifiable;
            default:
                reader.Skip();
                return ObjectiveVerdict.Unverifiable;
        }
    }

    public override void Write(Utf8JsonWriter writer, ObjectiveVerdict value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}

// Unknown or odd duty values fold to NotStated rather than throwing.
public sealed class TolerantDutyApplicabilityConverter : JsonConverter<ObjectiveDutyApplicability>
{
    /// <summary>
    /// Same rules again, with NotStated as the fallback.
    /// </summary>
    public override ObjectiveDutyApplicability Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
            {
                var raw = reader.GetString();
                return Enum.TryParse<ObjectiveDutyApplicability>(raw, ignoreCase: true, out var parsed) && Enum.IsDefined(typeof(ObjectiveDutyApplicability), parsed) ? parsed : ObjectiveDutyApplicability.NotStated;
            }
            case JsonTokenType.Number:
                return reader.TryGetInt32(out var number) && Enum.IsDefined(typeof(ObjectiveDutyApplicability), number) ? (ObjectiveDutyApplicability)number : ObjectiveDutyApplicability.NotStated;
            case JsonTokenType.Null:
                return ObjectiveDutyApplicability.NotStated;
            default:
                reader.Skip();
                return ObjectiveDutyApplicability.NotStated;
        }
    }

    public override void Write(Utf8JsonWriter writer, ObjectiveDutyApplicability value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}

/// <summary>
/// Same tolerant pattern for RecordedScopeRelation: unreadable strings, undefined numbers, null and
/// structured values all fold to NotStated.
/// </summary>
public sealed class TolerantRecordedScopeRelationConverter : JsonConverter<RecordedScopeRelation>
{
    public override RecordedScopeRelation Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
            {
                var raw = reader.GetString();
                return Enum.TryParse<RecordedScopeRelation>(raw, ignoreCase: true, out var parsed) && Enum.IsDefined(typeof(RecordedScopeRelation), parsed) ? parsed : RecordedScopeRelation.NotStated;
            }
            case JsonTokenType.Number:
                return reader.TryGetInt32(out var number) && Enum.IsDefined(typeof(RecordedScopeRelation), number) ? (RecordedScopeRelation)number : RecordedScopeRelation.NotStated;
            case JsonTokenType.Null:
                return RecordedScopeRelation.NotStated;
            default:
                reader.Skip();
                return RecordedScopeRelation.NotStated;
        }
    }

    public override void Write(Utf8JsonWriter writer, RecordedScopeRelation value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}

// Object form of the scope, read property by property with case-insensitive names; duty and
// recordedScopeRelation go through the tolerant converters above.
public sealed class ObjectiveScopeDtoConverter : JsonConverter<ObjectiveScopeDto>
{
    /// <summary>
    /// These converters keep no state, so one static instance of each serves every read.
    /// </summary>
    private static readonly TolerantDutyApplicabilityConverter Duty = new();
    private static readonly TolerantRecordedScopeRelationConverter Relation = new();

    public override ObjectiveScopeDto? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null scope stays null rather than becoming an empty scope.
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        if (reader.TokenType != JsonTokenType.StartObject)
        {
            // A malformed scope cell must not fail the whole read: skip the value and fold to an
            // empty scope.
            reader.Skip();
            return new ObjectiveScopeDto();
        }

        var result = new ObjectiveScopeDto();
        // Each value is fully consumed below, either by a converter, a string read or Skip. Nested
        // objects therefore never reach the EndObject check, which only matches the scope's own
        // closing brace.
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
            {
                break;
            }

            if (reader.TokenType != JsonTokenType.PropertyName)
            {
                continue;
            }

            var name = reader.GetString();
            // Moves onto the property's value. If no token follows, the loop ends and the partly
            // filled scope is returned.
            if (!reader.Read())
            {
                break;
            }

            // Names are lower-cased first, so "Duty", "DUTY" and "duty" all match. A null name
            // falls to the default case, and its value is skipped.
            switch (name?.ToLowerInvariant())
            {
                case "duty": result.Duty = Duty.Read(ref reader, typeof(ObjectiveDutyApplicability), options); break;
                case "recordedscoperelation": result.RecordedScopeRelation = Relation.Read(ref reader, typeof(RecordedScopeRelation), options); break;
                // A non-string basis, for example 42, leaves Basis null and skips the value. A
                // JSON null also leaves Basis null, with nothing to skip.
                case "basis": result.Basis = reader.TokenType == JsonTokenType.String ? reader.GetString() : null; if (reader.TokenType != JsonTokenType.String && reader.TokenType != JsonTokenType.Null) { reader.Skip(); } break;
                // CitationStated records that the key was present even when its value is null or
                // not a string. This lets Write tell an explicit null citation apart from a
                // missing one.
                case "citation": result.CitationStated = true; result.Citation = reader.TokenType == JsonTokenType.String ? reader.GetString() : null; if (reader.TokenType != JsonTokenType.String && reader.TokenType != JsonTokenType.Null) { reader.Skip(); } break;
                // Any other property is skipped together with its whole value, whether that value
                // is a primitive, an array or an object.
                default: reader.Skip(); break;
            }
        }

        return result;
    }

    public override void Write(Utf8JsonWriter writer, ObjectiveScopeDto value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // Enums are written by name, which the tolerant readers accept case-insensitively.
        writer.WriteString("duty", value.Duty.ToString());
        writer.WriteString("recordedScopeRelation", value.RecordedScopeRelation.ToString());
        // A null Basis is written as a JSON null rather than omitted.
        writer.WriteString("basis", value.Basis);
        // Citation is written only when the key was present on read, so a missing key stays
        // missing after a read-write round trip.
        if (value.CitationStated)
        {
            writer.WriteString("citation", value.Citation);
        }

        writer.WriteBoolean("disputesRecordedScope", value.DisputesRecordedScope);
        writer.WriteEndObject();
    }
}
