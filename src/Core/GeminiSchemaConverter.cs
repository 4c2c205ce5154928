using System.Text.Json;
using Google.GenAI.Types;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Converts a JSON Schema document (as returned by <c>AIFunction.JsonSchema</c>) into
/// the Gemini <c>Schema</c> SDK type. Recursion is bounded by the depth of the input schema.
/// </summary>
public static class GeminiSchemaConverter
{
    /// <summary>
    /// Converts a <c>JsonElement</c> representing a JSON Schema object into a Gemini <c>Schema</c>.
    /// Returns <c>null</c> when the element is not an object.
    /// </summary>
    public static Schema? Convert(JsonElement schema)
    {
        if (schema.ValueKind != JsonValueKind.Object)
            return null;

        var result = new Schema();

        // When "type" is absent, t is default with ValueKind Undefined, so the array branch is
        // skipped.
        if (schema.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String)
            result.Type = MapType(t.GetString());
        else if (t.ValueKind == JsonValueKind.Array)
        {
            // A nullable type arrives as ["string", "null"]: the other name is the type.
            var names = t.EnumerateArray().Select(e => e.GetString()).ToList();
            // Example: ["string","null"] gives String with Nullable set, and ["null"] alone gives
            // Null. The first non-null name wins.
            result.Type = MapType(names.FirstOrDefault(n => n != "null") ?? "null");
            if (names.Contains("null"))
                result.Nullable = true;
        }

        if (schema.TryGetProperty("description", out var desc) && desc.ValueKind == JsonValueKind.String)
            result.Description = desc.GetString();

        if (schema.TryGetProperty("properties", out var props) &&
            props.ValueKind == JsonValueKind.Object)
        {
            var dict = new Dictionary<string, Schema>();
            foreach (var prop in props.EnumerateObject())
            {
                // A property whose schema is not an object, such as a bare true, is dropped.
                var sub = Convert(prop.Value);
                if (sub != null)
                    dict[prop.Name] = sub;
            }
            // An empty or fully dropped properties map leaves Properties unset rather than empty.
            if (dict.Count > 0)
                result.Properties = dict;
        }

        if (schema.TryGetProperty("required", out var req) &&
            req.ValueKind == JsonValueKind.Array)
        {
            result.Required = req.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString()!)
                .ToList();
        }

        // Gemini supports only a single Schema per `items` key; JSON Schema tuple-form
        // (an array of schemas under `items`) is not representable without merging.
        if (schema.TryGetProperty("items", out var items) &&
            items.ValueKind == JsonValueKind.Object)
        {
            result.Items = Convert(items);
        }

        if (schema.TryGetProperty("enum", out var enumProp) &&
            enumProp.ValueKind == JsonValueKind.Array)
        {
            // Non-string enum values are dropped, so [1, 2] yields an empty list.
            result.Enum = enumProp.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString()!)
                .ToList();
        }

        return result;
    }

    /// <summary>
    /// Matching ignores case, and any unrecognised or missing name maps to TypeUnspecified.
    /// </summary>
    private static Google.GenAI.Types.Type MapType(string? jsonType) =>
        jsonType?.ToLowerInvariant() switch
        {
            "object"  => Google.GenAI.Types.Type.Object,
            "string"  => Google.GenAI.Types.Type.String,
            "number"  => Google.GenAI.Types.Type.Number,
            "integer" => Google.GenAI.Types.Type.Integer,
            "boolean" => Google.GenAI.Types.Type.Boolean,
            "array"   => Google.GenAI.Types.Type.Array,
            "null"    => Google.GenAI.Types.Type.Null,
            _         => Google.GenAI.Types.Type.TypeUnspecified
        };
}
