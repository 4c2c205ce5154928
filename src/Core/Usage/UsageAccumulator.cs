/*
 * Sums AgentUsage values from concurrent calls into one running total under a lock, and writes
 * that total into a ChatResponse. MergeInto adds the total to whatever usage the response already
 * carries. DrainInto does the same and then resets the total, so each call hands over only what
 * built up since the previous drain. Token counts go into Usage, while cache, turn, cost, estimate
 * and reported-flag values go into AdditionalProperties under fixed keys.
 */
using System.Threading;
using Calsatix.Nori.Cli.Models;
using Microsoft.Extensions.AI;

namespace Calsatix.Nori.Cli.Core.Usage;

/// <summary>
/// 並列 LLM 呼び出しに対して使用量を安全に集計する。
/// 各レスポンスを作成直後にこのアキュムレータに通すことで、
/// 後続の中間処理で Usage が失われないようにする。
/// </summary>
public sealed class UsageAccumulator
{
    private readonly Lock _lock = new();
    private AgentUsage _total = AgentUsage.Empty;

    /// <summary>直接加算する。</summary>
    public void Add(AgentUsage usage)
    {
        lock (_lock)
        {
            _total = _total.Plus(usage);
        }
    }

    /// <summary>レスポンスから取り出して加算する。</summary>
    public void Add(ChatResponse response) => Add(AgentUsage.FromResponse(response));

    /// <summary>これまでの集計のスナップショットを返す。</summary>
    public AgentUsage Snapshot()
    {
        lock (_lock)
        {
            return _total;
        }
    }

    /// <summary>
    /// 集計済みの使用量をレスポンスにマージする。
    /// レスポンス側の既存の値に集計値を加算する。
    /// </summary>
    public void MergeInto(ChatResponse response)
    {
        lock (_lock)
        {
            MergeIntoLocked(response, _total);
        }
    }

    /// <summary>
    /// 集計済みの使用量をレスポンスにマージしたうえで、アキュムレータを 0 にクリアする。
    /// 永続セッションを再利用する反復ループで、反復ごとの差分を各結果に付けて
    /// 最終的な合計がちょうど 1 回分になるよう使う。
    /// </summary>
    public void DrainInto(ChatResponse response)
    {
        lock (_lock)
        {
            MergeIntoLocked(response, _total);
            // The reset happens inside the same lock as the merge, so a concurrent Add lands
            // either in this response or in the next drain, and is neither lost nor counted twice.
            _total = AgentUsage.Empty;
        }
    }

    private static void MergeIntoLocked(ChatResponse r, AgentUsage u)
    {
        // An all-zero total with both flags false leaves the response untouched, so no empty Usage
        // object or zero-valued properties are created.
        if (u.PromptTokens == 0 && u.CompletionTokens == 0
            && u.CacheReadTokens == 0 && u.CacheCreationTokens == 0
            && u.NumTurns == 0 && u.CostUsd == 0
            && u.EstimatedPromptTokens == 0 && u.EstimatedCompletionTokens == 0
            && !u.CostReported && !u.TurnsReported)
        {
            return;
        }
        r.Usage ??= new UsageDetails();
        // Counts are added on top of existing ones: InputTokenCount 100 plus PromptTokens 40 gives
        // 140, and a null count starts from 0.
        r.Usage.InputTokenCount = (r.Usage.InputTokenCount ?? 0) + u.PromptTokens;
        r.Usage.OutputTokenCount = (r.Usage.OutputTokenCount ?? 0) + u.CompletionTokens;
        r.AdditionalProperties ??= [];
        r.AdditionalProperties["cache_read_input_tokens"] = AgentUsage.ReadLong(r.AdditionalProperties, "cache_read_input_tokens") + u.CacheReadTokens;
        r.AdditionalProperties["cache_creation_input_tokens"] = AgentUsage.ReadLong(r.AdditionalProperties, "cache_creation_input_tokens") + u.CacheCreationTokens;
        r.AdditionalProperties["num_turns"] = AgentUsage.ReadLong(r.AdditionalProperties, "num_turns") + u.NumTurns;
        r.AdditionalProperties["cost_usd"] = AgentUsage.ReadDouble(r.AdditionalProperties, "cost_usd") + u.CostUsd;
        r.AdditionalProperties["estimated_prompt_tokens"] = AgentUsage.ReadLong(r.AdditionalProperties, "estimated_prompt_tokens") + u.EstimatedPromptTokens;
        r.AdditionalProperties["estimated_completion_tokens"] = AgentUsage.ReadLong(r.AdditionalProperties, "estimated_completion_tokens") + u.EstimatedCompletionTokens;
        // Flags are ORed, so once true in either the response or the total they stay true.
        r.AdditionalProperties["cost_reported"] = AgentUsage.ReadBool(r.AdditionalProperties, "cost_reported") || u.CostReported;
        r.AdditionalProperties["turns_reported"] = AgentUsage.ReadBool(r.AdditionalProperties, "turns_reported") || u.TurnsReported;
    }
}
