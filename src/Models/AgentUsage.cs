/*
 * An immutable usage total that can be summed across responses. FromResponse builds one from a
 * ChatResponse: token counts come from ChatResponse.Usage, and the rest comes from
 * AdditionalProperties through the lenient ReadLong, ReadDouble and ReadBool readers. A missing or
 * unreadable value reads as zero or false. Plus adds two totals, and Empty is the starting point
 * for a sum.
 */
using System.Text.Json;
using Microsoft.Extensions.AI;

namespace Calsatix.Nori.Cli.Models;

/// <summary>
/// The usage one or more model responses cost: tokens, cost and turns, with whether the
/// provider itself reported the cost and the turn count.
/// </summary>
public sealed record AgentUsage(
    long PromptTokens,
    long CompletionTokens,
    long CacheReadTokens,
    long CacheCreationTokens,
    double CostUsd,
    int NumTurns,
    long EstimatedPromptTokens,
    long EstimatedCompletionTokens,
    bool CostReported,
    bool TurnsReported)
{
    /// <summary>
    /// Adding Empty to a value with Plus changes nothing, so it can seed a running sum.
    /// </summary>
    public static readonly AgentUsage Empty = new(0, 0, 0, 0, 0, 0, 0, 0, false, false);

    /// <summary>
    /// Counts and cost add up, while the reported flags combine with OR: one response that reported
    /// its cost marks the whole sum as reported.
    /// </summary>
    public AgentUsage Plus(AgentUsage other) => new(
        PromptTokens + other.PromptTokens,
        CompletionTokens + other.CompletionTokens,
        CacheReadTokens + other.CacheReadTokens,
        CacheCreationTokens + other.CacheCreationTokens,
        CostUsd + other.CostUsd,
        NumTurns + other.NumTurns,
        EstimatedPromptTokens + other.EstimatedPromptTokens,
        EstimatedCompletionTokens + other.EstimatedCompletionTokens,
        CostReported || other.CostReported,
        TurnsReported || other.TurnsReported);

    /// <summary>
    /// Reads the usage a response carries: the token counts of <see cref="ChatResponse.Usage"/>
    /// (the OpenAI client reports its cached input there), the rest from the additional
    /// properties the CLI and API clients set.
    /// </summary>
    public static AgentUsage FromResponse(ChatResponse response)
    {
        // Cache reads add both sources: a "cache_read_input_tokens" of 100 and a
        // CachedInputTokenCount of 20 give 120.
        var props = response.AdditionalProperties;
        return new AgentUsage(
            response.Usage?.InputTokenCount ?? 0,
            response.Usage?.OutputTokenCount ?? 0,
            ReadLong(props, "cache_read_input_tokens") + (response.Usage?.CachedInputTokenCount ?? 0),
            ReadLong(props, "cache_creation_input_tokens"),
            ReadDouble(props, "cost_usd"),
            (int)ReadLong(props, "num_turns"),
            ReadLong(props, "estimated_prompt_tokens"),
            ReadLong(props, "estimated_completion_tokens"),
            ReadBool(props, "cost_reported"),
            ReadBool(props, "turns_reported"));
    }

    /// <summary>
    /// A double is truncated toward zero (12.9 gives 12); a JSON number that is not an integer
    /// fails both the Int64 read and the parse and gives 0; a string such as "42" parses.
    /// </summary>
    public static long ReadLong(AdditionalPropertiesDictionary? props, string key)
    {
        if (props is null || !props.TryGetValue(key, out var value) || value is null)
            return 0;
        return value switch
        {
            long l => l,
            int i => i,
            double d => (long)d,
            JsonElement { ValueKind: JsonValueKind.Number } e when e.TryGetInt64(out var l) => l,
            _ => long.TryParse(value.ToString(), out var parsed) ? parsed : 0,
        };
    }

    /// <summary>
    /// Falls back to parsing text with the invariant culture, so "0.25" reads as 0.25 in any
    /// locale; unparseable text gives 0.
    /// </summary>
    public static double ReadDouble(AdditionalPropertiesDictionary? props, string key)
    {
        if (props is null || !props.TryGetValue(key, out var value) || value is null)
            return 0;
        return value switch
        {
            double d => d,
            float f => f,
            long l => l,
            int i => i,
            decimal m => (double)m,
            JsonElement { ValueKind: JsonValueKind.Number } e => e.GetDouble(),
            _ => double.TryParse(value.ToString(), System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : 0,
        };
    }

    /// <summary>
    /// Only true, a JSON true, or text that parses as true, such as "True" in any case, gives true;
    /// everything else gives false.
    /// </summary>
    public static bool ReadBool(AdditionalPropertiesDictionary? props, string key)
    {
        if (props is null || !props.TryGetValue(key, out var value) || value is null)
            return false;
        return value switch
        {
            bool b => b,
            JsonElement { ValueKind: JsonValueKind.True } => true,
            _ => bool.TryParse(value.ToString(), out var parsed) && parsed,
        };
    }
}
